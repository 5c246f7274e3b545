/*
 * Holds the main window's shared state and helpers for many pages: shutdown, the status line, JSON
 * readers, picture handling, settings, chat attachment drafts, group details, contact requests and
 * calls. Attachments for direct chats are collected per conversation from the file picker, the
 * clipboard or drag and drop, while group chats take pictures instead. RefreshFileState rebuilds
 * the local transfer cache from the engine state only when the engine's fileVersion changes. At
 * most one call window is tracked at a time, and CallChanged sends engine call updates to it or
 * opens a new window for an incoming call.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PeerChat;

public partial class MainWindow
{
    private readonly BridgeClient bridge;
    private readonly DispatcherTimer poll;
    private readonly string root;
    private readonly string[] arguments;
    /// <summary>
    /// Unsent attachments, keyed by conversation id.
    /// </summary>
    private readonly Dictionary<string, List<FileDraft>> fileDrafts;
    /// <summary>
    /// Transfer records from the engine state, keyed "from/id" and rebuilt by RefreshFileState.
    /// </summary>
    private readonly Dictionary<string, JsonElement> fileTransfers;
    /// <summary>
    /// Pictures waiting for a group message, keyed by group id; UploadGroupPictures consumes them.
    /// </summary>
    private readonly Dictionary<string, List<PictureDraft>> groupPictures;
    private readonly Dictionary<string, BitmapSource> pictureCache;
    private readonly SemaphoreSlim pictureLoads;
    private readonly Dictionary<string, string> forumDrafts;
    private readonly Dictionary<string, string> drafts;
    private readonly Dictionary<string, UserProfile> contactProfiles;
    private readonly List<Action> postVideoUpdates;
    private readonly HashSet<MediaElement> playingPostVideos;
    private readonly List<MediaElement> postVideoPlayers;
    private List<Conversation> conversations;
    private List<ChatMessage> messages;
    private UserProfile ownProfile;
    private JsonElement state;
    private string? activeId, feedAuthor, feedAlbum, feedTitle;
    private string conversationSignature, historySignature, feedAudience, feedSection;
    /// <summary>
    /// fileVersion mirrors the engine's counter; forumGeneration and feedGeneration tell stale
    /// loads apart from the latest one.
    /// </summary>
    private int fileVersion, forumVersion, profileVersion, feedVersion, pictureRenderVersion, forumGeneration, feedGeneration, queuedMediaBytes;
    private bool ready, closing, refreshing, historyDirty, suppressSelection, sending, showingForums, showingUpdates, publishingPost;
    private IInputElement? dialogReturnFocus;
    private Func<Task>? forumReload;
    private PostDraft? postDraft;
    private ProfileDraft? profileDraft;
    private CallWindow? callWindow;

    /// <summary>
    /// Example: with "--name alice" the folder is root\alice; with no name it is root\me.
    /// </summary>
    private string ProfileFolder => Path.Combine(root, App.Argument(arguments, "--name") ?? "me");

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // closing is set first so RequireReady reports that the app is closing; the engine process
        // is stopped last.
        closing = true;
        poll.Stop();
        StopFeedVideos();
        callWindow?.Close();
        bridge.Dispose();
    }

    private void Notify(string message, bool error = false)
    {
        StatusLine.Text = message;
        // Errors are shown in an amber colour, and normal messages in the accent colour.
        StatusLine.Foreground = error ? Brush("#F6D49C") : Accent;
    }

    private bool RequireReady()
    {
        if (ready) return true;
        // The message depends on whether the window is closing or the engine is still starting.
        Notify(closing ? "Peer Chat is closing." : "Your peer is not running yet. Try again in a moment.", true);
        return false;
    }

    /// <summary>
    /// Returns 0 for a missing key, a non-number or a non-integer; for example 3.5 gives 0.
    /// </summary>
    private static long L(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : 0;

    /// <summary>
    /// Only JSON true or false counts; anything else, including "true" as a string, gives the
    /// fallback.
    /// </summary>
    private static bool YesNo(JsonElement json, string key, bool fallback) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : fallback;

    /// <summary>
    /// Examples: 1023 gives "1023 B", 1536 gives "1.5 KB" and 1073741824 gives "1 GB".
    /// </summary>
    private static string FileSize(long bytes) =>
        bytes < 1024 ? bytes + " B" : bytes < 1048576 ? $"{bytes / 1024.0:0.#} KB" : bytes < 1073741824 ? $"{bytes / 1048576.0:0.#} MB" : $"{bytes / 1073741824.0:0.##} GB";

    /// <summary>
    /// The first text element is taken, so a letter with combining marks stays whole; a blank name
    /// shows "?".
    /// </summary>
    private static string Initial(string name) =>
        name.Trim().Length == 0 ? "?" : StringInfo.GetNextTextElement(name.Trim()).ToUpperInvariant();

    /// <summary>
    /// The avatar is base64 image data decoded at 256 pixels wide; empty or undecodable data falls
    /// back to the plain colour.
    /// </summary>
    private static Brush PictureBrush(string? avatar)
    {
        if (string.IsNullOrEmpty(avatar)) return Brush("#263E3B");
        try
        {
            var image = new BitmapImage();
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 256;
            // Freezing the image and the brush makes them read-only, so they can be shared between
            // elements.
            image.StreamSource = new MemoryStream(Convert.FromBase64String(avatar)); image.EndInit(); image.Freeze();
            var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            brush.Freeze();
            return brush;
        }
        catch (Exception) { return Brush("#263E3B"); }
    }

    private static string PrepareAvatar(string path)
    {
        using var stream = File.OpenRead(path);
        var source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        CheckSourceDimensions(source);
        // The scale never exceeds 1: 1024×768 becomes 256×192, and smaller pictures keep their
        // size.
        var scale = Math.Min(1, 256.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        // The result is re-encoded as JPEG at quality 85 and returned as base64.
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(source, new ScaleTransform(scale, scale))));
        using var output = new MemoryStream();
        encoder.Save(output);
        return Convert.ToBase64String(output.ToArray());
    }

    private TextBlock Text(string text, double size, FontWeight weight)
    {
        var block = Text(text, size);
        block.FontWeight = weight;
        return block;
    }

    private void SetPageInfo(string text)
    {
        // Assumes the page's second child is its info text; otherwise nothing changes.
        if (ProfilePageContent.Children.Count > 1 && ProfilePageContent.Children[1] is TextBlock info) info.Text = text;
    }

    private object HostModal(UIElement panel)
    {
        OpenMainPage("", "");
        // The modal panel replaces everything on the main page.
        ProfilePageContent.Children.Clear();
        ProfilePageContent.Children.Add(panel);
        return Content;
    }

    private void Profile_Click(object sender, RoutedEventArgs e) => ShowProfileEditor();

    private async void Feed_Click(object sender, RoutedEventArgs e) => await ShowFeedAsync();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireReady()) return;
        OpenDialog("Settings", "Where attachments are saved, and whether your friends may browse your contacts.");
        // The dialog holds two sections: the attachment folder and contact sharing.
        FileFolderSettings();
        ContactSharingSettings();
        DialogButton("Close", () => { CloseDialog(); return Task.CompletedTask; }, false);
    }

    private void UpdateFileDrafts()
    {
        AttachmentDraftList.Children.Clear();
        // Only drafts of the conversation on screen are listed.
        if (activeId is not null && fileDrafts.TryGetValue(activeId, out var attachments))
            foreach (var attachment in attachments)
            {
                var row = new DockPanel();
                var remove = new Button { Content = "×", ToolTip = "Remove attachment" };
                // Each remove button captures its own draft entry and redraws the list.
                remove.Click += (_, _) => { attachments.Remove(attachment); UpdateFileDrafts(); };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                if (attachment.Thumbnail is not null) row.Children.Add(new Image { Source = attachment.Thumbnail.Preview, Width = 56, Height = 42, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0) });
                row.Children.Add(Text(attachment.Name + " · " + FileSize(attachment.Bytes), 11, Muted));
                AttachmentDraftList.Children.Add(new Border { Child = row, Background = Brush("#202C3D"), Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 5), CornerRadius = new CornerRadius(7) });
            }
        // Group pictures, preparation state and the composer are refreshed after the list, even
        // when the list is empty.
        RenderGroupDrafts();
        UpdatePreparations();
        // Called with null arguments just to refresh the composer.
        Composer_Changed(this, null!);
    }

    private bool HasFileDrafts(string? id) => id is not null && fileDrafts.TryGetValue(id, out var attachments) && attachments.Count > 0;

    private Button FileAction(string label, Func<Task> action)
    {
        var button = new Button { Content = label, FontSize = 11, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 4, 6, 0) };
        AutomationProperties.SetName(button, label);
        // The button stays disabled while its action runs; a successful action is followed by a
        // refresh, and errors go to the status line.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); await RefreshAsync(); }
            catch (Exception error) { Notify(error.Message, true); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Uses the same "from/id" key as RefreshFileState; an unknown transfer gives an empty state.
    /// </summary>
    private string TransferState(string from, string id) => fileTransfers.TryGetValue(from + "/" + id, out var transfer) ? S(transfer, "state") : "";

    /// <summary>
    /// A missing transfer gives a default JsonElement, whose ValueKind is Undefined.
    /// </summary>
    private JsonElement Transfer(string from, string id) => fileTransfers.GetValueOrDefault(from + "/" + id);

    private void RefreshFileState()
    {
        // The cache is rebuilt only when the engine's fileVersion changed.
        if (fileVersion == N(state, "fileVersion")) return;
        fileVersion = N(state, "fileVersion");
        fileTransfers.Clear();
        foreach (var transfer in state.GetProperty("files").EnumerateArray()) fileTransfers[S(transfer, "from") + "/" + S(transfer, "id")] = transfer;
        // Marks the message history for redrawing so attachment rows show the new states.
        historyDirty = true;
        UpdatePreparations();
    }

    private async Task<bool> EnsureFileFolder(bool choose = false)
    {
        // With choose set, the picker opens even when a folder is already set.
        if (!choose && S(state, "fileDirectory").Length > 0) return true;
        var picker = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a folder for downloads and pasted pictures" };
        // Cancelling the picker returns false and changes nothing.
        if (picker.ShowDialog(this) != true) return false;
        await bridge.CallAsync("setFileDirectory", new { path = picker.FolderName });
        // The state is reloaded so the new folder is visible at once.
        state = await bridge.CallAsync("state");
        return true;
    }

    private async Task AddAttachments(string[] paths)
    {
        if (activeId is not { } id) return;
        // Group chats take pictures through a separate path.
        if (ActiveGroup) { await AddGroupPictures(paths); return; }
        // The conversation's draft list is created on first use.
        var attachments = fileDrafts.TryGetValue(id, out var existing) ? existing : fileDrafts[id] = [];
        // Paths that no longer exist are skipped silently.
        foreach (var path in paths.Where(File.Exists))
        {
            PictureDraft? thumbnail = null;
            // Thumbnails are made only for these extensions; a picture that fails to load is
            // attached without one.
            if (((string[])[".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp"]).Contains(Path.GetExtension(path).ToLowerInvariant()))
                try { thumbnail = await Task.Run(() => ReadGroupPicture(path)); } catch (Exception) { }
            attachments.Add(new FileDraft(path, Path.GetFileName(path), new FileInfo(path).Length, thumbnail));
        }
        UpdateFileDrafts();
    }

    private async void PasteAttachments()
    {
        try
        {
            if (Active?.CanMessage != true) return;
            // A list of copied files is preferred over a copied image.
            if (Clipboard.ContainsFileDropList()) { await AddAttachments(Clipboard.GetFileDropList().Cast<string>().ToArray()); return; }
            var image = Clipboard.GetImage();
            if (image is null || !await EnsureFileFolder()) return;
            // The pasted image is saved as a PNG in the attachment folder, named after the local
            // date and time with '.' between the time parts.
            var path = Path.Combine(S(state, "fileDirectory"), $"Pasted picture {DateTime.Now:yyyy-MM-dd HH.mm.ss}.png");
            using (var file = File.Create(path))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                encoder.Save(file);
            }
            await AddAttachments([path]);
        }
        catch (Exception error) { Notify(error.Message, true); }
    }

    private async void Attach_Click(object sender, RoutedEventArgs e)
    {
        if (Active?.CanMessage != true) return;
        // Group chats accept pictures only; direct chats accept any file.
        var picker = new Microsoft.Win32.OpenFileDialog { Title = ActiveGroup ? "Choose pictures" : "Choose files", Filter = ActiveGroup ? "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.heic" : "All files|*.*", Multiselect = true, CheckFileExists = true };
        if (picker.ShowDialog(this) != true) return;
        try { await AddAttachments(picker.FileNames); } catch (Exception error) { Notify(error.Message, true); }
    }

    private void Chat_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are handled; other drag data is left alone.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        var allowed = Active?.CanMessage == true;
        e.Effects = allowed ? DragDropEffects.Copy : DragDropEffects.None;
        // The drop hint is shown only when files can be sent in the active conversation.
        FileDropHint.Visibility = allowed ? Visibility.Visible : Visibility.Collapsed;
        e.Handled = true;
    }

    private void Chat_DragLeave(object sender, DragEventArgs e) => FileDropHint.Visibility = Visibility.Collapsed;

    private async void Chat_Drop(object sender, DragEventArgs e)
    {
        FileDropHint.Visibility = Visibility.Collapsed;
        if (!e.Data.GetDataPresent(DataFormats.FileDrop) || Active?.CanMessage != true) return;
        e.Handled = true;
        try { await AddAttachments((string[])e.Data.GetData(DataFormats.FileDrop)); } catch (Exception error) { Notify(error.Message, true); }
    }

    private async Task ShowGroupDetails(string id)
    {
        var details = await bridge.CallAsync("groupDetails", new { groupId = id });
        var groupState = conversations.Find(item => item.Id == id)?.GroupState ?? "";
        // The text depends on the group state: pending invitation, joined, or anything else, which
        // is shown by name.
        OpenDialog(S(details, "name"), groupState == "pending" ? "You are invited to this group chat. Join to read and send its messages; members see your profile and connection addresses." : groupState == "joined" ? "Members of this group chat. Click someone to see their profile or add them." : "You are not a member of this group chat (" + groupState + ").");
        DialogContent.Children.Add(Text("Members", 12, Accent));
        foreach (var member in details.GetProperty("members").EnumerateArray())
        {
            var person = S(member, "id");
            // Members are labelled as you or as a contact; other people have no suffix.
            var button = new Button { Content = PersonName(person, S(member, "name")) + (person == OwnId ? " · you" : B(member, "contact") ? " · contact" : ""), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 5, 0, 0) };
            AutomationProperties.SetName(button, "Open " + PersonName(person, S(member, "name")));
            button.Click += async (_, _) => { try { await ShowPersonAsync(person, id); } catch (Exception error) { Notify(error.Message, true); } };
            DialogContent.Children.Add(button);
        }
        // A pending invitation offers Join, and joined members get Edit and Leave.
        if (groupState == "pending") DialogButton("Join group", () => JoinGroupAsync(id), true);
        if (groupState == "joined")
        {
            DialogButton("Edit group", () => { EditGroupDialog(id); return Task.CompletedTask; }, false);
            DialogButton("Leave group", () => LeaveAsync(id), false);
        }
        DialogButton("Close", () => { CloseDialog(); return Task.CompletedTask; }, false);
    }

    private async Task<bool> ShowOutsidePersonAsync(string friendId, string personId)
    {
        try
        {
            var shared = await bridge.CallAsync("contactsShared", new { contact = friendId });
            // A person who is missing or shared without addresses leads to the error message.
            var person = shared.GetProperty("people").EnumerateArray().FirstOrDefault(item => S(item, "id") == personId);
            if (person.ValueKind != JsonValueKind.Object || !person.TryGetProperty("addresses", out var addresses)) throw new IOException("This person is no longer shared by your friend.");
            // The contact request uses the addresses the friend shared for that person.
            await bridge.CallAsync("requestContact", new { addresses = addresses.EnumerateArray().Select(item => item.GetString()).ToArray() });
            await RefreshAsync();
            return true;
        }
        catch (Exception error) { Notify(error.Message, true); return false; }
    }

    private object UploadGroupPictures(string id, object payload)
    {
        if (!HasGroupPictures(id)) return payload;
        // The payload is turned into a JSON object so that a "pictures" array can be added.
        var upload = JsonSerializer.SerializeToNode(payload)!.AsObject();
        // Each picture goes out as JPEG data with its name.
        upload["pictures"] = new JsonArray(groupPictures[id].Select(picture => (JsonNode)new JsonObject { ["name"] = picture.Name, ["mimeType"] = "image/jpeg", ["data"] = picture.Data }).ToArray());
        // The group's pictures are removed here, so they are included only once.
        groupPictures.Remove(id);
        return upload;
    }

    private async Task ActOnForumMember(string id, string target, string action)
    {
        await bridge.CallAsync("forumAct", new { id, action, peer = target });
        // The administration view is reloaded after each action.
        await ShowForumAdministration(id);
    }

    private void CallChanged(JsonElement call)
    {
        // An update goes to the open window when the call id matches, or to an outgoing window
        // without an id for the same target. Otherwise an incoming ringing call opens a new window
        // if none is open or the current one has ended; other updates are ignored.
        if (callWindow is not null && (callWindow.CallId == S(call, "id") || callWindow.CallId.Length == 0 && !callWindow.Ended && callWindow.Target == S(call, "target") && S(call, "direction") == "outgoing")) callWindow.Update(call);
        else if ((callWindow is null || callWindow.Ended) && S(call, "state") == "ringing" && S(call, "direction") == "incoming") OpenCall(S(call, "target"), S(call, "name"), S(call, "mode"), call, null);
    }

    private void OpenCall(string target, string name, string mode, JsonElement call, Func<Task<JsonElement>>? begin)
    {
        // The new window is built before the old one is closed.
        var window = new CallWindow(bridge, target, name, mode, ProfileFolder, call, begin) { Owner = this };
        callWindow?.Close();
        callWindow = window;
        window.CallStateChanged += UpdateCallControls;
        window.ChatRequested += async () =>
        {
            Activate();
            // Group call targets start with "group:"; the prefix is stripped to find the
            // conversation.
            try { await SelectConversationAsync(window.IsGroup ? target["group:".Length..] : target); } catch (Exception error) { Notify(error.Message, true); }
        };
        // Only the current window clears the field, so closing an older window does not forget a
        // newer one.
        window.Closed += (_, _) => { if (callWindow == window) callWindow = null; UpdateCallControls(); };
        window.Show();
        UpdateCallControls();
    }

    private void UpdateCallControls()
    {
        // Call buttons work only when the engine is ready, the active conversation can take
        // messages and no live call window is open.
        var enabled = ready && Active?.CanMessage == true && (callWindow is null || callWindow.Ended);
        VoiceCallButton.IsEnabled = VideoCallButton.IsEnabled = enabled;
    }

    private void Call_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireReady() || Active is not { } conversation) return;
        // Group calls use the "group:" prefix that ChatRequested strips again.
        var target = conversation.IsGroup ? "group:" + conversation.Id : conversation.Id;
        var mode = sender == VideoCallButton ? "video" : "voice";
        // An outgoing call starts with an empty call value; the begin delegate asks the engine to
        // start the call.
        OpenCall(target, conversation.Name, mode, default, () => bridge.CallAsync("startCall", new { target, mode }));
    }
}
