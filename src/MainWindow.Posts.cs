/*
 * Builds the post-related parts of the main window: per-post action buttons, the compose modal and
 * an inline video player for a post. Actions go through the bridge by command name ("postLink",
 * "publishPost", "postVideoPath", "downloadPostVideo", "pauseFileDownload"), and their results
 * lead back to feed views through ShowFeedAsync. The compose modal keeps its in-progress state in
 * the shared postDraft field, and publishing is guarded by the shared publishingPost flag. Each
 * video player registers itself in playingPostVideos while playing and registers its refresh
 * callback in postVideoUpdates until it is unloaded.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;

namespace PeerChat;

public partial class MainWindow
{
    /// <summary>
    /// An album is shown as the author's "photos" feed narrowed to one album id, with the album
    /// title passed along for display.
    /// </summary>
    Task OpenAlbum(string author, string albumId, string title) => ShowFeedAsync(author, "photos", albumId, title);

    /// <summary>
    /// Adds buttons to the given panel: one to open the author's posts, a link-copy button unless
    /// the post's visibility is "private", and, for album posts, a button labelled with the photo
    /// count that opens the album.
    /// </summary>
    void AddPostActions(Panel actions, JsonElement post, string author, string id)
    {
        Button posts = new() { Content = "Posts" };
        posts.Click += async (_, _) => await ShowFeedAsync(author);
        actions.Children.Add(posts);
        if (S(post, "visibility") != "private")
        {
            Button copy = new() { Content = "Copy link" };
            copy.Click += async (_, _) =>
            {
                try
                {
                    // The link comes from the bridge rather than being built locally; any failure
                    // in the call or the clipboard write is shown as an error notification instead
                    // of escaping the click handler.
                    string link = bridge.Result(await bridge.CallAsync("postLink", new { id }));
                    System.Windows.Clipboard.SetText(link);
                    Notify("Public post link copied.");
                }
                catch (Exception ex) { Notify(ex.Message, true); }
            };
            actions.Children.Add(copy);
        }
        if (S(post, "kind") == "album")
        {
            string albumId = S(post, "id"), title = S(post, "title");
            PageButton($"{L(post, "photoCount")} photos · {title}", () => OpenAlbum(author, albumId, title), false, actions);
        }
    }

    Task ComposeAsync(string kind, string? albumId = null, string? albumTitle = null, string? video = null)
    {
        // The draft is stored in the postDraft field as well as locally, so other window code can
        // see that a compose is in progress; Cancel and a successful publish clear that field
        // again.
        PostDraft draft = postDraft = new() { Kind = kind, AlbumId = albumId, AlbumTitle = albumTitle, Video = video };
        StackPanel panel = new();
        panel.Children.Add(Text(draft.AlbumId == null ? "What do you want to share?" : $"Add to \"{draft.AlbumTitle}\"", 24, FontWeights.SemiBold));
        panel.Children.Add(Text("Your text and chosen media are sent to eligible recipients only. Nothing is shared until another connected peer copies your library.", 13, null));
        TextBox text = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, Margin = new Thickness(0, 14, 0, 12), Text = draft.Text };
        // Every keystroke is copied into the draft, so the publish handler reads draft.Text and
        // not the TextBox.
        text.TextChanged += (_, _) => draft.Text = text.Text;
        panel.Children.Add(text);
        WrapPanel audience = new() { Margin = new Thickness(0, 0, 0, 12) };
        RadioButton everyone = new() { Content = "Public", IsChecked = draft.Public, Margin = new Thickness(0, 0, 12, 0) };
        RadioButton friends = new() { Content = "Friends", IsChecked = !draft.Public };
        // Only the Checked events are handled; the two buttons sit in the same panel and so
        // uncheck each other, which means one handler firing is enough to keep draft.Public in
        // step.
        everyone.Checked += (_, _) => draft.Public = true;
        friends.Checked += (_, _) => draft.Public = false;
        audience.Children.Add(everyone);
        audience.Children.Add(friends);
        panel.Children.Add(audience);
        panel.Children.Add(Text("Private sharing to specific peers is planned for a later version. For now, media posts are available to your connected peers.", 12));
        StackPanel files = new() { Margin = new Thickness(0, 8, 0, 8) };
        // Rebuilds the file list from the draft each time. It iterates over a copy because each
        // Remove button's handler changes draft.Photos and then calls Refresh again.
        void Refresh()
        {
            files.Children.Clear();
            foreach (string path in draft.Photos.ToArray())
            {
                WrapPanel item = new(); item.Children.Add(Text("Photo · " + Path.GetFileName(path), 13));
                item.Children.Add(PageButton("Remove " + Path.GetFileName(path), () => { draft.Photos.Remove(path); Refresh(); return Task.CompletedTask; }));
                files.Children.Add(item);
            }
            if (draft.Video != null)
            {
                files.Children.Add(Text("Video · " + Path.GetFileName(draft.Video), 14, Accent));
                files.Children.Add(PageButton("Remove video", () => { draft.Video = null; Refresh(); return Task.CompletedTask; }));
            }
        }
        Task ChooseFiles()
        {
            // Photos and a video are mutually exclusive in a draft; choosing the other kind raises
            // an exception inside the button's handler instead of mixing them.
            if (draft.Video != null) throw new IOException("Remove the video before choosing photos.");
            OpenFileDialog picker = new() { Title = "Choose photos to post", Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff", Multiselect = true, CheckFileExists = true };
            if (picker.ShowDialog(this) == true)
                foreach (string path in picker.FileNames)
                    if (!draft.Photos.Contains(path)) draft.Photos.Add(path);
            Refresh();
            return Task.CompletedTask;
        }
        Task ChooseVideo()
        {
            if (draft.Photos.Count > 0) throw new IOException("Remove the photos before choosing a video.");
            OpenFileDialog picker = new() { Title = "Choose a video to post", Filter = "Videos|*.mp4;*.m4v;*.mov;*.webm;*.wmv;*.avi", CheckFileExists = true };
            if (picker.ShowDialog(this) == true) draft.Video = picker.FileName;
            Refresh();
            return Task.CompletedTask;
        }
        {
            WrapPanel actions = new();
            // The first button's label follows the current draft and then the kind; for example,
            // when a video is passed in, it reads "Choose video…" and opens the video picker, and
            // no second video button is added.
            actions.Children.Add(PageButton(draft.Video != null ? "Choose video…" : draft.Photos.Count > 0 ? "Choose photos…" : kind == "photos" ? "Choose photos…" : kind == "videos" ? "Choose video…" : "Choose photo…", draft.Video != null ? ChooseVideo : ChooseFiles));
            if (draft.Video == null && (kind == "posts" || kind == "photos")) actions.Children.Add(PageButton("Choose video…", ChooseVideo));
            if (draft.Photos.Count == 0 && (kind == "posts" || kind == "videos")) actions.Children.Add(PageButton("Choose photos…", ChooseFiles));
            panel.Children.Add(actions);
        }
        panel.Children.Add(files);
        TextBlock progress = Text("");
        panel.Children.Add(progress);
        WrapPanel foot = new() { Margin = new Thickness(0, 10, 0, 0) };
        // Cancelling from an album add goes back to the user's own feed; otherwise it goes back to
        // whichever author's feed was being viewed.
        foot.Children.Add(PageButton("Cancel", async () => { postDraft = null; await ShowFeedAsync(draft.AlbumId != null ? OwnId : feedAuthor); }));
        foot.Children.Add(PageButton(draft.AlbumId == null ? "Publish to peers" : "Add to album", async () =>
        {
            // publishingPost makes a second click ignored while an earlier publish is still
            // awaiting the bridge.
            if (publishingPost) return;
            if (draft.AlbumId != null && draft.Photos.Count == 0) throw new IOException("Choose photos for this album.");
            publishingPost = true;
            // The children are disabled for the duration of the publish and re-enabled in the
            // finally block, whether the publish succeeds or fails.
            foreach (UIElement item in ProfilePageContent.Children) item.IsEnabled = false;
            try
            {
                string visibility = draft.Public ? "public" : "friends";
                if (draft.Photos.Count > 0)
                {
                    int total = draft.Photos.Count;
                    int number = 0;
                    // Each photo is published as its own "publishPost" call carrying the same
                    // text, visibility and album id. A copy of the list is iterated because each
                    // photo is removed from the draft once its call returns.
                    foreach (string path in draft.Photos.ToArray())
                    {
                        progress.Text = $"Posting photo {number + 1} of {total}…";
                        // Preparing the picture runs off the UI thread, so the progress text stays
                        // responsive between photos.
                        string picture = await Task.Run(() => PreparePostPicture(path));
                        await bridge.CallAsync("publishPost", new
                        {
                            text = draft.Text,
                            visibility,
                            path = picture,
                            albumId = draft.AlbumId
                        });
                        // Removing each photo only after its call succeeds means a failure partway
                        // leaves just the unposted photos in the draft; for example, with 5 photos
                        // and a failure on the 3rd, the finally block's Refresh lists photos 3 to
                        // 5.
                        draft.Photos.Remove(path);
                        number++;
                    }
                }
                else
                {
                    await bridge.CallAsync("publishPost", new
                    {
                        text = draft.Text,
                        visibility,
                        videoPath = draft.Video!
                    });
                }
                postDraft = null;
                // After an album add, the user's own album is shown. Otherwise the posts feed is
                // shown with the user's own id if that feed was being viewed, and with a null
                // author if not.
                await ShowFeedAsync(draft.AlbumId != null ? OwnId : feedAuthor == OwnId ? OwnId : null, draft.AlbumId != null ? "photos" : "posts", draft.AlbumId, draft.AlbumTitle);
                Notify("Posted. Your audience receives it when your peers connect.");
            }
            finally
            {
                publishingPost = false;
                foreach (UIElement item in ProfilePageContent.Children) item.IsEnabled = true;
                Refresh();
            }
        }, true));
        panel.Children.Add(foot);
        // The compose panel replaces the window content as a modal; the method does no
        // asynchronous work and returns a completed task.
        Content = HostModal(panel);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a player, seek slider, buttons and status line for one video file of a post.
    /// Visibility and status are derived from the file's transfer state whenever the registered
    /// update callback runs.
    /// </summary>
    StackPanel PostVideo(JsonElement file, string author, string postId)
    {
        StackPanel stack = new() { Margin = new Thickness(0, 0, 0, 10) };
        string fileId = S(file, "id");
        string? playbackError = null;
        TextBlock status = Text("");
        MediaElement player = new()
        {
            Height = 260,
            MaxWidth = 520,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed
        };
        Slider seek = new() { Minimum = 0, Maximum = 1, Margin = new Thickness(0, 8, 0, 4), MaxWidth = 520, Visibility = Visibility.Collapsed };
        // seeking is true while the mouse is down on the slider, so Update does not move the thumb
        // under the user's drag. settingSlider marks writes made by Update, so ValueChanged does
        // not seek the player back to where it already is.
        bool seeking = false;
        bool settingSlider = false;
        seek.PreviewMouseDown += (_, _) => seeking = true;
        seek.PreviewMouseUp += (_, _) => seeking = false;
        seek.ValueChanged += (_, _) =>
        {
            // Slider values are seconds; for example, a value of 42.5 sets the player position to
            // 42.5 seconds.
            if (!settingSlider && player.NaturalDuration.HasTimeSpan) player.Position = TimeSpan.FromSeconds(seek.Value);
        };
        player.MediaOpened += (_, _) =>
        {
            if (player.NaturalDuration.HasTimeSpan)
            {
                // The range is kept at least 1 second so a very short clip still has a usable
                // range; for example, a 0.4-second video gets Maximum 1.
                seek.Maximum = Math.Max(1, player.NaturalDuration.TimeSpan.TotalSeconds);
                seek.Visibility = Visibility.Visible;
            }
        };
        player.MediaFailed += (_, _) =>
        {
            playbackError = "Windows cannot play this video format. Try an MP4 encoded with H.264 video and AAC audio.";
            // Every way playback stops (failure, end, unload, pause, stop) removes the player from
            // playingPostVideos, so that set holds only players that were started and are still
            // running.
            playingPostVideos.Remove(player);
            status.Text = playbackError;
        };
        player.MediaEnded += (_, _) =>
        {
            playingPostVideos.Remove(player);
            player.Stop();
        };
        player.Unloaded += (_, _) =>
        {
            playingPostVideos.Remove(player);
            player.Close();
        };
        // The playback path is requested from the bridge only on the first play; later plays reuse
        // the same Source. Clearing playbackError lets the next Update show the transfer status
        // again after an earlier failure.
        async Task EnsureSource()
        {
            playbackError = null;
            if (player.Source == null)
            {
                string cached = (await bridge.CallAsync("postVideoPath", new { postId })).GetString()!;
                player.Source = new Uri(cached);
            }
            player.Visibility = Visibility.Visible;
            playingPostVideos.Add(player);
            player.Play();
            // Called after this player is added to the playing set, so the refresh sees it as
            // playing.
            RefreshPostVideoStates();
        }
        async Task PausePlay()
        {
            player.Pause();
            playingPostVideos.Remove(player);
            await Task.CompletedTask;
        }
        async Task StopPlayer() { player.Stop(); playingPostVideos.Remove(player); await Task.CompletedTask; }
        async Task Download()
        {
            if (await EnsureFileFolder())
            {
                await bridge.CallAsync("downloadPostVideo", new { postId });
                await RefreshAsync();
            }
        }
        Button play = PageButton("Play", EnsureSource);
        Button pausePlay = PageButton("Pause", PausePlay);
        Button stop = PageButton("Stop", StopPlayer);
        Button download = PageButton("Download", Download);
        // The whole file element is sent along with the author when a download is paused.
        Button pauseDownload = PageButton("Pause download", async () => { await bridge.CallAsync("pauseFileDownload", new { author, file }); await RefreshAsync(); });

        async Task Update()
        {
            JsonElement transfer = PostTransfer(author, fileId);
            // A post with no transfer record is treated as "available": the Download button shows,
            // and the status tells the user the author must be online.
            string transferState = transfer.ValueKind == JsonValueKind.Object ? S(transfer, "state") : "available";
            bool own = author == OwnId;
            // The author's own videos count as complete without any transfer, so Play shows and
            // Download stays hidden.
            bool complete = own || transferState == "complete";
            bool downloading = transferState == "downloading" || transferState == "verifying";
            play.Visibility = complete ? Visibility.Visible : Visibility.Collapsed;
            pausePlay.Visibility = stop.Visibility = player.Source == null ? Visibility.Collapsed : Visibility.Visible;
            download.Visibility = !complete && !downloading ? Visibility.Visible : Visibility.Collapsed;
            // Paused and failed transfers reuse the Download button with a resume label instead of
            // adding a separate button.
            download.Content = transferState == "paused" || transferState == "failed" ? "Resume download" : "Download";
            pauseDownload.Visibility = downloading ? Visibility.Visible : Visibility.Collapsed;
            // A playback error takes precedence over every transfer message until EnsureSource
            // clears it.
            status.Text = playbackError ?? (own ? "Your video is ready to play."
                : transferState == "complete" ? "Downloaded · available offline"
                : transferState == "downloading" ? $"Downloading {FileSize(L(transfer, "transferred"))} of {FileSize(L(file, "bytes"))}"
                : transferState == "verifying" ? "Checking download…"
                : transferState == "failed" ? S(transfer, "error")
                : transferState == "paused" ? "Download paused. Resume to continue."
                : "Download this video to play it. The author must be online.");
            if (player.NaturalDuration.HasTimeSpan && !seeking)
            {
                settingSlider = true;
                seek.Value = player.Position.TotalSeconds;
                settingSlider = false;
            }
        }
        WrapPanel controls = new();
        // PageButton apparently places new buttons in ProfilePageContent, and a WPF element can
        // have only one parent, so each button is detached before it is added to this player's own
        // controls row.
        foreach (Button button in new[] { play, pausePlay, stop, download, pauseDownload }) ProfilePageContent.Children.Remove(button);
        controls.Children.Add(play); controls.Children.Add(pausePlay); controls.Children.Add(stop); controls.Children.Add(download); controls.Children.Add(pauseDownload);
        stack.Children.Add(player);
        stack.Children.Add(seek);
        stack.Children.Add(controls);
        stack.Children.Add(status);
        // The callback discards Update's task; Update contains no await, so it runs to completion
        // synchronously each time it is invoked.
        Action update = () => _ = Update();
        postVideoUpdates.Add(update);
        // Unregistering on Unloaded stops later refreshes from updating a player that is no longer
        // in the visual tree.
        player.Unloaded += (_, _) => postVideoUpdates.Remove(update);
        // The first Update runs before the stack is returned, so the buttons and status are
        // already correct when the post first appears.
        Update();
        return stack;
    }

}
