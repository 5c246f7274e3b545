/*
 * Shows the updates feed and publishes new posts. ShowFeedAsync stores the filter (author,
 * section, album and title), switches to the updates panel, rebuilds the header and loads posts;
 * the header buttons call it again with new filters. LoadPostsAsync uses feedGeneration so that
 * only the newest request redraws the list, and PostCard builds one card per post.
 * PublishPostAsync sends the draft to the engine one photo at a time, so a failure leaves only the
 * unsent photos in the draft. RenderDraftFiles and AddDraftFile keep the composer's file list in
 * step with the draft.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeerChat;

public partial class MainWindow
{
    private async Task ShowFeedAsync(string? author = null, string section = "posts", string? albumId = null, string? title = null)
    {
        if (!RequireReady()) return;
        // The forum view is switched off and its counter advanced before the feed fields are
        // replaced.
        showingForums = false; forumReload = null; forumGeneration++;
        // Called before the filter changes and the cards are rebuilt.
        StopFeedVideos();
        feedAuthor = author; feedSection = section; feedAlbum = albumId; feedTitle = title;
        showingUpdates = true;
        ProfilePageScroll.Visibility = Visibility.Collapsed;
        UpdatesPanel.Visibility = Visibility.Visible;
        RenderFeedHeader();
        // Load errors go to the status line instead of being thrown.
        try { await LoadPostsAsync(true); }
        catch (Exception error) { Notify(error.Message, true); }
    }

    private void RenderFeedHeader()
    {
        FeedHeader.Children.Clear();
        // The heading is chosen in order: album title, then "Updates" with no author, then "Your
        // posts", then the person's posts.
        var heading = Text(feedAlbum is not null ? "Album · " + feedTitle : feedAuthor is null ? "Updates" : feedAuthor == OwnId ? "Your posts" : PersonName(feedAuthor) + "’s posts", 29, FontWeights.SemiBold);
        FeedHeader.Children.Add(heading);
        var intro = Text(feedAuthor is null ? "Posts, photos, albums and videos from you and your contacts, newest first." : "Posts shared by this person that you can see.", 13, Muted);
        intro.Margin = new Thickness(0, 8, 0, 12);
        FeedHeader.Children.Add(intro);
        var sections = new WrapPanel();
        FeedHeader.Children.Add(sections);
        // Section buttons keep the author but leave the album; a button is highlighted only when
        // no album is shown and its section is current.
        foreach (var (section, label) in new[] { ("posts", "Posts"), ("photos", "Photos"), ("albums", "Albums"), ("videos", "Videos") })
            PageButton(label, () => ShowFeedAsync(feedAuthor, section), feedAlbum is null && feedSection == section, sections);
        var audience = new WrapPanel();
        FeedHeader.Children.Add(audience);
        foreach (var (filter, label) in new[] { ("all", "All audiences"), ("public", "Public only") })
            PageButton(label, () => { feedAudience = filter; RenderFeedHeader(); return LoadPostsAsync(true); }, feedAudience == filter, audience);
        var actions = new WrapPanel();
        FeedHeader.Children.Add(actions);
        // A draft tied to an album is dropped so "New post" starts a plain post; other drafts are
        // kept.
        PageButton("New post", () => { if (postDraft?.AlbumId is not null) postDraft = null; ShowPostComposer(); return Task.CompletedTask; }, false, actions);
        PageButton("Create album", () => { ShowAlbumComposer(); return Task.CompletedTask; }, false, actions);
        PageButton("My posts", () => ShowFeedAsync(OwnId), false, actions);
        // "Add photos" appears only when viewing one of your own albums.
        if (feedAlbum is { } albumId && feedAuthor == OwnId)
            PageButton("Add photos", () => { if (postDraft?.AlbumId != albumId) postDraft = null; ShowPostComposer(albumId, feedTitle); return Task.CompletedTask; }, true, actions);
    }

    private async Task LoadPostsAsync(bool top)
    {
        // Example: if loads 1 and 2 overlap, feedGeneration is 2 when load 1's reply arrives, so
        // load 1 returns without drawing.
        var generation = ++feedGeneration;
        // The current state's feedVersion is recorded before fetching.
        feedVersion = N(state, "feedVersion");
        var posts = await bridge.CallAsync("feed", new { author = feedAuthor, section = feedSection, albumId = feedAlbum });
        // Results are also ignored when the feed is no longer the page on screen.
        if (!showingUpdates || generation != feedGeneration) return;
        // The scroll offset is read before the list is cleared, so a reload that does not go to
        // the top keeps its position.
        var offset = FeedScroll.VerticalOffset;
        StopFeedVideos();
        FeedList.Children.Clear();
        foreach (var post in posts.EnumerateArray().Where(VisibleFeedPost)) FeedList.Children.Add(PostCard(post));
        if (FeedList.Children.Count == 0) FeedList.Children.Add(Text(feedAudience == "public" ? "No public posts here yet." : "Nothing here yet. Posts from you and your contacts appear when your peers connect.", 13, Muted));
        // The layout is updated so the new content's height is known before scrolling.
        FeedScroll.UpdateLayout();
        if (top) FeedScroll.ScrollToTop(); else FeedScroll.ScrollToVerticalOffset(offset);
    }

    private Border PostCard(JsonElement post)
    {
        var author = S(post, "author"); var id = S(post, "id"); var kind = S(post, "kind");
        var card = new StackPanel();
        // Posts by people who are neither you nor a known contact have no profile and fall back to
        // the post's name and a plain colour.
        var profile = author == OwnId ? ownProfile : contactProfiles.GetValueOrDefault(author);
        var byline = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        byline.Children.Add(new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(9), Background = profile?.PictureBrush ?? Brush("#263E3B"), Margin = new Thickness(0, 0, 10, 0), Child = new TextBlock { Text = Initial(profile?.Username ?? S(post, "name")), Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = profile?.InitialVisibility ?? Visibility.Visible } });
        var who = Text((profile?.Username ?? S(post, "name")) + "  ·  " + ForumDate(S(post, "createdAt")) + "  ·  " + (S(post, "visibility") == "public" ? "Public" : "Friends"), 12, Accent);
        who.VerticalAlignment = VerticalAlignment.Center;
        byline.Children.Add(who);
        card.Children.Add(byline);
        if (kind == "album")
        {
            card.Children.Add(Text(S(post, "title"), 17, FontWeights.SemiBold));
            card.Children.Add(Text(S(post, "description"), 13, Muted));
        }
        if (S(post, "text").Length > 0) card.Children.Add(Text(S(post, "text"), 14));
        // A photo that cannot be decoded shows a message on its own card instead of breaking the
        // whole feed.
        if (kind == "photo")
            try { card.Children.Add(new Image { Source = DecodePicture(S(post, "photo"), 1200), MaxHeight = 480, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) }); }
            catch (Exception error) { card.Children.Add(Text("Photo unavailable: " + error.Message, 12, Muted)); }
        // A video card is added only when the post carries a media object.
        if (kind == "video" && post.TryGetProperty("media", out var media) && media.ValueKind == JsonValueKind.Object) card.Children.Add(PostVideoCard(post));
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        AddPostActions(actions, post, author, id);
        // Album cards get "Add photos" only for your own albums; a draft for another album is
        // dropped first.
        if (kind == "album" && author == OwnId)
            PageButton("Add photos", () => { if (postDraft?.AlbumId != id) postDraft = null; ShowPostComposer(id, S(post, "title")); return Task.CompletedTask; }, false, actions);
        card.Children.Add(actions);
        return new Border { Child = card, Background = Brush("#1C283A"), BorderBrush = Brush("#344154"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 12) };
    }

    private async Task PublishPostAsync()
    {
        // A second click while publishing, or a click with no draft, does nothing.
        if (postDraft is not { } draft || publishingPost) return;
        // All checks run before publishingPost is set, so a rejected draft leaves the flag clear.
        if (draft.Pictures.Count > 0 && draft.Video is not null) throw new IOException("Post photos and a video separately: remove one of them.");
        if (draft.AlbumId is not null && draft.Pictures.Count == 0) throw new IOException("Choose photos for this album.");
        if (draft.Pictures.Count == 0 && draft.Video is null && string.IsNullOrWhiteSpace(draft.Text)) throw new IOException("Write something, or choose photos or a video.");
        publishingPost = true;
        try
        {
            var visibility = draft.Public ? "public" : "friends";
            // total stays fixed while photos are removed. Example with 3: the first pass shows 1
            // of 3 and, after one removal, the next shows 2 of 3.
            var total = draft.Pictures.Count;
            // A copy is looped over because photos are removed from the list inside the loop.
            foreach (var picture in draft.Pictures.ToArray())
            {
                if (draft.Progress is not null) draft.Progress.Text = $"Posting photo {total - draft.Pictures.Count + 1} of {total}…";
                await bridge.CallAsync("publishPost", new { text = draft.Text, visibility, path = picture, albumId = draft.AlbumId });
                // Each photo is removed only after the engine accepted it, so a retry sends only
                // the rest.
                draft.Pictures.Remove(picture);
            }
            // A video is sent only when there are no photos, and a text-only post only when there
            // is neither.
            if (total == 0 && draft.Video is not null)
            {
                if (draft.Progress is not null) draft.Progress.Text = "Publishing video…";
                await bridge.CallAsync("publishPost", new { text = draft.Text, visibility, videoPath = draft.Video });
            }
            else if (total == 0) await bridge.CallAsync("publishPost", new { text = draft.Text, visibility });
            // The draft is cleared before navigating; the finally block still works with the local
            // copy.
            postDraft = null;
            // Album photos lead to that album's photo view; anything else leads to your own posts.
            if (draft.AlbumId is null) await ShowFeedAsync(OwnId); else await ShowFeedAsync(OwnId, "photos", draft.AlbumId, draft.AlbumTitle);
            Notify("Posted. Your contacts receive it when your peers connect.");
        }
        finally
        {
            publishingPost = false;
            if (draft.Progress is not null) draft.Progress.Text = "";
            // After success postDraft is null and this returns at once; after a failure it shows
            // the photos still waiting.
            RenderDraftFiles();
        }
    }

    private void RenderDraftFiles()
    {
        // Nothing is drawn without a draft that has a files panel.
        if (postDraft is not { Files: { } files } draft) return;
        files.Children.Clear();
        foreach (var picture in draft.Pictures)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            row.Children.Add(new Image { Source = DecodePicture(picture, 240), Height = 90, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 12, 0) });
            // The remove button captures its own picture, so it removes that entry only.
            PageButton("Remove photo", () => { draft.Pictures.Remove(picture); RenderDraftFiles(); return Task.CompletedTask; }, false, row);
            files.Children.Add(row);
        }
        if (draft.Video is not null)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The size is shown only while the video file still exists.
            var name = Text("Video · " + Path.GetFileName(draft.Video) + (File.Exists(draft.Video) ? " · " + FileSize(new FileInfo(draft.Video).Length) : ""), 13, Accent);
            name.Margin = new Thickness(0, 0, 12, 0); name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            PageButton("Remove video", () => { draft.Video = null; RenderDraftFiles(); return Task.CompletedTask; }, false, row);
            files.Children.Add(row);
        }
    }

    private void AddDraftFile(PostDraft draft, string path, bool isVideo)
    {
        // Pictures go through PreparePostPicture before being stored; a video keeps its path and
        // replaces any earlier one.
        if (isVideo) draft.Video = path; else draft.Pictures.Add(PreparePostPicture(path));
        RenderDraftFiles();
    }

    private async Task PlayPostVideoAsync(JsonElement post, string fileId, MediaElement player)
    {
        // Refuses to play while a transfer record exists for the video and its "paused" flag is
        // not true.
        if (PostTransfer(S(post, "author"), fileId) is { ValueKind: JsonValueKind.Object } transfer && !YesNo(transfer, "paused", false)) throw new IOException("Wait until the video download finishes.");
        // The engine is asked for the video's path only the first time a player is used; later
        // plays reuse the source.
        player.Source ??= new Uri(bridge.Result(await bridge.CallAsync("postVideoPath", new { postId = S(post, "id") })));
        player.Visibility = Visibility.Visible;
        player.Play();
        // The player is recorded in playingPostVideos before the video states are refreshed.
        playingPostVideos.Add(player);
        RefreshPostVideoStates();
    }
}
