using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.Brush;

namespace PeerChat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Runs as async void, so every failure is caught and shown. Without a saved profile (revision
    /// below 1), the profile editor opens instead.
    /// </summary>
    private async void EditGroupDialog(string? id)
    {
        if (!RequireReady()) return;
        if (ownProfile.Revision < 1)
        {
            Profile_Click(this, new());
            return;
        }
        JsonElement details;
        List<string> people;
        try
        {
            details = id is null ? default : await bridge.CallAsync("groupDetails", new { groupId = id });
            // Your own id is excluded, so the set holds only other people.
            var selected = id is null ? [] : details.GetProperty("members").EnumerateArray().Select(item => S(item, "id")).Where(member => member != OwnId).ToHashSet();
            OpenDialog(id is null ? "New group chat" : "Edit group chat", "Up to 16 people, including you. Members see each other’s profiles and connection addresses. New members receive messages sent after they are added; earlier history stays on existing members’ devices.");
            var name = Field("Group name", id is null ? "" : S(details, "name"));
            name.MaxLength = 64;
            DialogContent.Children.Add(Text("Members", 12, Accent));
            // Current members who are not contacts are added as well, so they can still be
            // unchecked. Distinct removes the overlap.
            people = state.GetProperty("contacts").EnumerateArray().Select(item => S(item, "id")).Concat(selected).Distinct().ToList();
            foreach (var person in people)
            {
                var box = new System.Windows.Controls.CheckBox { Content = PersonName(person), IsChecked = selected.Contains(person), Foreground = Ink, Margin = new(0, 8, 0, 8) };
                AutomationProperties.SetName(box, "Include " + PersonName(person));
                box.Checked += (_, _) => selected.Add(person);
                box.Unchecked += (_, _) => selected.Remove(person);
                DialogContent.Children.Add(box);
            }
            if (people.Count == 0) DialogContent.Children.Add(Text("Add contacts before creating a group.", 12, Muted));
            DialogButton(id is null ? "Create group" : "Save group", async () =>
            {
                // 15 others plus you gives the 16-person limit.
                if (selected.Count > 15) throw new IOException("Choose up to 15 other people.");
                var result = await bridge.CallAsync(id is null ? "createGroup" : "updateGroup", new { id, name = name.Text.Trim(), people = selected.ToArray() });
                CloseDialog();
                await RefreshAsync();
                // The returned id is used to open the group that was just created or updated.
                await SelectConversationAsync(S(result, "id"));
                Notify(id is null ? "Group created. Invitations will reach your contacts when connected." : "Group updated. Membership changes synchronize when peers connect.", false);
            }, true);
            DialogButton("Cancel", () => { CloseDialog(); return Task.CompletedTask; });
            name.Focus();
        }
        catch (Exception error) { Notify(error.Message, true); }
    }

    private async void ReviewGroup_Click(object sender, RoutedEventArgs e)
    {
        if (activeId is not null) try { await ShowGroupDetails(activeId); } catch (Exception error) { Notify(error.Message, true); }
    }

    private async Task ShowPersonAsync(string person, string groupId)
    {
        var details = await bridge.CallAsync("groupDetails", new { groupId });
        // If the person is not a member, this is a default value and no add or chat buttons are
        // offered.
        var member = details.GetProperty("members").EnumerateArray().FirstOrDefault(item => S(item, "id") == person);
        OpenDialog(PersonName(person), person == OwnId ? "This is your profile." : "Add this person directly using their shared group identity. They will receive a contact request.");
        var profile = person == OwnId ? ownProfile : contactProfiles.GetValueOrDefault(person);
        if (profile is not null) DialogContent.Children.Add(new System.Windows.Controls.Border { Width = 72, Height = 72, CornerRadius = new(20), Background = profile.PictureBrush, Margin = new(0, 0, 0, 14), HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        Field("Identity", person, true, true);
        if (person != OwnId && member.ValueKind == JsonValueKind.Object)
        {
            if (B(member, "contact")) DialogButton("Open direct chat", async () => { CloseDialog(); await SelectConversationAsync(person); }, true);
            else DialogButton("Add as contact", async () =>
            {
                await bridge.CallAsync("requestContact", new { addresses = member.GetProperty("addresses").EnumerateArray().Select(item => item.GetString()).ToArray() });
                CloseDialog();
                await RefreshAsync();
                Notify("Contact request sent. You can chat directly after they accept.", false);
            }, true);
        }
        DialogButton("Back to group", () => ShowGroupDetails(groupId));
    }

    private void FindPeople_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireReady()) return;
        OpenDialog("Find people", "Browse contacts a friend has chosen to share. You can also click names inside a group to add people without an invite code.");
        var people = state.GetProperty("people");
        foreach (var request in people.GetProperty("requests").EnumerateArray())
        {
            var id = S(request, "id"); var name = S(request, "name");
            DialogContent.Children.Add(Text(name + " wants to add you", 13, Accent));
            DialogButton("Accept " + name, async () => { await bridge.CallAsync("acceptContact", new { id }); CloseDialog(); await RefreshAsync(); }, true);
            DialogButton("Decline " + name, async () => { await bridge.CallAsync("declineContact", new { id }); CloseDialog(); await RefreshAsync(); });
        }
        var friends = conversations.Where(item => !item.IsGroup).ToList();
        DialogContent.Children.Add(Text("Browse a friend’s shared contacts", 12, Muted));
        var picker = new System.Windows.Controls.ComboBox { ItemsSource = friends, DisplayMemberPath = nameof(Conversation.Name), SelectedIndex = friends.Count > 0 ? 0 : -1, Margin = new(0, 10, 0, 8) };
        AutomationProperties.SetName(picker, "Choose a friend");
        DialogContent.Children.Add(picker);
        var results = new System.Windows.Controls.StackPanel();
        DialogButton("Show people", async () =>
        {
            var selectedFriend = picker.SelectedItem as Conversation;
            if (selectedFriend is null) return;
            var selected = await bridge.CallAsync("contactsShared", new { contact = selectedFriend.Id });
            // Keeps only people other than you for whom PersonName returns something other than
            // the raw id.
            var visibleContacts = selected.GetProperty("people").EnumerateArray().Where(item => S(item, "id") != OwnId && PersonName(S(item, "id")) != S(item, "id")).ToArray();
            results.Children.Clear(); results.Children.Add(Text(visibleContacts.Length == 0 ? "No contacts are shared." : "Click someone to inspect and add them.", 12, Muted));
            foreach (var person in visibleContacts)
            {
                var personId = S(person, "id");
                var button = new System.Windows.Controls.Button { Content = PersonName(personId, S(person, "name")), Background = Brush("#202C3D"), Foreground = Ink, BorderBrush = Brush("#344055"), Margin = new(0, 0, 0, 5), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, Padding = new(9) };
                AutomationProperties.SetName(button, "Open " + PersonName(personId, S(person, "name")));
                button.Click += async (_, _) => { if (await ShowOutsidePersonAsync(selectedFriend.Id, personId)) { results.Children.Clear(); results.Children.Add(Text("Contact request sent. You can chat directly after they accept.", 12, Muted)); } };
                results.Children.Add(button);
            }
        }, true);
        DialogContent.Children.Add(results);
        DialogButton("Close", () => { CloseDialog(); return Task.CompletedTask; }, false);
    }

    private void ContactSharingSettings()
    {
        var sharing = new System.Windows.Controls.CheckBox { Content = "Let my friends browse my contacts", IsChecked = B(state.GetProperty("people"), "shareContacts"), Foreground = Ink, Margin = new(0, 12, 0, 8) };
        DialogContent.Children.Add(sharing);
        DialogContent.Children.Add(Text("Off by default. When enabled, your saved friends can see contact names and connection addresses and send contact requests.", 11, Muted));
        DialogButton("Save contact sharing", async () => { await bridge.CallAsync("shareContacts", new { enabled = sharing.IsChecked == true }); Notify("Contact sharing preference saved.", false); }, false);
    }

    private static PictureDraft ReadGroupPicture(string path)
    {
        using var stream = File.OpenRead(path);
        // DelayCreation lets the size be checked before a full decode. The stream is rewound
        // afterwards because the decoder has already read it.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        CheckSourceDimensions(frame);
        stream.Position = 0;
        var preview = new BitmapImage(); preview.BeginInit(); preview.CacheOption = BitmapCacheOption.OnLoad;
        // The longer side is capped at 1600 pixels. A 4000×3000 image decodes at 1600 wide; a
        // 1000×2500 image decodes at 1600 high; smaller images keep their size.
        if (frame.PixelWidth >= frame.PixelHeight) preview.DecodePixelWidth = Math.Min(1600, frame.PixelWidth); else preview.DecodePixelHeight = Math.Min(1600, frame.PixelHeight);
        // OnLoad reads the stream during EndInit, so it can be disposed afterwards. Freeze lets
        // the bitmap, built on a worker thread, be used on the UI thread.
        preview.StreamSource = stream; preview.EndInit(); preview.Freeze();
        return PreparePicture(preview, Path.GetFileNameWithoutExtension(path));
    }

    private async Task AddGroupPictures(IEnumerable<string> paths)
    {
        // The id is captured so pictures go to the group that was active when this started, even
        // if the selection changes during the awaits.
        var id = activeId;
        if (id is null) return;
        var pictures = groupPictures.TryGetValue(id, out var existing) ? existing : groupPictures[id] = [];
        foreach (var path in paths)
            try
            {
                // The extension check is case-insensitive. A failing file is reported and the
                // remaining files are still processed.
                if (!((ReadOnlySpan<string>)[".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic"]).Contains(Path.GetExtension(path).ToLowerInvariant())) throw new IOException("Groups accept pictures only. Use a direct chat for other files.");
                pictures.Add(await Task.Run(() => ReadGroupPicture(path)));
            }
            catch (Exception error) { Notify(error.Message, true); }
        UpdateFileDrafts();
    }

    private void RenderGroupDrafts()
    {
        if (activeId is null || !groupPictures.TryGetValue(activeId, out var pictures)) return;
        foreach (var picture in pictures)
        {
            var row = new System.Windows.Controls.DockPanel();
            var remove = new System.Windows.Controls.Button { Content = "×", ToolTip = "Remove picture" };
            remove.Click += (_, _) => { pictures.Remove(picture); UpdateFileDrafts(); };
            System.Windows.Controls.DockPanel.SetDock(remove, System.Windows.Controls.Dock.Right);
            var image = new System.Windows.Controls.Image { Source = picture.Preview, Width = 56, Height = 42, Stretch = Stretch.Uniform, Margin = new(0, 0, 10, 0) };
            row.Children.Add(remove);
            row.Children.Add(image);
            row.Children.Add(Text(picture.Name + " · picture ready", 11, Muted));
            AttachmentDraftList.Children.Add(new System.Windows.Controls.Border { Child = row, Background = Brush("#202C3D"), Padding = new(8), Margin = new(0, 0, 0, 5), CornerRadius = new(7) });
        }
    }

    private bool ChatVisible => ChatPanel.Visibility == Visibility.Visible;

    /// <summary>
    /// Versions start at -1 so the first refresh always loads profiles, the feed and files. The
    /// placeholder profile has revision 0, meaning no profile yet.
    /// </summary>
    public MainWindow(string root, string[] arguments)
    {
        fileDrafts = [];
        fileTransfers = [];
        fileVersion = -1;
        pictureCache = [];
        // At most two picture loads run at the same time.
        pictureLoads = new SemaphoreSlim(2);
        forumVersion = -1;
        forumDrafts = [];
        groupPictures = [];
        bridge = new BridgeClient();
        poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        drafts = [];
        conversations = [];
        messages = [];
        contactProfiles = [];
        ownProfile = new UserProfile("me", null, 0, "", "", "", "");
        profileVersion = -1;
        historyDirty = true;
        conversationSignature = "";
        historySignature = "";
        feedAudience = "all";
        feedVersion = -1;
        feedSection = "posts";
        postVideoUpdates = [];
        playingPostVideos = [];
        postVideoPlayers = [];
        this.root = root;
        this.arguments = arguments;
        InitializeComponent();
        Title = "Peer Chat — " + (App.Argument(arguments, "--name") ?? "me");
        bridge.EventReceived += (name, data) =>
        {
            // Back-pressure for call media. Raw JSON length counts as the size, and a packet that
            // would push the queued total past 524288 is dropped. For example, 500000 queued plus
            // a 30000 packet gives 530000, so the packet is dropped and the count returns to
            // 500000.
            var bytes = name == "call-media" ? data.GetRawText().Length : 0;
            if (bytes > 0 && Interlocked.Add(ref queuedMediaBytes, bytes) > 524288)
            {
                Interlocked.Add(ref queuedMediaBytes, -bytes);
                return;
            }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The bytes are released when the packet is handled on the UI thread.
                if (bytes > 0) Interlocked.Add(ref queuedMediaBytes, -bytes);
                OnEngineEvent(name, data);
            }));
        };
        // RefreshAsync's own guard keeps ticks from overlapping a refresh that is still running.
        poll.Tick += async (_, _) => await RefreshAsync();
    }

    private static MediaBrush Brush(string color) => new SolidColorBrush((MediaColor)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// S, N and B return "", 0 and false for a missing key or a wrong type. N also returns 0 for
    /// numbers that are not 32-bit integers.
    /// </summary>
    private static string S(JsonElement json, string key) =>
        json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    private static int N(JsonElement json, string key) =>
        json.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;

    private static bool B(JsonElement json, string key) =>
        json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Empty until the engine has started.
    /// </summary>
    private string OwnId => ready ? S(state, "id") : "";

    private Conversation? Active => conversations.Find(conversation => conversation.Id == activeId);

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            state = await bridge.StartAsync(root, arguments);
            // The window may have closed while startup was awaited.
            if (closing) return;
            ready = true;
            ProfileCaption.Text = "· " + S(state, "name");
            EngineStatus.Text = "Your peer is running"; EngineDot.Fill = Accent;
            poll.Start();
            await RefreshAsync();
            await ShowFeedAsync();
            if (ownProfile.Revision < 1) Profile_Click(this, new());
        }
        catch (Exception error) { if (!closing) { EngineStatus.Text = "Could not start"; Notify(error.Message, true); } }
    }

    private void OnEngineEvent(string name, JsonElement data)
    {
        if (closing) return;
        if (name == "call") { CallChanged(data.GetProperty("call")); return; }
        if (name == "call-media") { callWindow?.Media(data.GetProperty("packet")); return; }
        if (name is "fatal" or "disconnected")
        {
            ready = false; poll.Stop();
            EngineStatus.Text = "Peer disconnected";
            EngineDot.Fill = Brush("#F6D49C");
            callWindow?.Close();
            SendButton.IsEnabled = false;
            Notify(S(data, "message"), true);
            return;
        }
        if (name == "error") { Notify(S(data, "message"), true); return; }
        if (name == "groups") { historyDirty = true; _ = RefreshAsync(); return; }
        // This only invalidates the feed; the reload happens on the next refresh.
        if (name == "feed") { feedVersion = -1; return; }
        if (name is "chat" or "delivery")
        {
            historyDirty = true;
            if (data.TryGetProperty("message", out var item))
            {
                var message = ChatMessage.Parse(item);
                // Only a message that is already loaded is replaced here. New ones arrive through
                // RefreshAsync because historyDirty is set.
                var index = messages.FindIndex(existing => existing.Id == message.Id && existing.From == message.From);
                if (index >= 0) messages[index] = message;
                var conversationId = string.IsNullOrEmpty(message.GroupId) ? message.From : message.GroupId;
                // Notifies only for new chats, not delivery updates, and only when that
                // conversation is not the one in focus.
                if (name == "chat" && (activeId != conversationId || !IsActive || !ChatVisible || !ChatPanel.IsKeyboardFocusWithin))
                {
                    var conversation = conversations.Find(item => item.Id == conversationId);
                    Notify("New message from " + (conversation?.Name ?? "a conversation") + ".", false);
                }
            }
            _ = RefreshAsync();
        }
    }

    private async Task RefreshAsync()
    {
        // Overlapping calls return at once instead of queuing. Anything they missed is picked up
        // by the next poll tick.
        if (!ready || closing || refreshing) return;
        refreshing = true;
        try
        {
            state = await bridge.CallAsync("state", null);
            var connectivity = state.GetProperty("connectivity");
            NetworkHint.Text = S(connectivity, "label");
            NetworkHint.ToolTip = S(connectivity, "message");
            // Profiles are refetched only when their version changes. The feed and history are
            // then marked stale so names and pictures redraw.
            if (profileVersion != N(state, "profileVersion"))
            {
                var profiles = await bridge.CallAsync("profiles", null);
                ownProfile = UserProfile.Parse(profiles.GetProperty("own"));
                contactProfiles.Clear();
                foreach (var item in profiles.GetProperty("contacts").EnumerateObject()) contactProfiles[item.Name] = UserProfile.Parse(item.Value);
                profileVersion = N(state, "profileVersion"); feedVersion = -1;
                OwnName.Text = ownProfile.Username; OwnInitial.Text = Initial(ownProfile.Username); OwnAvatar.Background = ownProfile.PictureBrush; OwnInitial.Visibility = ownProfile.InitialVisibility;
                ProfileCaption.Text = "· " + ownProfile.Username;
                historyDirty = true;
            }
            conversations = state.GetProperty("conversations").EnumerateArray().Select(item => Conversation.From(item, contactProfiles)).ToList();
            var people = state.GetProperty("people"); var requests = people.GetProperty("requests").GetArrayLength(); FindPeopleButton.Content = requests > 0 ? $"Find people · {requests} request{(requests == 1 ? "" : "s")}" : "Find people";
            // profileVersion is part of the signature so the list redraws after profile changes
            // even when the conversation JSON is unchanged.
            var signature = state.GetProperty("conversations").GetRawText() + profileVersion;
            if (signature != conversationSignature) { conversationSignature = signature; PopulateConversations(); }
            UpdateChatHeader();
            RefreshFileState();
            RefreshPostVideoStates();
            // The feed is not reloaded while a post video plays. feedVersion stays different, so
            // the reload happens on the first refresh after playback stops.
            if (showingUpdates && playingPostVideos.Count == 0 && feedVersion != N(state, "feedVersion"))
            {
                RenderFeedHeader();
                await LoadPostsAsync(false);
            }
            await RefreshForumPage();
            if (activeId is not null && ChatVisible && historyDirty)
            {
                // The flag is cleared before loading, so an event that arrives during the load
                // marks the history dirty again.
                historyDirty = false;
                await LoadMessagesAsync(false, false);
            }
            Composer_Changed(this, null);
        }
        catch (Exception error) { Notify(error.Message, true); }
        finally { refreshing = false; }
    }

    private void PopulateConversations()
    {
        if (ConversationList is null) return;
        var query = ContactSearch.Text.Trim();
        var visible = conversations.Where(conversation => conversation.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || conversation.Alias.Contains(query, StringComparison.OrdinalIgnoreCase) || conversation.Preview.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        // Stops Conversation_Selected from reopening a chat while the list is updated from code.
        suppressSelection = true;
        ConversationList.ItemsSource = visible;
        ConversationList.SelectedItem = ChatVisible ? visible.Find(conversation => conversation.Id == activeId) : null;
        suppressSelection = false;
        ConversationCount.Text = conversations.Count.ToString();
        NoContacts.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoContacts.Text = query.Length > 0 ? "No matching conversations." : "Add someone to start chatting.\nYour conversations will appear here.";
    }

    private async void Conversation_Selected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (suppressSelection || ConversationList.SelectedItem is not Conversation selected) return;
        await SelectConversationAsync(selected.Id);
    }

    private async Task SelectConversationAsync(string id)
    {
        // Saves the current composer text before switching.
        if (activeId is not null) drafts[activeId] = Composer.Text;
        var changed = activeId != id;
        activeId = id;
        ChatsListPanel.Visibility = Visibility.Collapsed;
        ChatPanel.Visibility = Visibility.Visible;
        // Reselecting the same conversation keeps its loaded messages and composer text.
        if (changed)
        {
            messages = [];
            historySignature = "";
            Composer.Text = drafts.GetValueOrDefault(id, "");
        }
        UpdateChatHeader();
        PopulateConversations();
        UpdateFileDrafts();
        // A failed load is reported, but the composer still gets focus and messages are still
        // marked read.
        try { await LoadMessagesAsync(true); } catch (Exception error) { Notify(error.Message, true); }
        Composer.Focus();
        await MarkVisibleReadAsync();
        // A pending group invitation opens the group details so it can be joined.
        if (Active?.IsGroup == true && Active.GroupState == "pending") await ShowGroupDetails(id);
    }
}
