/*
 * Runs the open-chat side of the main window: it switches between the conversation list and a
 * chat, loads and merges pages of message history from the bridge, rebuilds the message bubbles,
 * sends text, file and group-picture messages, marks messages read, and builds modal dialog
 * content. Loading goes through LoadMessagesAsync, which calls the bridge, merges the page into
 * the shared messages list, calls RenderMessages and then MarkVisibleReadAsync. The activeId,
 * messages, drafts, sending and ready fields are shared by all of these. Field and DialogButton
 * append to whatever OpenDialog has just set up, so they must be called after it.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace PeerChat;

public partial class MainWindow : Window
{
    private void CloseChat_Click(object sender, RoutedEventArgs e)
    {
        // Leaving an open chat should return the user to every conversation.
        // Keep each draft pinned to the conversation it was written for.
        if (activeId is not null) drafts[activeId] = Composer.Text;
        // The chained assignment hides both the chat panel and the drag-and-drop hint, so neither
        // is left showing over the conversation list.
        ChatPanel.Visibility = FileDropHint.Visibility = Visibility.Collapsed;
        ChatsListPanel.Visibility = Visibility.Visible;
        PopulateConversations();
        ContactSearch.Focus();
    }

    private void UpdateChatHeader()
    {
        // Call controls are refreshed before the null check, so they are also updated when no
        // conversation is selected.
        UpdateCallControls();
        var conversation = Active;
        if (conversation is null) return;
        ChatName.Text = conversation.Name;
        ChatInitial.Text = conversation.Initial;
        ChatAvatar.Background = conversation.AvatarBrush;
        ChatInitial.Visibility = conversation.InitialVisibility;
        ChatStatus.Text = conversation.ConnectionLabel;
        ChatStatus.ToolTip = conversation.ConnectionMessage;
        ChatStatus.Foreground = conversation.Connected ? Accent : Muted;
        // Failed takes precedence over queued. For example, 2 failed and 3 queued shows "label · 2
        // failed" and does not mention the queued count.
        if (conversation.Failed > 0) ChatStatus.Text += $" · {conversation.Failed} failed";
        else if (conversation.Queued > 0) ChatStatus.Text += $" · {conversation.Queued} queued";
        ReviewGroupButton.Visibility = conversation.IsGroup ? Visibility.Visible : Visibility.Collapsed;
        // A pending group shows the invitation review. Otherwise the label depends on whether the
        // user can post: members and settings if they can, or read-only membership if they cannot.
        ReviewGroupButton.Content = conversation.GroupState == "pending"
            ? "Review group invitation" : conversation.CanMessage ? "Group members and settings" : "View group membership";
        AttachPictureButton.Content = conversation.IsGroup ? "＋ Picture" : "＋ Attach";
        AutomationProperties.SetName(AttachPictureButton,
            conversation.IsGroup ? "Attach group pictures" : "Attach files");
        AttachPictureButton.ToolTip = conversation.IsGroup
            ? "Group chats accept pictures. Other files can be sent in direct chats."
            : "Attach files or pictures";
        AttachmentHint.Text = conversation.IsGroup
            ? "Pictures only · drop or paste" : "Drop files here · Ctrl+V to paste";
        ((TextBlock)FileDropHint.Child).Text = conversation.IsGroup
            ? "Drop pictures to post" : "Drop files to attach";
    }

    /// <summary>
    /// Two modes. With earlier set, it fetches the page before the oldest loaded message. Otherwise
    /// it fetches the latest page and replaces the tail of the list.
    /// </summary>
    private async Task LoadMessagesAsync(bool scrollBottom = false, bool earlier = false)
    {
        if (activeId is null || !ready) return;
        var requestedId = activeId;
        var result = await bridge.CallAsync("history", new
        {
            conversationId = requestedId,
            before = earlier && messages.Count > 0 ? messages.Min(message => message.Order) : 9007199254740991L
        });
        if (requestedId != activeId) return;   // Ignore a slow history response from another chat.
        var page = result.GetProperty("messages").EnumerateArray()
            .Select(ChatMessage.Parse).ToList();
        // The page is concatenated first, so group.Last() keeps the already-loaded copy of any
        // (From, Id) duplicate. Example: if loaded holds A#5 and the page holds A#5 and B#3, the
        // result is [B#3, A#5 as loaded], sorted by Order.
        if (earlier)
            messages = page.Concat(messages).GroupBy(message => (message.From, message.Id))
                .Select(group => group.Last()).OrderBy(message => message.Order).ToList();
        else
        {
            // Relies on the page's first entry having its lowest Order. Loaded messages older than
            // that are kept, and everything from that Order on is replaced by the page. An empty
            // page gives long.MaxValue, so every loaded message is kept.
            var first = page.FirstOrDefault()?.Order ?? long.MaxValue;
            messages = messages.Where(message => message.Order < first).Concat(page).ToList();
        }
        // Once more than 100 messages are loaded, a latest-page refresh leaves the button alone.
        // Its hasMore describes the newest page, not the oldest one already loaded.
        if (earlier || messages.Count <= 100)
            LoadEarlier.Visibility = B(result, "hasMore") ? Visibility.Visible : Visibility.Collapsed;
        RenderMessages(scrollBottom, earlier);
        await MarkVisibleReadAsync();
    }

    /// <summary>
    /// Marks messages read only while the user can actually see the chat. The window must be active
    /// and not minimized, focus must be inside the chat panel, and no dialog may be open. Local
    /// Read flags are set only after the bridge call succeeds, so a failed call leaves them unread
    /// for the next attempt.
    /// </summary>
    private async Task MarkVisibleReadAsync()
    {
        if (!ready || activeId is null || !ChatVisible || !ChatPanel.IsKeyboardFocusWithin || !IsActive
            || WindowState == WindowState.Minimized || Overlay.Visibility == Visibility.Visible)
            return;
        var unread = messages.Where(message => message.Status == "received" && !message.Read).ToList();
        if (unread.Count == 0) return;
        await bridge.CallAsync("markRead", new { conversationId = activeId, IDs = unread.Select(message => message.Id).ToArray() });
        foreach (var message in unread) message.Read = true;
        // Read state updates both bubbles and sidebar without refetching the
        // selected conversation and triggering a redundant read event.
        conversationSignature = "";
    }

    /// <summary>
    /// This async void handler must catch its own errors. Errors raised after shutdown has begun
    /// are dropped instead of shown.
    /// </summary>
    private async void Chat_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        try { await MarkVisibleReadAsync(); }
        catch (Exception error) { if (!closing) Notify(error.Message, true); }
    }

    /// <summary>
    /// The signature combines serialized messages with the profile and file versions. If nothing
    /// changed and no scroll to the bottom is requested, the whole rebuild is skipped.
    /// </summary>
    private void RenderMessages(bool scrollBottom = false, bool earlier = false)
    {
        var signature = JsonSerializer.Serialize(messages) + profileVersion + ":" + fileVersion;
        if (signature == historySignature && !scrollBottom) return;
        historySignature = signature;
        pictureRenderVersion++;
        var oldOffset = MessageScroll.VerticalOffset;
        var oldHeight = MessageScroll.ExtentHeight;
        // The view counts as pinned when it is within 70 pixels of the bottom. A pinned view
        // follows new messages. Otherwise the reader's position is kept.
        var pinned = scrollBottom || MessageScroll.ScrollableHeight - oldOffset < 70;
        MessageStack.Children.Clear();
        EmptyChat.Visibility = messages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DateTime? activeDay = null;
        foreach (var message in messages)
        {
            // A CreatedAt that cannot be parsed falls back to the current time, so that message is
            // grouped under "Today".
            var time = DateTimeOffset.TryParse(message.CreatedAt, out var parsed) ? parsed.LocalDateTime : DateTime.Now;
            // A centered date label is inserted whenever the local calendar day changes between
            // consecutive messages. "D" gives the long date format, except for today's messages.
            if (activeDay != time.Date)
            {
                MessageStack.Children.Add(new TextBlock
                {
                    Text = time.Date == DateTime.Today ? "Today" : time.Date.ToString("D"),
                    Foreground = Muted, FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 20)
                });
                activeDay = time.Date;
            }
            var own = message.From == OwnId;
            var stack = new StackPanel();
            var author = own ? ownProfile : contactProfiles.GetValueOrDefault(message.From);
            // Name fallback order: the profile username; then the person lookup in groups or the
            // conversation name in direct chats; then "Contact".
            var authorName = author?.Username ?? (ActiveGroup ? PersonName(message.From) : Active?.Name) ?? "Contact";
            var authorRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 9) };
            var avatar = new Border
            {
                Width = 25, Height = 25, CornerRadius = new CornerRadius(8),
                Background = author?.PictureBrush ?? Brush("#263E3B"), Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = Initial(authorName), FontSize = 11, Foreground = Accent,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Visibility = author?.InitialVisibility ?? Visibility.Visible
                }
            };
            AutomationProperties.SetName(avatar, authorName + " profile picture");
            authorRow.Children.Add(avatar);
            authorRow.Children.Add(new TextBlock
            {
                Text = authorName + (own ? " · you" : ""), FontSize = 12,
                FontWeight = FontWeights.SemiBold, Foreground = Accent,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300
            });
            // In groups, another member's author row becomes a button that opens their profile
            // within this group. Own rows and direct-chat rows stay plain.
            if (ActiveGroup && !own)
            {
                var authorButton = new Button
                {
                    Content = authorRow, Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                AutomationProperties.SetName(authorButton, "View " + authorName + " profile");
                authorButton.Click += async (_, _) =>
                {
                    try { await ShowPersonAsync(message.From, message.GroupId); }
                    catch (Exception error) { Notify(error.Message, true); }
                };
                stack.Children.Add(authorButton);
            }
            else stack.Children.Add(authorRow);
            // A file attachment takes precedence: a message with both a file and a picture shows
            // only the file block.
            if (message.File is not null) stack.Children.Add(AttachmentMessage(message));
            else if (message.Picture is not null) stack.Children.Add(PictureMessage(message));

            // A read-only text box keeps ordinary selection, mouse copy, and
            // keyboard copy. Word wrapping gives it natural bubble dimensions.
            var body = new TextBox
            {
                Text = message.Text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Foreground = Ink, FontSize = 13, Padding = new Thickness(0),
                IsReadOnlyCaretVisible = false, AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            AutomationProperties.SetName(body, own ? "Sent message" : "Received message");
            // The text box is added only for non-empty text, so attachment-only bubbles have no
            // empty text area.
            if (!string.IsNullOrEmpty(message.Text)) stack.Children.Add(body);
            // Any status other than delivered or failed is shown as "Queued". Received messages
            // get no delivery text.
            var deliveryState = !own ? "" : message.Status switch
            {
                "delivered" => message.File is null ? "Delivered" : "Offer delivered",
                "failed" => "Failed · use retry",
                _ => "Queued"
            };
            // When there are recipients, a per-recipient count replaces the plain status. Example:
            // 2 of 5 delivered while still queued shows "Delivered to 2/5 · queued".
            if (own && message.RecipientCount > 0)
                deliveryState = $"Delivered to {message.DeliveredCount}/{message.RecipientCount}" + (message.Status == "queued" ? " · queued" : message.Status == "failed" ? " · check delivery" : "");
            stack.Children.Add(new TextBlock
            {
                Text = time.ToString("t") + (own ? "  ·  " + deliveryState : ""),
                FontSize = 10, Foreground = message.Status == "failed" ? Brush("#F6D49C") : Muted,
                Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right
            });
            // MaxWidth is the panel width minus 120, kept between 220 and 570. Panel widths of
            // 300, 500 and 900 give 220, 380 and 570.
            var bubble = new Border
            {
                Child = stack,
                Background = Brush(own ? "#263E3B" : "#202C3D"),
                BorderBrush = Brush(own ? "#345B50" : "#344154"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(13, 10, 13, 9),
                Margin = new Thickness(own ? 55 : 0, 0, own ? 0 : 55, 10),
                HorizontalAlignment = own ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                MaxWidth = Math.Max(220, Math.Min(570, ChatPanel.ActualWidth - 120))
            };
            if (!string.IsNullOrEmpty(message.Error)) bubble.ToolTip = message.Error;
            MessageStack.Children.Add(bubble);
        }
        // Forces layout so that ExtentHeight reflects the rebuilt content before the scroll
        // position is calculated.
        MessageScroll.UpdateLayout();
        // After prepending older messages, the offset grows by the added height so the same
        // message stays in view. Example: offset 0, with the extent going from 1000 to 1600, gives
        // offset 600.
        if (earlier) MessageScroll.ScrollToVerticalOffset(oldOffset + MessageScroll.ExtentHeight - oldHeight);
        else if (pinned) MessageScroll.ScrollToEnd();
        else MessageScroll.ScrollToVerticalOffset(oldOffset);
    }

    /// <summary>
    /// The target chat and its attachment lists are captured before any await, so switching chats
    /// mid-send cannot redirect the messages. Each item is removed from its draft list only after
    /// its own bridge call succeeds. A failure part-way through therefore leaves the unsent items
    /// attached.
    /// </summary>
    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (sending || !ready || activeId is null) return;
        // Until the profile has at least one revision, clicking Send opens the profile editor
        // instead.
        if (ownProfile.Revision < 1) { Profile_Click(sender, e); return; }
        // ToArray takes copies because the loops below remove items from the live draft lists.
        var attachments = fileDrafts.GetValueOrDefault(activeId)?.ToArray() ?? [];
        var groupUploads = groupPictures.GetValueOrDefault(activeId)?.ToArray() ?? [];
        if (string.IsNullOrWhiteSpace(Composer.Text) && attachments.Length == 0 && groupUploads.Length == 0) return;
        var target = activeId;
        var text = Composer.Text;
        sending = true; SendButton.IsEnabled = false;
        try
        {
            // The group-picture path runs only in an active group that has queued pictures.
            // Otherwise file attachments, if any, go through sendFile. Plain text is sent only
            // when neither is present.
            if (ActiveGroup && groupUploads.Length > 0)
            {
                var caption = text;
                foreach (var picture in groupUploads)
                {
                    await bridge.CallAsync("send", new { conversationId = target, text = caption, file = new
                    {
                        name = picture.Name,
                        mimeType = "image/jpeg",
                        data = picture.Data
                    } });
                    groupPictures[target].Remove(picture);
                    caption = "";   // A dominant caption belongs with the first image.
                    // The composer is cleared only if the user is still on this chat and has not
                    // edited the text since sending began. Text typed in the meantime is
                    // preserved.
                    if (activeId == target && Composer.Text == text) Composer.Clear();
                }
            }
            else if (attachments.Length > 0)
            {
            var caption = text;
            foreach (var attachment in attachments)
            {
                // The thumbnail is optional; without one, the picture field is sent as null.
                var picture = attachment.Thumbnail;
                await bridge.CallAsync("sendFile", new
                {
                    conversationId = target, text = caption, path = attachment.Path,
                    picture = picture is null ? null : new
                    {
                        name = picture.Name,
                        mimeType = "image/jpeg",
                        data = picture.Data
                    }
                });
                fileDrafts[target].Remove(attachment);
                caption = "";   // A caption dominantly belongs to the first bubble.
                if (activeId == target && Composer.Text == text) Composer.Clear();
            }
            }
            else
            {
                await bridge.CallAsync("send", new { conversationId = target, text });
                if (activeId == target && Composer.Text == text) Composer.Clear();
            }
            drafts[target] = "";
            UpdateFileDrafts();
            // Marks the history stale so that RefreshAsync reloads it and the new messages appear.
            historyDirty = true;
            await RefreshAsync();
        }
        catch (Exception error) { Notify(error.Message, true); }
        finally
        {
            // sending is reset and draft chips refreshed here as well, so an error mid-loop still
            // re-enables the composer and shows the remaining attachments.
            sending = false; UpdateFileDrafts();
            if (ChatVisible && ChatPanel.IsKeyboardFocusWithin && Overlay.Visibility != Visibility.Visible) Composer.Focus();
        }
    }

    private void Composer_KeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+V is intercepted only when the clipboard holds an image or files. Plain text paste
        // still reaches the text box.
        if (e.Key == Key.V && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            && (Clipboard.ContainsImage() || Clipboard.ContainsFileDropList()))
        {
            e.Handled = true;
            PasteAttachments();
            return;
        }
        // Enter sends and Shift+Enter inserts a newline. The enabled state of the Send button
        // gates the send, so its length and readiness rules apply to Enter as well.
        if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            e.Handled = true;
            if (SendButton.IsEnabled) Send_Click(sender, e);
        }
    }

    private void Composer_Changed(object sender, TextChangedEventArgs e)
    {
        // Guards against TextChanged firing while the window's elements are still being created.
        if (Composer is null || SendButton is null || ComposerCount is null || AttachPictureButton is null) return;
        // The limit counts UTF-8 bytes, not characters. For example, 4,000 four-byte emoji are
        // 16,000 bytes: the counter shows, but sending stays allowed.
        var count = Encoding.UTF8.GetByteCount(Composer.Text);
        ComposerPlaceholder.Visibility = Composer.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The counter appears above 14,000 bytes and turns to the warning color above 16,384
        // bytes. At that point the Send button is also disabled.
        ComposerCount.Text = count > 14_000 ? $"{count:N0} / 16,384 bytes" : "";
        ComposerCount.Foreground = count > 16_384 ? Brush("#F6D49C") : Muted;
        SendButton.IsEnabled = ready && ownProfile.Revision > 0 && !sending
            && Active?.CanMessage == true
            && (!string.IsNullOrWhiteSpace(Composer.Text) || HasFileDrafts(Active.Id)
                || HasGroupPictures(Active.Id)) && count <= 16_384;
        AttachPictureButton.IsEnabled = ready && !sending && Active?.CanMessage == true;
        CompleteProfileButton.Visibility = ready && ownProfile.Revision < 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ContactSearch_Changed(object sender, TextChangedEventArgs e)
    {
        if (SearchPlaceholder is not null) SearchPlaceholder.Visibility = ContactSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        PopulateConversations();
    }

    private async void LoadEarlier_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadMessagesAsync(earlier: true); }
        catch (Exception error) { Notify(error.Message, true); }
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (!ready || activeId is null) return;
        try
        {
            // The bridge retries the conversation's pending messages, and their statuses change on
            // later refreshes rather than here.
            await bridge.CallAsync("retry", new { conversationId = activeId });
            Notify("Retrying pending messages. Delivery status will update here.", false);
        }
        catch (Exception error) { Notify(error.Message, true); }
    }

    private TextBlock Text(string text, double size = 13, Brush? color = null) =>
        new() { Text = text, FontSize = size, Foreground = color ?? Ink, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Focus is captured only when no dialog is open yet. A dialog replaced by another dialog
    /// therefore still returns focus to the element from before the first one.
    /// </summary>
    private void OpenDialog(string heading, string subtitle)
    {
        if (Overlay.Visibility != Visibility.Visible)
            dialogReturnFocus = Keyboard.FocusedElement;
        DialogContent.Children.Clear();
        var header = new Grid();
        var title = Text(heading, 21);
        title.FontWeight = FontWeights.SemiBold;
        title.Margin = new Thickness(0, 0, 32, 0);
        header.Children.Add(title);
        var close = new Button
        {
            Content = "×",
            HorizontalAlignment = HorizontalAlignment.Right,
            Padding = new Thickness(8, 0, 8, 3),
            FontSize = 22
        };
        close.Click += (_, _) => CloseDialog();
        AutomationProperties.SetName(close, "Close dialog");
        header.Children.Add(close);
        DialogContent.Children.Add(header);
        var caption = Text(subtitle, 12, Muted);
        caption.Margin = new Thickness(0, 10, 0, 22);
        DialogContent.Children.Add(caption);
        Overlay.Visibility = Visibility.Visible;
        // The card is kept 60 pixels shorter than the window, but never below 300.
        DialogCard.MaxHeight = Math.Max(300, ActualHeight - 60);
        DialogCard.Focus();
    }

    private void CloseDialog()
    {
        Overlay.Visibility = Visibility.Collapsed;
        // Saved focus is restored only if that element is still visible and enabled.
        if (dialogReturnFocus is UIElement focus && focus.IsVisible && focus.IsEnabled)
            focus.Focus();
        dialogReturnFocus = null;
    }

    /// <summary>
    /// Appends a label and a box to the current dialog, so it must follow OpenDialog. Multiline
    /// boxes grow from 85 to 170 pixels and then scroll. Single-line boxes are fixed at 38 pixels.
    /// </summary>
    private TextBox Field(string label, string value = "", bool multiline = false, bool readOnly = false)
    {
        var name = Text(label, 12, Muted);
        name.Margin = new Thickness(0, 0, 0, 7);
        DialogContent.Children.Add(name);
        var box = new TextBox
        {
            Text = value, Margin = new Thickness(0, 0, 0, 17),
            AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 85 : 38, MaxHeight = multiline ? 170 : 38,
            VerticalScrollBarVisibility = multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
            IsReadOnly = readOnly
        };
        AutomationProperties.SetName(box, label);
        DialogContent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Each button gets its own error line placed above it. A failing action shows its message
    /// there instead of through a notification.
    /// </summary>
    private Button DialogButton(string label, Func<Task> action, bool primary = true)
    {
        var error = Text("", 12, Brush("#F6D49C")); error.Margin = new Thickness(0, 0, 0, 8);
        DialogContent.Children.Add(error);
        var button = new Button
        {
            Content = label, Style = (Style)FindResource(primary ? "PrimaryButton" : typeof(Button)), HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 4, 0, 0)
        };
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) =>
        {
            // The button is disabled while the action runs to prevent a second concurrent run. The
            // finally block re-enables it even after a failure.
            button.IsEnabled = false; error.Text = "";
            try { await action(); }
            catch (Exception caught) { error.Text = caught.Message; }
            finally { button.IsEnabled = true; }
        };
        DialogContent.Children.Add(button);
        return button;
    }

}
