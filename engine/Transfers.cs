/*
 * Moves file contents between peers in chunks of up to 256 KiB. The owner answers "chunk" requests
 * by finding the offer through fileSources, refusing if the file's size or write time differs from
 * what Stamp recorded, and returning base64 bytes from the requested offset. The downloader
 * appends each chunk to "<Path>.part", resumes from that file's length, checks the SHA-256 of the
 * whole copy against the offered hash, and only then renames it to Path. The downloads map allows
 * one loop per transfer and lets PauseDownload cancel it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PeerChat;

// Files stay where their owner keeps them; a peer copies one in pieces, resumes from what it saved, then checks the whole.
public sealed partial class Engine
{
    /// <summary>
    /// 262144 bytes is 256 KiB; the serving side also clamps each request to this size.
    /// </summary>
    private const int ChunkBytes = 262144;
    // kind → (file id, asking peer) → the offer to read from, or null when it is not offered to that peer.
    private readonly Dictionary<string, Func<string, string, Transfer?>> fileSources = [];
    /// <summary>
    /// Holds one token source per running download; DownloadAsync removes the entry in its finally
    /// block.
    /// </summary>
    private readonly Dictionary<Transfer, CancellationTokenSource> downloads = [];

    private static async Task<string> HashFileAsync(string path)
    {
        await using var stream = File.OpenRead(path);
        // Produces 64 lowercase hex characters; both sides produce hashes here, so the string
        // comparison in DownloadAsync matches.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream)).ToLowerInvariant();
    }

    // Callers hold the lock. Marks an own file as offered, remembering its size and time to notice later changes.
    private static void Stamp(Transfer offer)
    {
        // Size and last UTC write time (in ticks) are recorded so the chunk handler can refuse a
        // file that changed after it was offered.
        var info = new FileInfo(offer.Path);
        if (!info.Exists) throw new IOException("This file is not available at " + offer.Path + ".");
        offer.Bytes = info.Length;
        offer.Modified = info.LastWriteTimeUtc.Ticks;
    }

    private static string UniquePath(string directory, string fileName)
    {
        // Peer-supplied names lose any directory part, and characters not allowed in file names
        // become '_'.
        var safe = string.Concat(Path.GetFileName(fileName).Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        // A name that ends up empty is replaced with "file".
        if (safe.Length == 0) safe = "file";
        var path = Path.Combine(directory, safe);
        // Example: if report.pdf or report.pdf.part exists, report (2).pdf is tried next, then
        // report (3).pdf, and so on.
        for (var number = 2; File.Exists(path) || File.Exists(path + ".part"); number++)
            path = Path.Combine(directory, Path.GetFileNameWithoutExtension(safe) + $" ({number})" + Path.GetExtension(safe));
        return path;
    }

    private void RegisterTransfers()
    {
        OnPeer("chunk", (link, message) =>
        {
            // An unknown kind, or a file not offered to the asking peer, gets an error instead of
            // data.
            var offer = fileSources.GetValueOrDefault(S(message, "kind"))?.Invoke(S(message, "id"), link.Id) ?? throw new IOException("This file is not offered to you.");
            var info = new FileInfo(offer.Path);
            if (!info.Exists) throw new IOException("The file is no longer available at its source.");
            if (info.Length != offer.Bytes || info.LastWriteTimeUtc.Ticks != offer.Modified) throw new IOException("The file changed at its source after it was offered.");
            using var stream = File.OpenRead(offer.Path);
            // The offset is kept within 0..file length and the size within 0..ChunkBytes; at the
            // end of the file this yields an empty reply.
            stream.Position = Math.Clamp(L(message, "offset"), 0, info.Length);
            var buffer = new byte[Math.Clamp(L(message, "length"), 0, ChunkBytes)];
            // With throwOnEndOfStream set to false, a short read near the end returns the bytes
            // that are left instead of throwing.
            var count = stream.ReadAtLeast(buffer, buffer.Length, false);
            return new { data = Convert.ToBase64String(buffer, 0, count) };
        });
    }

    // Copies transfer.From's file of this kind to transfer.Path; changed() runs after each step.
    private async Task DownloadAsync(Transfer transfer, string kind, Action changed)
    {
        var cancel = new CancellationTokenSource();
        lock (gate)
        {
            // A second call for a transfer that is already downloading returns without doing
            // anything.
            if (downloads.ContainsKey(transfer)) return;
            downloads[transfer] = cancel;
            transfer.State = "downloading";
            transfer.Error = "";
            Save();
        }
        var part = transfer.Path + ".part";
        try
        {
            // Resuming starts from whatever an earlier attempt already saved in the .part file.
            var saved = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A partial file larger than the offered size cannot be a prefix of it, so it is
            // discarded.
            if (saved > transfer.Bytes)
            {
                File.Delete(part);
                saved = 0;
            }
            lock (gate) transfer.Transferred = saved;
            changed();
            // Example: for 600000 bytes, requests go out at offsets 0, 262144 and 524288, and the
            // last one returns 75712 bytes.
            while (saved < transfer.Bytes)
            {
                // Cancellation is checked only between chunks; a request already sent is waited
                // for first.
                cancel.Token.ThrowIfCancellationRequested();
                var answer = await AskAsync(transfer.From, new { type = "chunk", kind, id = transfer.Id, offset = saved, length = ChunkBytes });
                var bytes = Convert.FromBase64String(S(answer, "data"));
                // An empty reply before the expected size is reached means the source no longer
                // supplies bytes at this offset.
                if (bytes.Length == 0) throw new IOException("The file changed at its source after it was offered.");
                // The file is opened and closed for each chunk, so each saved chunk stays on disk
                // for a later resume.
                await using (var stream = new FileStream(part, FileMode.Append)) await stream.WriteAsync(bytes);
                saved += bytes.Length;
                lock (gate) transfer.Transferred = saved;
                changed();
            }
            lock (gate) transfer.State = "verifying";
            changed();
            // A mismatch deletes the partial file, so the next attempt starts from zero.
            if (await HashFileAsync(part) != transfer.Hash)
            {
                File.Delete(part);
                throw new IOException("The downloaded copy does not match the original. Download it again.");
            }
            // Overwrite is allowed, so an existing file at Path is replaced.
            File.Move(part, transfer.Path, true);
            lock (gate) transfer.State = "complete";
        }
        catch (OperationCanceledException) { lock (gate) transfer.State = "paused"; }
        catch (Exception error)
        {
            lock (gate)
            {
                transfer.State = "failed";
                transfer.Error = error.Message;
            }
        }
        finally
        {
            // The entry is removed in every outcome, so the download can be started again.
            lock (gate)
            {
                downloads.Remove(transfer);
                Save();
            }
            changed();
        }
    }

    private void PauseDownload(Transfer transfer)
    {
        // Has no effect when no download is running for this transfer.
        lock (gate)
            if (downloads.TryGetValue(transfer, out var cancel)) cancel.Cancel();
    }
}
