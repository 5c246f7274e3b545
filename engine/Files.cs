/*
 * Handles file attachments in direct chats, on both the sending and the receiving side. On the
 * sending side, sendFile records a "preparing" transfer at the file's own path and adds an
 * outgoing message carrying the attachment; PrepareAsync then hashes the file in the background,
 * marks the transfer "ready" and the message "queued", and delivers the message. On the receiving
 * side, a received-message hook records each new attachment as an "offered" transfer. downloadFile
 * fetches the hash from the sender through a "fileInfo" peer request if it is missing, then hands
 * off to DownloadAsync. The file list, folder and a change counter are published through
 * stateParts.
 */
using System.Text.Json;

namespace PeerChat;

public sealed partial class Store
{
    /// <summary>
    /// An empty value means no attachment folder has been chosen, and downloadFile refuses to start
    /// until one has.
    /// </summary>
    public string FileDirectory { get; set; } = "";
    /// <summary>
    /// Holds both own offers and received files; a transfer is identified by its From and Id
    /// together (see FindFile).
    /// </summary>
    public List<Transfer> Files { get; set; } = [];
}

// Attachments in direct chats: an own file is hashed where it lies and offered; the contact copies it into the attachment folder.
public sealed partial class Engine
{
    /// <summary>
    /// fileSignature holds the last serialized file list; fileVersion goes up by one each time that
    /// text differs, so a client only has to compare a number.
    /// </summary>
    private string fileSignature = "";
    private int fileVersion;

    partial void RegisterFiles()
    {
        // After a restart no download loop is running, so unfinished downloads are shown as
        // paused; the user resumes them with downloadFile.
        foreach (var transfer in store.Files)
            if (transfer.State is "downloading" or "verifying") transfer.State = "paused";
        // Own files that were still being hashed when last saved are hashed again; the matching
        // transfers are copied to a list before the preparations start.
        foreach (var transfer in store.Files.Where(item => item.From == store.Id && item.State == "preparing").ToList()) _ = PrepareAsync(transfer);
        // The "chat" source answers only for own files offered to exactly that peer and already
        // hashed; the "chunk" and "fileInfo" peer requests both go through it.
        fileSources["chat"] = (id, peer) => store.Files.Find(item => item.Id == id && item.From == store.Id && item.To == peer && item.Hash.Length > 0);
        stateParts["fileDirectory"] = () => store.FileDirectory;
        stateParts["files"] = () => store.Files.Select(FileItem).ToList();
        // Example: the first call serializes the list, which differs from the empty signature, so
        // it returns 1; identical later calls keep returning 1. Any change, including a new
        // Transferred count after each chunk, makes it return 2.
        stateParts["fileVersion"] = () =>
        {
            var signature = JsonSerializer.Serialize(store.Files.Select(FileItem), Json);
            if (signature != fileSignature) (fileSignature, fileVersion) = (signature, fileVersion + 1);
            return fileVersion;
        };
        receivedHooks.Add((conversation, message) =>
        {
            // Only direct messages with an attachment are handled; the FindFile check stops a
            // message that arrives twice from adding a second transfer.
            if (message.File is { } file && message.Group is null && FindFile(message.From, file.Id) is null)
                store.Files.Add(new Transfer { Id = file.Id, From = message.From, To = store.Id, Name = file.Name, Bytes = file.Bytes, State = "offered", Offered = true });
        });
        // Gives the hash only to the peer the file was offered to; an unhashed or foreign file
        // gets the error instead.
        OnPeer("fileInfo", (link, message) => fileSources["chat"](S(message, "id"), link.Id) is { } offer ? new { hash = offer.Hash } : throw new IOException("This file is not offered to you."));
        On("sendFile", parameters =>
        {
            var to = S(parameters, "conversationId");
            // The conversation id must be a contact's id, so group chats are refused here.
            if (!store.Contacts.ContainsKey(to)) throw new IOException("Files can be sent in a chat with one of your contacts.");
            var path = S(parameters, "path");
            if (path.Length == 0) throw new IOException("Choose a file to send.");
            // The full path is stored so later reads do not depend on the working directory; only
            // the last path segment is shown to the contact as the name.
            var transfer = new Transfer { Id = Hex(8), From = store.Id, To = to, Name = Path.GetFileName(path), Path = Path.GetFullPath(path), State = "preparing" };
            // Stamp throws if the file is missing; because this runs before anything is added, a
            // bad path leaves no transfer and no message behind.
            Stamp(transfer);
            var text = CheckText(S(parameters, "text"), false);
            var picture = parameters.TryGetProperty("picture", out var value) && value.ValueKind == JsonValueKind.Object
                ? SavePicture(S(value, "name"), S(value, "mimeType"), S(value, "data")) : null;
            // The transfer is added before its message so that OfferOf can find the message once
            // hashing finishes.
            store.Files.Add(transfer);
            AddOwn(to, to, text, message =>
            {
                // The message waits as "preparing" until PrepareAsync switches it to "queued".
                message.Status = "preparing";
                message.File = new Attachment { Id = transfer.Id, Name = transfer.Name, Bytes = transfer.Bytes, Preview = picture };
            });
            // Hashing runs in the background, so the id is returned at once.
            _ = PrepareAsync(transfer);
            return new { id = transfer.Id };
        });
        On("retryFile", parameters =>
        {
            // Only own transfers are looked up, since From must equal the own id.
            var transfer = FindFile(store.Id, S(parameters, "id")) ?? throw new IOException("This attachment is no longer waiting.");
            // With no hash, preparation failed or is unfinished, so hashing restarts; a hashed
            // file instead has its offer message delivered again if the message still exists.
            if (transfer.Hash.Length == 0)
            {
                transfer.State = "preparing";
                transfer.Error = "";
                Save();
                _ = PrepareAsync(transfer);
            }
            else if (OfferOf(transfer) is { } message) _ = DeliverAsync(transfer.To, message);
            return true;
        });
        On("pauseFile", parameters =>
        {
            // "identity" names the sender of the file, which is half of a transfer's key.
            var transfer = FindFile(S(parameters, "identity"), S(parameters, "id")) ?? throw new IOException("This file is not available.");
            // For a received file this only cancels a running download. An own file can be
            // withdrawn only before hashing has finished.
            if (transfer.From != store.Id) PauseDownload(transfer);
            else if (transfer.Hash.Length > 0) throw new IOException("This file is already shared; it cannot be cancelled now.");
            else
            {
                // Removing the transfer makes a PrepareAsync that is still running drop its result
                // when it finishes.
                store.Files.Remove(transfer);
                // OfferOf returns a message only when the contact's conversation exists, so
                // indexing by transfer.To cannot miss here.
                if (OfferOf(transfer) is { } message) store.Messages[transfer.To].Remove(message);
                Save();
            }
            return true;
        });
        OnAsync("downloadFile", async parameters =>
        {
            Transfer transfer;
            // The checks and the .part reservation happen under the lock; the network request for
            // the hash happens outside it.
            lock (gate)
            {
                transfer = FindFile(S(parameters, "identity"), S(parameters, "id")) ?? throw new IOException("This file is not available.");
                if (transfer.From == store.Id) throw new IOException("This is your own file; it is shared from its original place.");
                if (store.FileDirectory.Length == 0) throw new IOException("Choose an attachment folder in Settings before downloading files.");
                // A repeated request while a download is running or finished does nothing and
                // still reports success.
                if (transfer.State is "downloading" or "verifying" or "complete") return true;
                // The target path is chosen once and kept, so a resumed download appends to the
                // same .part file.
                if (transfer.Path.Length == 0) transfer.Path = UniquePath(store.FileDirectory, transfer.Name);
                // Creating an empty .part file reserves the name, because UniquePath skips names
                // whose .part file exists.
                using (File.Open(transfer.Path + ".part", FileMode.Append)) { }
                Save();
            }
            try
            {
                // The hash is fetched from the sender only on the first download attempt.
                if (transfer.Hash.Length == 0)
                {
                    var hash = S(await AskAsync(transfer.From, new { type = "fileInfo", id = transfer.Id }), "hash");
                    lock (gate) transfer.Hash = hash;
                }
            }
            catch (IOException error)
            {
                // A failed hash request marks the transfer failed with the peer's message, and the
                // call still returns true.
                lock (gate)
                {
                    transfer.State = "failed";
                    transfer.Error = error.Message;
                    Save();
                }
                return true;
            }
            // The download runs in the background; no callback is needed, because progress reaches
            // clients through fileVersion.
            _ = DownloadAsync(transfer, "chat", () => { });
            return true;
        });
        On("localFile", parameters =>
        {
            var transfer = FindFile(S(parameters, "identity"), S(parameters, "id")) ?? throw new IOException("This file is not available.");
            // Own files are opened from their original path; received files only once complete.
            if (transfer.From != store.Id && transfer.State != "complete") throw new IOException("Download this file first.");
            return File.Exists(transfer.Path) ? transfer.Path : throw new IOException("The file is no longer at " + transfer.Path + ".");
        });
        On("setFileDirectory", parameters =>
        {
            var path = S(parameters, "path");
            if (path.Length == 0 || !Directory.Exists(path)) throw new IOException("Choose a folder that exists.");
            // Stored as a full path, so later combinations with file names do not depend on the
            // working directory.
            store.FileDirectory = Path.GetFullPath(path);
            Save();
            return true;
        });
    }

    /// <summary>
    /// Ids are matched together with the sender, since two peers could use the same id.
    /// </summary>
    private Transfer? FindFile(string from, string id) => store.Files.Find(item => item.From == from && item.Id == id);

    /// <summary>
    /// The offer is the own message in the contact's conversation that carries this attachment id;
    /// null when that conversation or message is gone.
    /// </summary>
    private Message? OfferOf(Transfer transfer) =>
        store.Messages.GetValueOrDefault(transfer.To)?.Find(message => message.From == store.Id && message.File?.Id == transfer.Id);

    // An own file's offer state follows its message: offered once delivered, failed when the contact refused it.
    private object FileItem(Transfer transfer)
    {
        // Received files have no offer message, so their state comes from the transfer alone.
        var message = transfer.From == store.Id ? OfferOf(transfer) : null;
        // Only a hashed, ready file whose message failed is shown as refused.
        var refused = transfer.State == "ready" && message?.Status == "failed";
        return new
        {
            transfer.Id, transfer.From, transfer.To, transfer.Name, transfer.Bytes, state = refused ? "failed" : transfer.State,
            offered = message is null ? transfer.Offered : message.Status == "delivered", transfer.Transferred,
            error = refused ? message!.Error : transfer.Error, transfer.Path
        };
    }

    // Hashes an own file where it lies, then sends the offer message; a cancelled preparation is simply dropped.
    private async Task PrepareAsync(Transfer transfer)
    {
        Message? message;
        try
        {
            // Hashing runs outside the lock, because it reads the whole file.
            var hash = await HashFileAsync(transfer.Path);
            lock (gate)
            {
                message = OfferOf(transfer);
                // Either pauseFile withdrew the transfer or its message was removed while hashing,
                // so the result is dropped.
                if (!store.Files.Contains(transfer) || message is null) return;
                (transfer.Hash, transfer.State, message.Status) = (hash, "ready", "queued");
                Save();
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only read and access errors are caught; they mark the transfer failed, and retryFile
            // can start hashing again.
            lock (gate)
            {
                (transfer.State, transfer.Error) = ("failed", "This file could not be read: " + error.Message);
                Save();
            }
            return;
        }
        // Delivery happens after the lock is released.
        await DeliverAsync(transfer.To, message);
    }
}
