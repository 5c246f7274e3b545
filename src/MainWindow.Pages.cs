/*
 * Builds the window's main-page screens: the post composer, the profile editor, the album
 * composer, and the video card used for feed posts. Each screen begins with OpenMainPage, which
 * stops feed videos, clears ProfilePageContent and resets the forum and update views. PageField
 * and PageButton then append captioned text boxes and buttons to that panel. Post and profile
 * drafts live in fields, so a screen can be rebuilt without losing typed text, for example after
 * photos are picked. Video cards register update closures that RefreshPostVideoStates reruns
 * whenever playback changes, and server work goes through named bridge calls.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WPFPoint = System.Windows.Point;
using WPFButton = System.Windows.Controls.Button;
using WPFControls = System.Windows.Controls;

namespace PeerChat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the composer only when the window is ready and the profile has been saved at least
    /// once. A revision below 1 sends the user to the profile editor first. It also refuses to open
    /// while an earlier post is still publishing.
    /// </summary>
    private void ShowPostComposer(string? albumId = null, string? albumTitle = null)
    {
        if (!RequireReady()) return;
        if (ownProfile.Revision < 1) { ShowProfileEditor(); return; }
        if (publishingPost) { Notify("Your post is still being published.", false); return; }
        // The ??= reuses an existing draft across rebuilds, so albumId and albumTitle only take
        // effect when no draft exists yet. Later calls carry the draft's own album forward.
        postDraft ??= new PostDraft { AlbumId = albumId, AlbumTitle = albumTitle };
        var draft = postDraft;
        OpenMainPage(draft.AlbumId is null ? "New post" : "Add photos to " + draft.AlbumTitle, draft.AlbumId is null ? "Share an update, photos, or a video. New posts are friends-only unless you choose Public." : "Photos use this album’s audience. Each photo appears in the album and the news feed.");
        var text = PageField("Your post", draft.Text, 16000, true);
        // The text is written straight into the captured draft, so it survives the rebuild that
        // follows picking photos.
        text.TextChanged += (_, _) => draft.Text = text.Text;

        // Album photos inherit the album's audience, so the public checkbox appears only for
        // standalone posts.
        if (draft.AlbumId is null)
        {
            var audience = new System.Windows.Controls.CheckBox
            {
                Content = "Make this post public",
                IsChecked = draft.Public,
                Foreground = Ink,
                Margin = new Thickness(0,0,0,14)
            };
            audience.Checked += (_, _) => { draft.Public = true; SetPageInfo("This post will be visible to everyone located in a community. Friends receive it as soon as you publish it."); };
            audience.Unchecked += (_, _) => { draft.Public = false; SetPageInfo("This post will be visible to your confirmed friends."); };
            ProfilePageContent.Children.Add(audience);
        }

        // Files and Progress are recreated on every rebuild and stored on the draft, so
        // RenderDraftFiles and publishing write into the controls of the current page.
        draft.Files = new StackPanel();
        ProfilePageContent.Children.Add(draft.Files);
        var picturesRow = new System.Windows.Controls.WrapPanel();
        ProfilePageContent.Children.Add(picturesRow);
        PageButton("Choose photos", async () =>
        {
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose photos",
                Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
                Multiselect = true,
                CheckFileExists = true
            };
            if (picker.ShowDialog(this) != true) return;
            // Caps the draft at 10 pictures. With 7 already attached and 5 files chosen, chosen is
            // 3 and the last 2 files are dropped. At 10 or more, chosen is zero or negative and
            // nothing is added.
            var chosen = Math.Min(10 - draft.Pictures.Count, picker.FileNames.Length);
            for (var index = 0; index < chosen; index++)
            {
                var path = picker.FileNames[index];
                // Each resize runs off the UI thread but is awaited in turn, so the pictures keep
                // the order in which they were picked.
                draft.Pictures.Add(await Task.Run(() => PreparePostPicture(path)));
            }
            // Rebuilds the whole composer so the new pictures show. The same draft object is
            // picked up again through postDraft.
            ShowPostComposer(draft.AlbumId, draft.AlbumTitle);
        }, false, picturesRow);
        if (draft.AlbumId is null) PageButton("Choose video", () =>
        {
            var picker = new Microsoft.Win32.OpenFileDialog {
                Title = "Choose a video",
                Filter = "Videos|*.mp4;*.m4v;*.mov;*.avi",
                CheckFileExists = true
            };
            if (picker.ShowDialog(this) != true) return Task.CompletedTask;
            // Clearing Video first means a newly chosen video replaces the previous one instead of
            // adding a second.
            draft.Video = null;
            AddDraftFile(draft, picker.FileName, isVideo: true);
            return Task.CompletedTask;
        }, false, picturesRow);

        var help = Text("Photos are resized for posts. Videos stay at their original location; keep the file there and Peer Chat open so others can download it. Downloads resume after interruptions. Playback depends on the codecs installed in Windows.", 12, Muted);
        help.Margin = new Thickness(0,14,0,18);
        ProfilePageContent.Children.Add(help);
        draft.Progress = Text("", 12, Accent);
        ProfilePageContent.Children.Add(draft.Progress);

        var actions = new System.Windows.Controls.WrapPanel();
        ProfilePageContent.Children.Add(actions);
        PageButton(draft.AlbumId is null ? "Publish post" : "Post photos", async () =>
        {
            await PublishPostAsync();
        }, true, actions);
        PageButton("Cancel post", async () =>
        {
            // Dropping the draft makes the next composer start empty.
            postDraft = null;
            await ShowFeedAsync(OwnId, "posts");
        }, false, actions);
        // Runs after draft.Files has been added to the page, so the rendered file list lands in
        // the new panel.
        RenderDraftFiles();
        text.Focus();
    }

    /// <summary>
    /// Returns a base64 JPEG at quality 78. It tries a longest side of 1200, 900, 640 and then 400
    /// pixels, and keeps the first result of at most 196608 bytes (192 KiB). A 3000×2000 photo
    /// first scales by 0.4 to 1200×800. If that encodes to 250 KB, it retries at 0.3, which gives
    /// 900×600.
    /// </summary>
    private static string PreparePostPicture(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad decodes the whole image during Create, so the pixels stay usable independently of
        // the stream.
        var source = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        CheckSourceDimensions(source);
        foreach (var maximum in new[] { 1200, 900, 640, 400 })
        {
            // Math.Min(1, …) never enlarges an image. An 800-pixel photo stays at scale 1 for the
            // 1200 and 900 passes.
            var scale = Math.Min(1, maximum / (double)Math.Max(source.PixelWidth, source.PixelHeight));
            var scaled = new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.ScaleTransform(scale, scale));
            var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 78 };
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
            using var output = new MemoryStream();
            encoder.Save(output);
            if (output.Length <= 196608) return Convert.ToBase64String(output.ToArray());
        }
        // Reached when even the 400-pixel version exceeds the limit. PageButton's handler catches
        // this and shows the message.
        throw new IOException("Unable to resize this photo for a post.");
    }

    /// <summary>
    /// Stops and closes every tracked player, then empties all three collections. This keeps update
    /// closures for discarded cards from running later.
    /// </summary>
    private void StopFeedVideos()
    {
        foreach (var player in postVideoPlayers)
        {
            player.Stop();
            player.Close();
        }
        postVideoPlayers.Clear();
        playingPostVideos.Clear();
        postVideoUpdates.Clear();
    }

    private void RefreshPostVideoStates()
    {
        // Iterates a copy, so closures that add to or remove from postVideoUpdates during the pass
        // do not break the enumeration.
        foreach (var update in postVideoUpdates.ToArray()) update();
    }

    /// <summary>
    /// Returns a default JsonElement, whose ValueKind is Undefined, when state has no postTransfers
    /// or no entry matches. Callers test for ValueKind Object to detect an active transfer.
    /// </summary>
    private JsonElement PostTransfer(string author, string id)
    {
        if (!state.TryGetProperty("postTransfers", out var transfers)) return default;
        return transfers.EnumerateArray().FirstOrDefault(entry => S(entry, "from") == author && S(entry, "id") == id);
    }

    /// <summary>
    /// All per-card state, such as the error, the seeking flags and the controls, lives in locals
    /// captured by the closures below. Each card is therefore independent of the others.
    /// </summary>
    private System.Windows.UIElement PostVideoCard(JsonElement post)
    {
        var postId = S(post, "id");
        var author = S(post, "author");
        var file = post.GetProperty("media").GetProperty("file");
        var fileId = S(file, "id");
        var stack = new StackPanel { Margin = new Thickness(0,12,0,4) };
        stack.Children.Add(Text("▶  " + S(file,"name"),14,Accent));
        stack.Children.Add(Text(FileSize(L(file,"bytes")),12,Muted));
        var status = Text("",12,Muted);
        status.Margin = new Thickness(0,8,0,8);
        stack.Children.Add(status);
        // Manual behavior means the video plays only on explicit calls. Close on unload releases
        // the media when the card leaves the tree.
        var player = new System.Windows.Controls.MediaElement
        {
            LoadedBehavior = System.Windows.Controls.MediaState.Manual,
            UnloadedBehavior = System.Windows.Controls.MediaState.Close,
            Stretch = System.Windows.Media.Stretch.Uniform,
            MaxHeight = 390,
            Visibility = Visibility.Collapsed
        };
        stack.Children.Add(player);
        postVideoPlayers.Add(player);
        Exception? playbackError = null;
        // seeking is true while the mouse holds the slider. settingSlider is true while update
        // writes the slider, so that write does not trigger a seek through ValueChanged.
        var seeking = false;
        var settingSlider = false;
        var seek = new System.Windows.Controls.Slider { Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0,10,0,5) };
        seek.PreviewMouseLeftButtonDown += (_, _) => seeking = true;
        seek.PreviewMouseLeftButtonUp += (_, _) =>
        {
            seeking = false;
            // A final seek on release covers a click that did not change Value while seeking was
            // set.
            if (player.NaturalDuration.HasTimeSpan) player.Position = TimeSpan.FromSeconds(seek.Value);
        };
        seek.ValueChanged += (_, _) =>
        {
            if (seeking && !settingSlider && player.NaturalDuration.HasTimeSpan)
                player.Position = TimeSpan.FromSeconds(seek.Value);
        };
        stack.Children.Add(seek);
        player.MediaOpened += (_, _) => RefreshPostVideoStates();
        player.MediaFailed += (_, args) =>
        {
            // playbackError is never reset, so once playback fails, Play stays disabled for the
            // rest of this card's life.
            playbackError = args.ErrorException ?? new IOException("This video format cannot be played in its aspect ratio or codec.");
            playingPostVideos.Remove(player);
            RefreshPostVideoStates();
        };
        player.MediaEnded += (_, _) =>
        {
            // Rewinds on completion so the next Play starts from the beginning.
            player.Position = TimeSpan.Zero;
            playingPostVideos.Remove(player);
            RefreshPostVideoStates();
        };
        var buttons = new System.Windows.Controls.WrapPanel();
        stack.Children.Add(buttons);
        var play = PageButton("Play video", () => PlayPostVideoAsync(post, fileId, player),false,buttons);
        var pausePlay = PageButton("Pause", () =>
        {
            if (player.NaturalDuration.HasTimeSpan) player.Position = player.Position;
            player.Pause();
            playingPostVideos.Remove(player);
            RefreshPostVideoStates();
            return Task.CompletedTask;
        },false,buttons);
        var stop = PageButton("Stop", () =>
        {
            // Close releases the media, and hiding the player and slider returns the card to its
            // not-yet-played look.
            player.Stop();
            player.Close();
            player.Visibility = Visibility.Collapsed;
            seek.Visibility = Visibility.Collapsed;
            playingPostVideos.Remove(player);
            RefreshPostVideoStates();
            return Task.CompletedTask;
        },false,buttons);
        // Download and pause only ask the bridge. Their enabled state and labels follow from the
        // transfer entry that update reads.
        var download = PageButton("Download video", async () => await bridge.CallAsync("downloadPostFile", new { author, postId, fileId }),false,buttons);
        var pauseDownload = PageButton("Pause download", async () => await bridge.CallAsync("pausePostFile", new { author, postId, fileId }),false,buttons);

        void update()
        {
            var downloadState = PostTransfer(author, fileId);
            var pausedState = YesNo(downloadState, "paused", false);
            // An existing transfer entry that is not paused counts as downloading. No entry means
            // idle.
            var downloading = !pausedState && downloadState.ValueKind == JsonValueKind.Object;
            // Integer percent done in long arithmetic. For example, 3 MB complete of 12 MB total
            // gives 25. A missing entry or a total of 0 gives 0.
            var progress = downloadState.ValueKind == JsonValueKind.Object && L(downloadState,"total") > 0
                ? 100L * L(downloadState,"complete") / L(downloadState,"total")
                : 0;
            // Play is allowed only when no transfer is active (none, or paused) and no playback
            // error has occurred.
            play.IsEnabled = (downloadState.ValueKind != JsonValueKind.Object || pausedState) && playbackError is null;
            // The author's own videos cannot be downloaded.
            download.IsEnabled = !downloading && author != OwnId;
            pauseDownload.IsEnabled = downloading;
            pausePlay.Visibility = playingPostVideos.Contains(player) ? Visibility.Visible : Visibility.Collapsed;
            pausePlay.IsEnabled = playingPostVideos.Contains(player);
            // Stop is enabled only after the media has opened and it has either moved from the
            // start or is currently playing.
            stop.IsEnabled = player.NaturalDuration.HasTimeSpan && (player.Position > TimeSpan.Zero || playingPostVideos.Contains(player));
            if (player.NaturalDuration.HasTimeSpan)
            {
                seek.Visibility = Visibility.Visible;
                seek.Maximum = player.NaturalDuration.TimeSpan.TotalSeconds;
                // settingSlider brackets the write so ValueChanged ignores it, and skipping the
                // write while seeking keeps the thumb under the user's drag.
                if (!seeking) { settingSlider = true; seek.Value = player.Position.TotalSeconds; settingSlider = false; }
            }
            if (pausedState)
            {
                status.Text = "Download paused - " + FileSize(L(downloadState, "complete")) + " of " + FileSize(L(downloadState, "total"));
                download.Content = "Resume download";
            }
            else if (downloading)
            {
                status.Text = "Downloading… " + progress + "% - pause anytime";
                download.Content = "Downloading video…";
            }
            else download.Content = L(file,"complete") == L(file,"total")
                ? "Download again"
                : L(file,"complete") > 0 ? "Resume download" : "Download video";
            // This assignment replaces the text set above unless the download is paused with
            // nothing else to report: no error, media not opened, and the file incomplete. The
            // priority order is error, then "m:ss / m:ss" position (75 s reads 1:15), then ready,
            // then estimated bytes or a prompt. At 25% of 12 MB the estimate shows 3 MB of 12 MB.
            if (!pausedState || playbackError is not null || player.NaturalDuration.HasTimeSpan || L(file,"complete") == L(file,"total"))
                status.Text = playbackError is not null
                    ? "This video format cannot be played in its aspect ratio or codec."
                    : player.NaturalDuration.HasTimeSpan
                        ? $"{(int)player.Position.TotalMinutes}:{player.Position.Seconds:00} / {(int)player.NaturalDuration.TimeSpan.TotalMinutes}:{player.NaturalDuration.TimeSpan.Seconds:00}" + (pausedState ? " - paused" : "")
                        : L(file,"complete") == L(file,"total")
                            ? (pausedState ? "Playback ready - Resume download also updates the copy saved here." : "Ready to play")
                            : (downloading ? FileSize(progress * L(file,"total") / 100) + " of " + FileSize(L(file,"total")) : "Download before playing");
        }
        // The closure is removed when the player unloads, so refreshes stop touching discarded
        // cards.
        postVideoUpdates.Add(update);
        player.Unloaded += (_, _) => postVideoUpdates.Remove(update);
        // Sets the initial button and status state before the card is returned for display.
        update();
        return stack;
    }

    /// <summary>
    /// Every page builder calls this first. Videos are stopped and dialogs closed before the
    /// children are cleared, and both generation counters are advanced whenever the page switches.
    /// </summary>
    private void OpenMainPage(string title, string description)
    {
        showingForums = false;
        forumReload = null;
        forumGeneration++;
        CloseDialog();
        StopFeedVideos();
        showingUpdates = false;
        feedGeneration++;
        UpdatesPanel.Visibility = Visibility.Collapsed;
        ProfilePageScroll.Visibility = Visibility.Visible;
        ProfilePageContent.Children.Clear();
        ProfilePageScroll.ScrollToTop();
        var heading = Text(title,29,null);
        heading.FontWeight = System.Windows.FontWeights.SemiBold;
        ProfilePageContent.Children.Add(heading);
        var intro = Text(description,13,Muted);
        intro.Margin = new Thickness(0,10,0,24);
        ProfilePageContent.Children.Add(intro);
    }

    /// <summary>
    /// Always appends to ProfilePageContent, caption first. Multiline fields grow from 100 to 180
    /// pixels tall and then scroll, while single-line fields stay 38 pixels tall. The label doubles
    /// as the automation name.
    /// </summary>
    private WPFControls.TextBox PageField(string label,string value="",int maximum=2000,bool multiline=false)
    {
        var caption=Text(label,12,Muted);
        caption.Margin=new Thickness(0,0,0,7);
        ProfilePageContent.Children.Add(caption);
        var field=new WPFControls.TextBox{Text=value,MaxLength=maximum,AcceptsReturn=multiline,TextWrapping=multiline?TextWrapping.Wrap:TextWrapping.NoWrap,MinHeight=multiline?100:38,MaxHeight=multiline?180:38,VerticalScrollBarVisibility=multiline?WPFControls.ScrollBarVisibility.Auto:WPFControls.ScrollBarVisibility.Disabled,Margin=new Thickness(0,0,0,18)};
        System.Windows.Automation.AutomationProperties.SetName(field,label);
        ProfilePageContent.Children.Add(field);
        return field;
    }

    /// <summary>
    /// Disables the button while its action runs, so repeated clicks do not start it twice. Any
    /// exception is shown through Notify as an error, and the button is re-enabled in finally.
    /// Primary buttons use the PrimaryButton style, and others use the default Button style.
    /// </summary>
    private WPFButton PageButton(string label,Func<Task> action,bool primary=false,WPFControls.Panel? container=null)
    {
        var destination=container??ProfilePageContent;
        var button=new WPFButton{Content=label,Style=(Style)FindResource(primary?"PrimaryButton":typeof(WPFButton)),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,6,10,6)};
        System.Windows.Automation.AutomationProperties.SetName(button,label);
        button.Click+=async(_,_)=>
        {
            button.IsEnabled=false;
            try{await action();}
            catch(Exception error){Notify(error.Message,true);}
            finally{button.IsEnabled=true;}
        };
        destination.Children.Add(button);
        return button;
    }

    private void ShowProfileEditor()
    {
        if (!RequireReady())return;
        // The draft is seeded from ownProfile only when none exists. Before the first save the
        // username starts blank instead of using the stored value.
        profileDraft??=new ProfileDraft{Username=ownProfile.Revision>0?ownProfile.Username:"",Avatar=ownProfile.Avatar,Bio=ownProfile.Bio,Location=ownProfile.Location,Website=ownProfile.Website,Interests=ownProfile.Interests};
        var draft=profileDraft;
        OpenMainPage(ownProfile.Revision>0?"Edit profile":"Set up your profile","Tell your contacts a little about yourself. Only your name is required. These details are shared with contacts and joined group members; public posts include only your name and picture.");
        var layout=new System.Windows.Controls.WrapPanel{Margin=new Thickness(0,0,0,18)};
        var preview=new System.Windows.Controls.Border{Width=100,Height=100,CornerRadius=new CornerRadius(28),Background=PictureBrush(draft.Avatar),Margin=new Thickness(0,0,18,0)};
        // The initial letter shows only when there is no picture, and it tracks the name as it is
        // typed.
        var initial=Text(Initial(draft.Username),32,Accent);initial.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;initial.VerticalAlignment=System.Windows.VerticalAlignment.Center;initial.Visibility=draft.Avatar==null?Visibility.Visible:Visibility.Collapsed;preview.Child=initial;
        layout.Children.Add(preview);
        var controlsPanel=new StackPanel{VerticalAlignment=System.Windows.VerticalAlignment.Center};layout.Children.Add(controlsPanel);ProfilePageContent.Children.Add(layout);
        PageButton("Choose profile picture",()=>
        {
            var picker=new Microsoft.Win32.OpenFileDialog{Title="Choose a profile picture",Filter="Pictures|*.png;*.jpg;*.jpeg",CheckFileExists=true};
            if(picker.ShowDialog(this)==true){draft.Avatar=PrepareAvatar(picker.FileName);preview.Background=PictureBrush(draft.Avatar);initial.Visibility=Visibility.Collapsed;}
            return Task.CompletedTask;
        },false,controlsPanel);
        PageButton("Remove profile picture",()=>{draft.Avatar=null;preview.Background=PictureBrush(null);initial.Visibility=Visibility.Visible;return Task.CompletedTask;},false,controlsPanel);
        var name=PageField("Name",draft.Username,48);name.TextChanged+=(_,_)=>{draft.Username=name.Text;initial.Text=Initial(name.Text);};
        var bio=PageField("About me",draft.Bio,multiline:true);bio.TextChanged+=(_,_)=>draft.Bio=bio.Text;
        var location=PageField("Location (optional)",draft.Location,120);location.TextChanged+=(_,_)=>draft.Location=location.Text;
        var website=PageField("Website (https://…)",draft.Website,300);website.TextChanged+=(_,_)=>draft.Website=website.Text;
        var interests=PageField("Interests and hobbies",draft.Interests,500,true);interests.TextChanged+=(_,_)=>draft.Interests=interests.Text;
        var actions=new System.Windows.Controls.WrapPanel();ProfilePageContent.Children.Add(actions);
        PageButton("Save profile",async()=>
        {
            // Only the username is trimmed. The other details are sent exactly as typed.
            await bridge.CallAsync("updateProfile",new{username=draft.Username.Trim(),avatar=draft.Avatar,details=new{bio=draft.Bio,location=draft.Location,website=draft.Website,interests=draft.Interests}});
            // Cleared only after updateProfile succeeds. If it throws, PageButton reports the
            // error and the draft keeps the user's edits.
            profileDraft=null;
            // Profile data is refreshed before the user's own posts are reopened.
            await RefreshAsync();
            await ShowFeedAsync(OwnId,"posts");
            Notify("Profile saved.",false);
        },true,actions);
        PageButton("Cancel changes",async()=>{profileDraft=null;await ShowFeedAsync(OwnId,"posts");},false,actions);
        name.Focus();
    }

    /// <summary>
    /// Keeps no draft, so the typed title and description are lost if the user navigates away. The
    /// same saved-profile check as the post composer applies.
    /// </summary>
    private void ShowAlbumComposer()
    {
        if(!RequireReady())return;if(ownProfile.Revision<1){ShowProfileEditor();return;}
        OpenMainPage("Create photo album","Give your photos a home. An album and the photos you add to it use the same audience.");
        var title=PageField("Album title",maximum:100);
        var description=PageField("Album description",maximum:1000,multiline:true);
        var audience=new System.Windows.Controls.CheckBox{Content="Make this album public",Foreground=Ink,Margin=new Thickness(0,0,0,18)};ProfilePageContent.Children.Add(audience);
        PageButton("Create album",async()=>
        {
            // An unset checkbox (null) is sent as "friends", just like an unchecked one.
            await bridge.CallAsync("createAlbum",new{title=title.Text,description=description.Text,visibility=audience.IsChecked==true?"public":"friends"});
            await ShowFeedAsync(OwnId,"albums");Notify("Album created. Open it to add photos.",false);
        },true);
        PageButton("Cancel",()=>ShowFeedAsync(OwnId,"albums"));
        title.Focus();
    }
}
