/*
 * Exercises file offers in a direct chat between two befriended peers. Alice writes random bytes
 * into her temporary folder and offers them through sendFile. Bob sees the offer, sets a download
 * folder and pulls the file. The private helpers chain in that order: Friend, then Offer, then
 * SetFolder, then Download. Each helper waits by polling engine state, so a test only times out
 * when an expected file state never appears. The assertions check both the reported file entries
 * and the bytes on disk.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PeerChat.Tests;

// Attachments and pictures in direct chats.
public class FilesTests
{
    private const string Jpeg = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAABAAIBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AP//Z";

    /// <summary>
    /// Returns null instead of throwing when the element is not an object, as with the default
    /// element that FirstOrDefault yields before the file entry exists; on an object, a missing key
    /// still throws.
    /// </summary>
    private static string? Text(JsonElement item, string key) => item.ValueKind == JsonValueKind.Object ? item.GetProperty(key).GetString() : null;

    private static async Task<JsonElement> Until(Peer peer, Peer from, string id, string state)
    {
        // Picks the entry in the peer's files list that came from this sender with this id; until
        // it appears the result is the default element, so the state test below reads null and
        // keeps polling.
        JsonElement Item(JsonElement json) => Peer.Items(json, "files").FirstOrDefault(item => Text(item, "from") == from.Id && Text(item, "id") == id);
        // Reads the entry again from the snapshot that passed, so callers see fields such as
        // transferred as they were at that state.
        return Item(await peer.UntilState(json => Text(Item(json), "state") == state, state));
    }

    private static async Task<Peer> Friend(Peer alice)
    {
        var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        return bob;
    }

    private static async Task<(string Path, string Id)> Offer(Peer alice, Peer bob, int bytes, object? picture = null)
    {
        var path = Path.Combine(alice.Root, "report.bin");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(bytes));
        await alice.Call("sendFile", new { conversationId = bob.Id, text = "the report", path, picture });
        // Single requires alice to hold exactly one file entry, so Offer can be used once per
        // test.
        var id = Text(Peer.Items(await alice.State(), "files").Single(), "id")!;
        // Returns only after bob lists the file as offered, so later steps never race the offer.
        await Until(bob, alice, id, "offered");
        return (path, id);
    }

    private static async Task<string> SetFolder(Peer peer)
    {
        var path = Directory.CreateDirectory(Path.Combine(peer.Root, "downloads")).FullName;
        await peer.Call("setFileDirectory", new { path });
        return path;
    }

    private static async Task<JsonElement> Download(Peer bob, Peer alice, string id, string until = "complete")
    {
        // downloadFile answers before the transfer ends; the wait for until (complete by default,
        // or failed) is what settles it.
        await bob.Call("downloadFile", new { identity = alice.Id, id });
        return await Until(bob, alice, id, until);
    }

    /// <summary>
    /// Takes the last history message, which in these tests is the one the file arrived with; Last
    /// throws if the history is empty.
    /// </summary>
    private static async Task<JsonElement> Received(Peer bob, string from) =>
        (await bob.Call("history", new { conversationId = from, before = long.MaxValue })).GetProperty("messages").EnumerateArray().Last();

    [Fact]
    public async Task SendingAFileOffersItFromItsPlace()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        var (path, id) = await Offer(alice, bob, 1000);
        // Waits for the sender's own entry to report offered as true before checking its state.
        await alice.UntilState(state => Peer.Items(state, "files").Single().GetProperty("offered").GetBoolean(), "the offer");
        // On the sender's side the entry is listed as coming from alice herself, is ready, and
        // points at the original path rather than a copy.
        var own = await Until(alice, alice, id, "ready");
        Assert.Equal((bob.Id, path), (Text(own, "to"), Text(own, "path")));
        var message = await Received(bob, alice.Id);
        Assert.Equal(("the report", alice.Id), (Text(message, "text"), Text(message, "from")));
        var file = message.GetProperty("file");
        Assert.Equal((id, "report.bin", 1000L), (Text(file, "id"), Text(file, "name"), file.GetProperty("bytes").GetInt64()));
    }

    [Fact]
    public async Task DownloadCopiesTheWholeFileIntoTheFolder()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        var (path, id) = await Offer(alice, bob, 700000);
        var folder = await SetFolder(bob);
        // transferred must equal all 700000 bytes, and the saved copy must match the source byte
        // for byte.
        Assert.Equal(700000L, (await Download(bob, alice, id)).GetProperty("transferred").GetInt64());
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(folder, "report.bin")));
    }

    [Fact]
    public async Task OpeningAFileAnswersItsLocalPath()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        var (path, id) = await Offer(alice, bob, 1000);
        // Before any download, the receiver has no local path to give.
        Assert.Contains("Download this file first", await bob.ErrorOf("localFile", new { identity = alice.Id, id }));
        var folder = await SetFolder(bob);
        await Download(bob, alice, id);
        Assert.Equal(Path.Combine(folder, "report.bin"), (await bob.Call("localFile", new { identity = alice.Id, id })).GetString());
        // For the sender, the local path is the file the offer was made from.
        Assert.Equal(path, (await alice.Call("localFile", new { identity = alice.Id, id })).GetString());
    }

    [Fact]
    public async Task ChatPicturesTravelWithTheFile()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        await Offer(alice, bob, 10, new { name = "report.jpg", mimeType = "image/jpeg", data = Jpeg });
        var message = await Received(bob, alice.Id);
        Assert.Equal(2, message.GetProperty("file").GetProperty("preview").GetProperty("width").GetInt32());
        var messageId = Text(message, "id");
        // Both sides fetch the picture by message id, each naming its conversation with the other
        // and alice as sender, and both get back the exact data sent.
        Assert.Equal(Jpeg, Text(await bob.Call("chatImage", new { id = alice.Id, messageId, sender = alice.Id }), "data"));
        Assert.Equal(Jpeg, Text(await alice.Call("chatImage", new { id = bob.Id, messageId, sender = alice.Id }), "data"));
    }

    [Fact]
    public async Task AttachmentFolderMustExist()
    {
        await using var bob = await Peer.StartAsync("bob");
        Assert.Contains("folder that exists", await bob.ErrorOf("setFileDirectory", new { path = Path.Combine(bob.Root, "missing") }));
        // Assert.Equal's arguments are evaluated left to right, so the folder is set before the
        // state is read.
        Assert.Equal(await SetFolder(bob), Text(await bob.State(), "fileDirectory"));
    }

    [Fact]
    public async Task DownloadWithoutAFolderIsRefused()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        var (_, id) = await Offer(alice, bob, 1000);
        // No SetFolder call here, so downloadFile itself throws.
        Assert.Contains("attachment folder", await bob.ErrorOf("downloadFile", new { identity = alice.Id, id }));
    }

    [Fact]
    public async Task PausedDownloadResumesToAnIdenticalFile()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        // Six million bytes make the transfer long enough for pauseFile, sent right after
        // downloadFile, to land mid-way; the range 1 to 5999999 rules out both an unstarted and a
        // finished copy.
        var (path, id) = await Offer(alice, bob, 6000000);
        var folder = await SetFolder(bob);
        await bob.Call("downloadFile", new { identity = alice.Id, id });
        await bob.Call("pauseFile", new { identity = alice.Id, id });
        Assert.InRange((await Until(bob, alice, id, "paused")).GetProperty("transferred").GetInt64(), 1, 5999999);
        // Calling downloadFile again runs on to complete, and the result must still equal the
        // source exactly.
        await Download(bob, alice, id);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(folder, "report.bin")));
    }

    [Fact]
    public async Task FileChangedAfterTheOfferFails()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Friend(alice);
        var (path, id) = await Offer(alice, bob, 1000);
        // Appending 7 characters makes the file differ from the 1000 bytes offered; the download
        // is expected to end as failed with an error that mentions the change.
        File.AppendAllText(path, "changed");
        await SetFolder(bob);
        Assert.Contains("changed", Text(await Download(bob, alice, id, "failed"), "error"));
    }
}
