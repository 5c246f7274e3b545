/*
 * Keeps the feed of posts written here and posts copied from contacts, while video files stay with
 * their author until a contact downloads them. Publishing stores an own post and pushes it to the
 * contacts connected now. SyncFeedAsync, run when a link opens and every two seconds from
 * FeedLoopAsync, asks each connected contact for the posts this side lacks, and ReceivePosts
 * stores them. Every change to posts or to a video download raises FeedVersion, which is exposed
 * in the state. Video downloads go through DownloadAsync under the post file source.
 */
using System.Text.Json;

namespace PeerChat;

// The feed: each peer keeps its own posts and copies its contacts' posts; videos stay with their author until downloaded.
public sealed partial class Engine
{
    /// <summary>
    /// Holds the links whose sync has succeeded or is running. FeedLoopAsync drops links that have
    /// closed.
    /// </summary>
    private readonly HashSet<Link> feedSynced = [];

    partial void RegisterFeed()
    {
        // Transfers stored as downloading or verifying are set to paused, so the state reports
        // them as paused rather than running.
        foreach (var stale in store.PostFiles.Values.Where(transfer => transfer.State is "downloading" or "verifying")) stale.State = "paused";
        stateParts["feedVersion"] = () => store.FeedVersion;
        // Lists only downloads into this peer, not own offers, that are running, verifying or
        // paused, each with the post that holds the video.
        stateParts["postTransfers"] = () => store.PostFiles.Values.Where(transfer => !transfer.Offered && transfer.State is "downloading" or "verifying" or "paused")
            .Select(transfer => new
            {
                from = transfer.From, transfer.Id, postId = store.Posts.FirstOrDefault(post => post.Media?.Id == transfer.Id)?.Id, transfer.State,
                paused = transfer.State == "paused", complete = transfer.Transferred, total = transfer.Bytes, transfer.Error
            }).ToList();
        // A video is served only if it is an own offer, the asking peer is a contact, and an own
        // post still refers to it.
        fileSources["post"] = (fileId, asking) => store.PostFiles.GetValueOrDefault(fileId) is { Offered: true } offer && store.Contacts.ContainsKey(asking)
            && store.Posts.Any(post => post.Author == store.Id && post.Media?.Id == fileId) ? offer : null;
        connectedHooks.Add(SyncFeedAsync);
        _ = FeedLoopAsync();

        OnAsync("publishPost", async parameters =>
        {
            var (text, photo, video) = (S(parameters, "text").Trim(), S(parameters, "path"), S(parameters, "videoPath"));
            // The kind follows which path was given, and a photo path wins over a video path.
            // Audience runs here, so a bad visibility is refused before any other check.
            var post = new FeedPost
            {
                Id = Hex(16), Author = store.Id, Kind = photo.Length > 0 ? "photo" : video.Length > 0 ? "video" : "text", Text = text,
                Visibility = Audience(parameters), CreatedAt = Now()
            };
            if (post.Kind == "text" && text.Length == 0) throw new IOException("Write something to post.");
            // The 5000-character limit applies to the trimmed text of every kind of post.
            if (text.Length > 5000) throw new IOException("Keep a post under 5000 characters.");
            Transfer? offer = null;
            if (post.Kind == "photo")
            {
                CheckPicture(photo);
                post.Photo = photo;
            }
            else if (post.Kind == "video")
            {
                // The offer is stored only after hashing, which runs outside the lock.
                offer = new Transfer { Id = Hex(16), From = store.Id, Name = Path.GetFileName(video), Path = Path.GetFullPath(video), Offered = true, State = "ready" };
                Stamp(offer);
                offer.Hash = await HashFileAsync(offer.Path);
                post.Media = new PostMedia { Id = offer.Id, Name = offer.Name, Bytes = offer.Bytes, Hash = offer.Hash };
            }
            lock (gate)
            {
                // A photo placed in an album must go into an own album, and it takes that album's
                // visibility whatever was chosen.
                if (post.Kind == "photo" && S(parameters, "albumId") is { Length: > 0 } albumId)
                {
                    var album = store.Posts.FirstOrDefault(item => item.Id == albumId && item.Author == store.Id && item.Kind == "album")
                        ?? throw new IOException("This album no longer exists.");
                    post.AlbumId = album.Id;
                    post.Visibility = album.Visibility;
                }
                if (offer is not null) store.PostFiles[offer.Id] = offer;
                Publish(post);
            }
            return new { post.Id };
        });
        On("createAlbum", parameters =>
        {
            var title = S(parameters, "title").Trim();
            if (title.Length == 0) throw new IOException("Give the album a title.");
            if (title.Length > 100) throw new IOException("Choose an album title up to 100 characters.");
            var album = new FeedPost
            {
                Id = Hex(16), Author = store.Id, Kind = "album", Title = title, Description = S(parameters, "description").Trim(),
                Visibility = Audience(parameters), CreatedAt = Now()
            };
            Publish(album);
            return new { album.Id };
        });
        On("feed", parameters =>
        {
            var (author, section, albumId) = (S(parameters, "author"), S(parameters, "section"), S(parameters, "albumId"));
            var kind = section switch
            {
                "" or "posts" => null, "photos" => "photo", "albums" => "album", "videos" => "video",
                _ => throw new IOException("Unknown feed section: " + section)
            };
            // Only own posts and posts from current contacts are shown, so posts of anyone no
            // longer a contact are hidden. An album id narrows only the photos section. Posts are
            // sorted newest first by comparing their CreatedAt strings ordinally.
            return store.Posts.Where(post => (post.Author == store.Id || store.Contacts.ContainsKey(post.Author)) && (author.Length == 0 || post.Author == author)
                    && (kind is null || post.Kind == kind) && (kind != "photo" || albumId.Length == 0 || post.AlbumId == albumId))
                .OrderByDescending(post => post.CreatedAt, StringComparer.Ordinal).Select(PostView).ToList();
        });
        On("postLink", parameters =>
        {
            var post = store.Posts.FirstOrDefault(item => item.Id == S(parameters, "id") && (item.Author == store.Id || store.Contacts.ContainsKey(item.Author)));
            if (post is null || post.Visibility == "private") throw new IOException("This post cannot be linked.");
            return $"peerchat://post/{post.Author}/{post.Id}";
        });
        OnAsync("downloadPostFile", parameters =>
        {
            Transfer? transfer;
            lock (gate)
            {
                var (author, fileId) = (S(parameters, "author"), S(parameters, "fileId"));
                var media = store.Posts.FirstOrDefault(post => post.Author == author && post.Id == S(parameters, "postId") && post.Media?.Id == fileId)?.Media
                    ?? throw new IOException("This video is no longer in the feed.");
                if (author == store.Id) throw new IOException("This is your own video: it plays from where you keep it.");
                if (!store.Contacts.ContainsKey(author)) throw new IOException("Only a contact's videos can be downloaded.");
                // A new transfer record is made when none exists, or when a finished one's file
                // has been removed. Otherwise the existing record and its path are reused.
                if (!store.PostFiles.TryGetValue(fileId, out transfer) || transfer.State == "complete" && !File.Exists(transfer.Path))
                {
                    var directory = store.FileDirectory is { Length: > 0 } chosen ? chosen : Path.Combine(folder, "videos");
                    Directory.CreateDirectory(directory);
                    transfer = store.PostFiles[fileId] = new Transfer
                    {
                        Id = fileId, From = author, Name = media.Name, Bytes = media.Bytes, Hash = media.Hash, Path = UniquePath(directory, media.Name)
                    };
                }
                // A transfer already in downloads is running, so nothing more is started.
                if (downloads.ContainsKey(transfer)) return Task.FromResult<object?>(true);
            }
            // The download is started without waiting, and the handler returns an already finished
            // task.
            _ = FetchPostFileAsync(transfer);
            return Task.FromResult<object?>(true);
        });
        On("pausePostFile", parameters =>
        {
            // Unknown files, own offers and a mismatched author are ignored, and the reply is
            // still true.
            if (store.PostFiles.GetValueOrDefault(S(parameters, "fileId")) is { Offered: false } transfer && transfer.From == S(parameters, "author")) PauseDownload(transfer);
            return true;
        });
        On("postVideoPath", parameters =>
        {
            var post = store.Posts.FirstOrDefault(item => item.Id == S(parameters, "postId") && item.Media is not null) ?? throw new IOException("This video is no longer in the feed.");
            // Own videos play from their offered path, and a contact's video plays only once its
            // download is complete.
            var path = store.PostFiles.GetValueOrDefault(post.Media!.Id) is { } file && (file.Offered || file.State == "complete") ? file.Path : "";
            if (File.Exists(path)) return path;
            throw new IOException(post.Author == store.Id ? "This video is no longer where you kept it." : "Download this video before playing it.");
        });
        OnPeer("posts", (link, message) =>
        {
            ReceivePosts(link.Id, message.GetProperty("posts"));
            return null;
        });
        OnPeer("feedSync", (link, message) =>
        {
            // Only contacts get posts, and only this peer's own posts that they do not already
            // hold.
            if (!store.Contacts.ContainsKey(link.Id)) throw new IOException("Only contacts receive these posts.");
            var have = Strings(message, "have").ToHashSet();
            return new { posts = store.Posts.Where(post => post.Author == store.Id && !have.Contains(post.Id)).ToList() };
        });
    }

    private static string Audience(JsonElement parameters) =>
        S(parameters, "visibility") is "public" or "friends" ? S(parameters, "visibility") : throw new IOException("Choose who sees this post: public or friends.");

    // Callers hold the lock. Keeps an own post and sends it to the contacts connected now; the others copy it when they connect.
    private void Publish(FeedPost post)
    {
        store.Posts.Add(post);
        store.FeedVersion++;
        Save();
        // Sends run under Task.Run, so nothing is awaited under the lock.
        foreach (var id in links.Keys.Where(store.Contacts.ContainsKey).ToList())
            _ = Task.Run(() => SendAsync(id, new { type = "posts", posts = new[] { post } }));
    }

    // Callers hold the lock.
    private void ReceivePosts(string from, JsonElement posts)
    {
        if (!store.Contacts.ContainsKey(from) || posts.ValueKind != JsonValueKind.Array) return;
        var added = 0;
        foreach (var post in posts.EnumerateArray().Select(item => item.Deserialize<FeedPost>(Json)))
        {
            // Each post must name the sender as its author, so a contact cannot pass on someone
            // else's posts. Posts with no id, an unknown kind, or an id already held from that
            // author are skipped.
            if (post is null || post.Author != from || post.Id.Length == 0 || post.Kind is not ("text" or "photo" or "video" or "album")
                || store.Posts.Any(known => known.Id == post.Id && known.Author == from)) continue;
            store.Posts.Add(post);
            added++;
        }
        // Nothing is saved or announced when every post was skipped.
        if (added == 0) return;
        store.FeedVersion++;
        Save();
        Emit("feed", new { author = from, count = added });
    }

    // Asks a connected contact, once a link, for its posts that this peer lacks.
    private async Task SyncFeedAsync(string id)
    {
        Link? link;
        List<string> have;
        lock (gate)
        {
            if (!store.Contacts.ContainsKey(id) || !links.TryGetValue(id, out link) || !feedSynced.Add(link)) return;
            // Lists the post ids already held from that author, so the answer brings only new
            // posts.
            have = store.Posts.Where(post => post.Author == id).Select(post => post.Id).ToList();
        }
        try
        {
            var answer = await AskAsync(id, new { type = "feedSync", have });
            lock (gate) ReceivePosts(id, answer.GetProperty("posts"));
        }
        catch (Exception) { lock (gate) feedSynced.Remove(link); }
    }

    // Contacts made while already connected, and syncs that failed, are caught up here.
    private async Task FeedLoopAsync()
    {
        while (true)
        {
            await Task.Delay(2000);
            List<string> ids;
            lock (gate)
            {
                // Links that have closed are dropped from the set so that it does not grow.
                feedSynced.IntersectWith(links.Values);
                ids = links.Keys.Where(store.Contacts.ContainsKey).ToList();
            }
            foreach (var id in ids) _ = SyncFeedAsync(id);
        }
    }

    private async Task FetchPostFileAsync(Transfer transfer)
    {
        await DownloadAsync(transfer, "post", () => { });
        lock (gate)
        {
            // The version rises after the download ends, whether it succeeded or not, so the
            // progress shown is refreshed.
            store.FeedVersion++;
            Save();
        }
        if (transfer.State == "failed") Emit("error", new { message = "The video could not be downloaded: " + transfer.Error });
    }

    // Callers hold the lock.
    private object PostView(FeedPost post)
    {
        var media = post.Media;
        // An own video counts as fully saved. A contact's video counts its full size when complete
        // and on disk, the bytes moved so far while a .part file exists, and 0 otherwise. For
        // example, a 10000000-byte video with 4000000 transferred shows 4000000 of 10000000.
        var saved = post.Author == store.Id ? media?.Bytes ?? 0
            : media is not null && store.PostFiles.GetValueOrDefault(media.Id) is { } file
                ? file.State == "complete" ? File.Exists(file.Path) ? file.Bytes : 0 : File.Exists(file.Path + ".part") ? file.Transferred : 0
                : 0;
        return new
        {
            post.Id, post.Author, name = post.Author == store.Id ? DisplayName : ContactName(post.Author), post.Kind, post.Text, post.Visibility, post.CreatedAt,
            post.AlbumId, post.Photo, post.Title, post.Description,
            photoCount = post.Kind == "album" ? store.Posts.Count(photo => photo.Kind == "photo" && photo.Author == post.Author && photo.AlbumId == post.Id) : 0,
            media = media is null ? null : new { file = new { media.Id, media.Name, media.Bytes, complete = saved, total = media.Bytes } }
        };
    }
}

public sealed partial class Store
{
    public List<FeedPost> Posts { get; set; } = [];
    public Dictionary<string, Transfer> PostFiles { get; set; } = [];
    /// <summary>
    /// Raised by each change to the posts or to a post download; it starts at 0.
    /// </summary>
    public int FeedVersion { get; set; }
}

// A post as its author wrote it; contacts keep the same copy.
public sealed class FeedPost
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    /// <summary>
    /// One of text, photo, video or album. Received posts of any other kind are dropped.
    /// </summary>
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public string Visibility { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string? AlbumId { get; set; }
    public string? Photo { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Set on video posts. Its Id is also the key of the matching transfer in PostFiles.
    /// </summary>
    public PostMedia? Media { get; set; }
}

public sealed class PostMedia
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The size recorded by the author. A new download takes its size and hash from here.
    /// </summary>
    public long Bytes { get; set; }
    public string Hash { get; set; } = "";
}
