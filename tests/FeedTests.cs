/*
 * Covers the feed: text posts, photos, albums and video posts, as one contact sees another's. Each
 * test makes two befriended peers through ContactsAsync and reads results through the feed RPC,
 * filtered by section, album and author. Feed polls until the expected number of items is present,
 * so counts double as waits for delivery. The video test then drives the download RPCs through a
 * pause and a resume, and compares the copy byte for byte.
 */
using System.Text.Json;

namespace PeerChat.Tests;

public class FeedTests
{
    // The header of a 32x16 JPEG: the engine reads a photo's size from it.
    private static readonly string Jpeg = Convert.ToBase64String([0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x10, 0x00, 0x20, 0x03, 0, 0, 0, 0, 0, 0, 0xFF, 0xD9]);

    /// <summary>
    /// Walks a nested property path and returns ToString of the last value, so numbers come back as
    /// text, such as "1" for photoCount.
    /// </summary>
    private static string S(JsonElement json, params string[] path) => path.Aggregate(json, (item, key) => item.GetProperty(key)).ToString();

    /// <summary>
    /// Yields null until the feed holds exactly count items, then returns that list. A count of 0
    /// therefore confirms an empty result rather than returning early.
    /// </summary>
    private static Task<List<JsonElement>> Feed(Peer peer, int count, string section = "posts", string? albumId = null, string? author = null) =>
        Peer.Until(async () => (await peer.Call("feed", new { author, section, albumId })).EnumerateArray().ToList() is var posts && posts.Count == count ? posts : null, $"{count} {section}");

    /// <summary>
    /// The caller owns both returned peers and must dispose them, as each test does with await
    /// using.
    /// </summary>
    private static async Task<(Peer, Peer)> ContactsAsync()
    {
        var (alice, bob) = (await Peer.StartAsync("alice"), await Peer.StartAsync("bob"));
        await Peer.Befriend(alice, bob);
        return (alice, bob);
    }

    [Fact]
    public async Task TextPostsReachTheContactNewestFirstAndThePublicFilterKeepsPublicOnes()
    {
        var (alice, bob) = await ContactsAsync();
        await using var _ = alice; await using var __ = bob;
        var seen = (await bob.State()).GetProperty("feedVersion").GetInt32();
        // Both posts are published before the wait below; their order in the feed comes from
        // publishing, not from when they arrive.
        var open = S(await alice.Call("publishPost", new { text = "Hello all", visibility = "public" }), "id");
        var close = S(await alice.Call("publishPost", new { text = "Friends only", visibility = "friends" }), "id");
        var feed = await Feed(bob, 2);
        // Newest first: the friends post published second comes before the public one.
        Assert.Equal([close, open], feed.Select(post => S(post, "id")));
        Assert.All(feed, post => Assert.Equal(("alice", alice.Id, "text"), (S(post, "name"), S(post, "author"), S(post, "kind"))));
        Assert.Equal("Friends only", S(feed[0], "text"));
        // The public-visibility filter keeps only the first post.
        Assert.Equal([open], feed.Where(post => S(post, "visibility") == "public").Select(post => S(post, "id")));
        Assert.True((await bob.State()).GetProperty("feedVersion").GetInt32() > seen);
        Assert.True((await alice.State()).GetProperty("feedVersion").GetInt32() >= 2);
        Assert.Contains(bob.Events, item => item.Name == "feed");
        Assert.Equal(2, (await Feed(alice, 2, author: alice.Id)).Count);
        // Bob has published nothing, so filtering alice's feed by bob as author gives 0 items.
        Assert.Empty(await Feed(alice, 0, author: bob.Id));
        // A post link carries the author's id and ends with the post id.
        var link = (await bob.Call("postLink", new { id = open })).GetString()!;
        Assert.Contains(alice.Id, link);
        Assert.EndsWith(open, link);
        Assert.Contains("cannot be linked", await bob.ErrorOf("postLink", new { id = "nothing" }));
        Assert.Contains("Write something", await alice.ErrorOf("publishPost", new { text = " ", visibility = "public" }));
    }

    [Fact]
    public async Task PhotosReachTheContactAndAlbumPhotosTakeTheAlbumsAudience()
    {
        var (alice, bob) = await ContactsAsync();
        await using var _ = alice; await using var __ = bob;
        // A blank title is refused, with an error that mentions "title".
        Assert.Contains("title", await alice.ErrorOf("createAlbum", new { title = "  ", description = "", visibility = "public" }));
        var album = S(await alice.Call("createAlbum", new { title = "Hills", description = "A walk", visibility = "friends" }), "id");
        await alice.Call("publishPost", new { text = "Top", visibility = "public", path = Jpeg, albumId = album });
        // A photo posted with no album and empty text is still accepted.
        await alice.Call("publishPost", new { text = "", visibility = "public", path = Jpeg, albumId = (string?)null });
        // Three items appear in the posts section for bob: the album and the two photos.
        Assert.Equal(3, (await Feed(bob, 3)).Count);
        var card = Assert.Single(await Feed(bob, 1, "albums"));
        Assert.Equal(("album", "Hills", "A walk", "1"), (S(card, "kind"), S(card, "title"), S(card, "description"), S(card, "photoCount")));
        var photo = Assert.Single(await Feed(bob, 1, "photos", album, alice.Id));
        // The photo was published as public, but it took the album's "friends" audience.
        Assert.Equal(("photo", "friends", album, Jpeg, "Top"), (S(photo, "kind"), S(photo, "visibility"), S(photo, "albumId"), S(photo, "photo"), S(photo, "text")));
        Assert.Equal(2, (await Feed(bob, 2, "photos")).Count(post => S(post, "photo") == Jpeg));
    }

    [Fact]
    public async Task APausedVideoDownloadResumesToAnIdenticalCopy()
    {
        var (alice, bob) = await ContactsAsync();
        await using var _ = alice; await using var __ = bob;
        var original = Path.Combine(alice.Root, "clip.mp4");
        // 6 << 20 is 6 MiB, 6,291,456 bytes of random data, large enough that the pause below
        // lands before the download completes.
        var bytes = new byte[6 << 20];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(original, bytes);
        var postId = S(await alice.Call("publishPost", new { text = "Clip", visibility = "friends", videoPath = original }), "id");
        var file = Assert.Single(await Feed(bob, 1, "videos")).GetProperty("media").GetProperty("file");
        // Before any download bob knows the file's name and size, and has 0 bytes of it.
        Assert.Equal(("clip.mp4", 6L << 20, 0L), (S(file, "name"), file.GetProperty("bytes").GetInt64(), file.GetProperty("complete").GetInt64()));
        var request = new { author = alice.Id, postId, fileId = S(file, "id") };
        await bob.Call("downloadPostFile", request);
        await bob.Call("pausePostFile", request);
        // Waits for the transfer to show as paused, then takes the first entry in postTransfers.
        var paused = (await bob.UntilState(state => state.GetProperty("postTransfers").EnumerateArray().Any(item => item.GetProperty("paused").GetBoolean()), "the pause"))
            .GetProperty("postTransfers")[0];
        Assert.Equal((alice.Id, S(file, "id"), postId, "paused"), (S(paused, "from"), S(paused, "id"), S(paused, "postId"), S(paused, "state")));
        // Some bytes are still missing when paused.
        Assert.True(paused.GetProperty("complete").GetInt64() < paused.GetProperty("total").GetInt64());
        // Asking for the local path before the file is complete is refused.
        Assert.Contains("Download this video", await bob.ErrorOf("postVideoPath", new { postId }));
        // Calling downloadPostFile again resumes the paused transfer.
        await bob.Call("downloadPostFile", request);
        // The transfer leaves postTransfers once it finishes.
        await bob.UntilState(state => state.GetProperty("postTransfers").GetArrayLength() == 0, "the download");
        Assert.Equal(6L << 20, (await bob.Call("feed", new { section = "videos" }))[0].GetProperty("media").GetProperty("file").GetProperty("complete").GetInt64());
        var copy = (await bob.Call("postVideoPath", new { postId })).GetString()!;
        Assert.StartsWith(Path.Combine(bob.Root, "bob", "videos"), copy);
        // The resumed copy matches the original byte for byte, which shows the pause lost or
        // repeated nothing.
        Assert.Equal(bytes, await File.ReadAllBytesAsync(copy));
        // For the author, the video path is the original file, not a copy.
        Assert.Equal(original, (await alice.Call("postVideoPath", new { postId })).GetString());
    }
}
