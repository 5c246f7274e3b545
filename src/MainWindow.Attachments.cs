/*
 * Builds the WPF controls for file attachments, chat pictures and the forum page, and sends their
 * commands through bridge.CallAsync. Attachment views read transfer records through TransferState
 * and Transfer, then offer actions that call downloadFile, pauseFile, retryFile or localFile.
 * Outgoing pictures are shrunk to a JPEG under 1 MiB by PreparePicture. Incoming pictures are
 * fetched with chatImage, checked and decoded by DecodePicture, loaded one permit at a time
 * through pictureLoads, cached by hash, and dropped if pictureRenderVersion has moved on. The
 * forum helpers append rows to ProfilePageContent, use forumGeneration and forumVersion to tell
 * whether a page is current or stale, and keep typed text in forumDrafts across rebuilds.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PeerChat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the list of this user's outgoing transfers to the active chat that have not yet
    /// been offered, clearing it first so repeated calls never duplicate entries.
    /// </summary>
    private void UpdatePreparations()
    {
        // When PreparationStack is null the call does nothing, so it can run before that panel
        // exists.
        if (PreparationStack is null) return;
        PreparationStack.Children.Clear();
        // Keeps only transfers sent from OwnId to activeId whose "offered" flag is false; offered
        // transfers are shown as attachment messages instead.
        foreach (var transfer in fileTransfers.Values.Where(item => S(item, "from") == OwnId && S(item, "to") == activeId
                                                            && !B(item, "offered")))
        {
            var id = S(transfer, "id");
            var prep = S(transfer, "state");
            var panel = new StackPanel();
            // "preparing" and "ready" get friendly wording, and any other state, such as a failure
            // state, is shown as its raw string.
            panel.Children.Add(Text(S(transfer, "name") + " · " + (prep == "preparing" ? "Older attachment waiting to be retried" : prep == "ready" ? "Sending file offer…" : prep), 11, Muted));
            if (!string.IsNullOrEmpty(S(transfer, "error"))) panel.Children.Add(Text(S(transfer, "error"), 11, Brush("#F6D49C")));
            // Cancelling a preparation sends pauseFile with the user's own identity. A "ready"
            // entry gets no button because its offer is already being sent, and every other state
            // gets Retry.
            if (prep == "preparing") panel.Children.Add(FileAction("Cancel preparation", () => bridge.CallAsync("pauseFile", new { identity = OwnId, id })));
            else if (prep != "ready") panel.Children.Add(FileAction("Retry attachment", () => bridge.CallAsync("retryFile", new { id })));
            PreparationStack.Children.Add(new Border { Child = panel, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
                Background = Brush("#202C3D"), CornerRadius = new CornerRadius(7) });
        }
    }

    /// <summary>
    /// Requests the file from the message's sender, but only after EnsureFileFolder(false) confirms
    /// a download folder; otherwise it returns without calling the bridge.
    /// </summary>
    private async Task DownloadAttachment(ChatMessage message)
            {
                if (!await EnsureFileFolder(false))
                    return;
                await bridge.CallAsync("downloadFile", new { identity = message.From, id = message.File.Id });
            }

    /// <summary>
    /// Asks the bridge for the saved path of this attachment and assumes the reply is a JSON
    /// string.
    /// </summary>
    private async Task<string> LocalAttachment(ChatMessage message)
            { return (await bridge.CallAsync("localFile", new { identity = message.From, id = message.File.Id })).GetString()!; }
    
    private async Task ShowAttachmentFolder(ChatMessage message)
            {   string path = await LocalAttachment(message);
                // Explorer's /select switch opens the containing folder with the file highlighted;
                // the quotes keep paths with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            }


    private FrameworkElement AttachmentMessage(ChatMessage message)
    {
        var transfer = message.File; var state = TransferState(message.From, transfer.Id);
        var panel = new StackPanel(); var content = new StackPanel();
        ChatPicture? picture = message.Picture;
        if (picture is null)
            content.Children.Add(new TextBlock
            {
                Text = "\uE8A5", FontFamily = new FontFamily("Segoe Fluent Icons"), FontSize = 32,
                Foreground = Accent, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 7)
            });
        else
        {
            // The preview edge follows the chat width but is clamped to 120–360: a 700-wide panel
            // gives 520, capped to 360, and a 250-wide panel gives 70, raised to 120.
            var edge = Math.Max(120, Math.Min(360, ChatPanel.ActualWidth - 180));
            // The scale never exceeds 1, so small pictures are not enlarged. For an 800×600
            // picture with edge 360 it is min(0.45, 250/600≈0.417), giving about 333×250.
            var scale = Math.Min(1.0, Math.Min(edge / picture.Width, 250.0 / picture.Height));
            var image = new Image
            {
                Width = picture.Width * scale, Height = picture.Height * scale, Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            content.Children.Add(image);
            // Not awaited, so the message renders at once. The current pictureRenderVersion is
            // passed so a load that finishes after a re-render is discarded.
            LoadPictureThumbnail(message, image, pictureRenderVersion);
        }
        content.Children.Add(new TextBlock
        {
            Text = transfer.Name, TextWrapping = TextWrapping.Wrap, MaxWidth = 320, Foreground = Ink,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 6, 0, 3)
        });
        var thumbnail = new Button { Content = content, Padding = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(thumbnail, "Attachment " + transfer.Name);
        thumbnail.Click += async (_, _) => { try { await ShowAttachment(message); } catch (Exception error) { Notify(error.Message, true); } };
        panel.Children.Add(thumbnail);
        var progress = Transfer(message.From, transfer.Id);
        // Maps the transfer state to a status line; any unrecognised or empty state falls through
        // to "available to download".
        var status = state switch
        {
            "downloading" => "Downloading " + FileSize(L(progress, "transferred")) + " / " + FileSize(transfer.Bytes),
            "verifying" => "Checking file integrity…",
            "complete" => FileSize(transfer.Bytes) + " · saved",
            "ready" => FileSize(transfer.Bytes) + " · shared from your folder",
            "paused" => "Paused · " + FileSize(L(progress, "transferred")) + " / " + FileSize(transfer.Bytes),
            "failed" => "Transfer interrupted · resume available",
            _ => FileSize(transfer.Bytes) + " · available to download"
        };
        panel.Children.Add(Text(status, 10, Muted));
        if (state == "downloading" || state == "verifying")
            panel.Children.Add(new ProgressBar { Minimum = 0, Maximum = Math.Max(1, transfer.Bytes), Value = L(progress, "transferred"),
                IsIndeterminate = state == "verifying", Height = 4, Margin = new Thickness(0, 6, 0, 3), Foreground = Accent });
        // The progress record may not be an object when no transfer exists yet, so its kind is
        // checked before reading the error.
        if (progress.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(S(progress, "error")))
            panel.Children.Add(Text(S(progress, "error"), 10, Brush("#F6D49C")));
        var actions = new WrapPanel();
        // Saved or locally shared files can be opened; active transfers can be paused; every other
        // state gets Download, labelled Resume when paused or failed.
        if (state == "complete" || state == "ready")
        {
            actions.Children.Add(FileAction("Open file", async () => Process.Start(new ProcessStartInfo(await LocalAttachment(message)) { UseShellExecute = true })));
            actions.Children.Add(FileAction("Show in folder", () => ShowAttachmentFolder(message)));
        }
        else if (state == "downloading" || state == "verifying")
            actions.Children.Add(FileAction("Pause", () => bridge.CallAsync("pauseFile", new { identity = message.From, id = transfer.Id })));
        else
            actions.Children.Add(FileAction(state is "paused" or "failed" ? "Resume" : "Download", () => DownloadAttachment(message)));
        panel.Children.Add(actions);
        panel.Margin = new Thickness(0, 0, 0, 9);
        return panel;
    }

    /// <summary>
    /// Opens a dialog for the attachment and, for pictures, fetches the full image again decoded to
    /// a 400-pixel edge rather than reusing the thumbnail cache.
    /// </summary>
    private async Task ShowAttachment(ChatMessage message)
    {
        var transfer = message.File;
        OpenDialog(transfer.Name, FileSize(transfer.Bytes) + " · original attachment");
        if (message.Picture is not null)
        {
            var picture = await FetchPicture(message);
            DialogContent.Children.Add(new Image
            {
                Source = DecodePicture(S(picture, "data"), 400), MaxHeight = 300,
                Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 0, 12)
            });
        }
        // The state is read after the picture fetch has been awaited, so the buttons reflect the
        // transfer as it stands at that moment.
        var state = TransferState(message.From, transfer.Id);
        if (state is "complete" or "ready")
        {
            DialogButton("Open original file", async () => Process.Start(new ProcessStartInfo(await LocalAttachment(message)) { UseShellExecute = true }));
            DialogButton("Show in folder", () => ShowAttachmentFolder(message));
        }
        else
            DialogButton(state is "paused" or "failed" ? "Resume download" : "Download original",
                async () => { await DownloadAttachment(message); CloseDialog(); await RefreshAsync(); }, true);
        DialogButton("Close", () => { CloseDialog(); return Task.CompletedTask; });
    }

    private void FileFolderSettings()
    {
        // Shows the stored fileDirectory, or a prompt when it is empty. Choosing a folder copies
        // the new value back into the field only when EnsureFileFolder(true) succeeds.
        const string label = "Attachment folder"; var input = Field(label, S(state, "fileDirectory") is { Length: > 0 } folder ? folder : "Choose a folder for downloads and pasted pictures", true, true);
        DialogContent.Children.Add(Text("Sent files are read from their original location without making a copy. Keep them unchanged and accessible until downloads finish. This folder stores downloads and pictures pasted from the clipboard. Existing downloads keep their saved location.", 11, Muted));
        DialogButton("Choose attachment folder", async () => { if (await EnsureFileFolder(true)) input.Text = S(state, "fileDirectory"); });
    }

    private static void CheckSourceDimensions(BitmapSource image)
    {
        // The product is computed as long because large sides overflow int: 50,000×50,000 is 2.5
        // billion. Zero-sized images are rejected too.
        if (image.PixelWidth < 1 || image.PixelHeight < 1 || (long)image.PixelWidth * image.PixelHeight > 50_000_000L)
            throw new IOException("Choose a picture up to 50 megapixels.");
    }

    private static PictureDraft PreparePicture(BitmapSource source, string name)
    {
        CheckSourceDimensions(source);
        // Tries each longest-edge limit in turn and returns the first JPEG that fits in 1 MiB. A
        // 4000×3000 source at 1600 scales by 0.4 to 1600×1200.
        foreach (var edge in new[] { 1600, 1200, 900, 640 })
        {
            // The scale is capped at 1, so sources already smaller than the limit keep their size;
            // each dimension is at least 1 after rounding.
            var scale = Math.Min(1.0, (double)edge / Math.Max(source.PixelWidth, source.PixelHeight));
            var width = Math.Max(1, (int)Math.Round(source.PixelWidth * scale));
            var height = Math.Max(1, (int)Math.Round(source.PixelHeight * scale));
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
            {
                // Paints white under the image because JPEG has no alpha, so transparent areas
                // come out white instead of black.
                context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                context.DrawImage(source, new Rect(0, 0, width, height));
            }
            // Rendering at 96 DPI makes device-independent units equal pixels, so the bitmap is
            // exactly width×height.
            var resized = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            resized.Render(drawing); resized.Freeze();
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(resized));
            using var buffer = new MemoryStream();
            encoder.Save(buffer);
            // 1,048,576 bytes is 1 MiB, the same limit DecodePicture enforces on received
            // pictures.
            if (buffer.Length > 1048576) continue;
            // Strips characters not allowed in file names, keeps at most 100, and trims; an empty
            // result becomes "Picture", and ".jpg" is always appended.
            var safeName = new string(name.Where(character => !Path.GetInvalidFileNameChars().Contains(character)).Take(100).ToArray()).Trim();
            return new PictureDraft((safeName.Length == 0 ? "Picture" : safeName) + ".jpg", Convert.ToBase64String(buffer.ToArray()), resized);
        }
        // Reached only when even the 640-pixel version is over 1 MiB.
        throw new IOException("This picture could not be reduced to the chat size limit.");
    }

    private FrameworkElement PictureMessage(ChatMessage message)
    {
        var picture = message.Picture!;
        var edge = Math.Max(120, Math.Min(360, ChatPanel.ActualWidth - 180));
        // Same sizing rule as attachment previews, but with a 270-unit height cap instead of 250.
        var scale = Math.Min(1.0, Math.Min(edge / picture.Width, 270.0 / picture.Height));
        var image = new Image { Width = picture.Width * scale, Height = picture.Height * scale,
            Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        var content = new StackPanel();
        content.Children.Add(image);
        content.Children.Add(new TextBlock { Text = picture.Name + " · open picture", FontSize = 10, Foreground = Muted,
            Margin = new Thickness(0, 5, 0, 3), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 320 });
        var button = new Button { Content = content, Padding = new Thickness(0), Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(button, "Open chat picture " + picture.Name);
        button.Click += OpenChatPictureHandler(message, picture);
        LoadPictureThumbnail(message, image, pictureRenderVersion);
        return button;
    }

    /// <summary>
    /// The conversation id is the group when one is set, otherwise the other party: the recipient
    /// if this user sent the message, the sender if not.
    /// </summary>
    private Task<JsonElement> FetchPicture(ChatMessage message) => bridge.CallAsync("chatImage", new
    {
        id = !string.IsNullOrEmpty(message.GroupId) ? message.GroupId : message.From == OwnId ? message.To : message.From,
        messageId = message.Id, sender = message.From
    });

    /// <summary>
    /// Fire-and-forget loader. It waits for a pictureLoads permit, then checks that the window is
    /// not closing and the render version is unchanged, both before fetching and again before
    /// assigning the image.
    /// </summary>
    private async Task LoadPictureThumbnail(ChatMessage message, Image image, int version)
    {
        await pictureLoads.WaitAsync();
        try
        {
            if (closing || version != pictureRenderVersion) return;
            if (!pictureCache.TryGetValue(message.Picture!.Hash, out var source))
            {
                source = DecodePicture(S(await FetchPicture(message), "data"), 400);
                // At 64 entries one entry is dropped, the first key the dictionary enumerates,
                // before the new hash is stored.
                if (pictureCache.Count >= 64) pictureCache.Remove(pictureCache.Keys.First());
                pictureCache[message.Picture.Hash] = source;
            }
            if (!closing && version == pictureRenderVersion) image.Source = source;
        }
        catch (Exception error) { image.ToolTip = "Picture unavailable: " + error.Message; }
        finally { pictureLoads.Release(); }
    }

    /// <summary>
    /// Decodes base64 picture data. It rejects payloads over 1 MiB or sides over 1600 pixels, and
    /// shrinks the longer side to at most edge, so 1600×900 at edge 400 decodes as 400×225.
    /// </summary>
    private static BitmapSource DecodePicture(string data, int edge)
    {
        var bytes = Convert.FromBase64String(data);
        if (bytes.Length > 1048576) throw new IOException("Chat picture exceeds the size limit.");
        using var stream = new MemoryStream(bytes);
        // DelayCreation reads the header for the dimensions without decoding pixels, so oversized
        // images are refused cheaply.
        var metadata = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        if (metadata.PixelWidth > 1600 || metadata.PixelHeight > 1600)
            throw new IOException("Chat picture exceeds the dimension limit.");
        // The metadata read moved the stream, so it is rewound before BitmapImage reads it.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads all pixels during EndInit, which lets the stream be disposed when the
        // method returns; Freeze lets the image be shared from the cache.
        image.CacheOption = BitmapCacheOption.OnLoad;
        if (metadata.PixelWidth >= metadata.PixelHeight) image.DecodePixelWidth = Math.Min(edge, metadata.PixelWidth);
        else image.DecodePixelHeight = Math.Min(edge, metadata.PixelHeight);
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Async void event handler, so every failure from ShowForums is caught here and shown as a
    /// notification.
    /// </summary>
    private async void Forums_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireReady()) return;
        try { await ShowForums(); }
        catch (Exception error) { Notify(error.Message, true); }
    }

    /// <summary>
    /// Opens the forum page, records the current forumVersion as the baseline for RefreshForumPage,
    /// and returns the current generation for callers to check later through ForumCurrent.
    /// </summary>
    private int ForumPage(string title, string description)
    {
        OpenMainPage(title, description);
        showingForums = true;
        forumVersion = N(state, "forumVersion");
        return forumGeneration;
    }

    /// <summary>
    /// After an await, a page builder compares its generation with this to learn whether the user
    /// has since left or reopened the forums.
    /// </summary>
    private bool ForumCurrent(int generation) => showingForums && generation == forumGeneration;

    /// <summary>
    /// Assumes the page's first two children are the title and description TextBlocks; the casts
    /// throw if they are not.
    /// </summary>
    private void ForumHeading(string title, string description)
    {
        ((TextBlock)ProfilePageContent.Children[0]).Text = title;
        ((TextBlock)ProfilePageContent.Children[1]).Text = description;
    }

    /// <summary>
    /// Reloads only while the forums are shown, a reload callback exists, and the state's
    /// forumVersion differs from the recorded one.
    /// </summary>
    private async Task RefreshForumPage()
    {
        if (!showingForums || forumReload is null || forumVersion == N(state, "forumVersion"))
            return;
        // Skips the reload while the user is typing in a text box on the page, so a rebuild never
        // takes away their focus.
        if (Keyboard.FocusedElement is TextBox focused && ProfilePageContent.IsAncestorOf(focused))
            return;
        // The scroll offset is saved before forumReload rebuilds the content and restored
        // afterward.
        var offset = ProfilePageScroll.VerticalOffset;
        await forumReload();
        ProfilePageScroll.ScrollToVerticalOffset(offset);
    }

    /// <summary>
    /// Appends an empty WrapPanel at the current end of the page and returns it for the caller to
    /// fill with buttons.
    /// </summary>
    private WrapPanel ForumActions()
    {
        var actions = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        ProfilePageContent.Children.Add(actions);
        return actions;
    }

    private void ForumNote(string text)
    {
        var note = Text(text, 12, Muted);
        note.Margin = new Thickness(0, 8, 0, 16);
        ProfilePageContent.Children.Add(note);
    }

    private void ForumCategory(string title)
    {
        var children = ProfilePageContent.Children;
        children.Add(new Border
        {
            Background = Brush("#263C39"), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(14, 9, 14, 9), Margin = new Thickness(0, 18, 0, 6),
            Child = Text(title.ToUpperInvariant(), 12, Accent)
        });
    }

    /// <summary>
    /// Builds a clickable three-column row: a title and description in the stretching column, a
    /// count in 70 units, and latest activity in 125.
    /// </summary>
    private void ForumRow(string title, string description, string count, string activity, Func<Task> action)
    {
        var content = new Grid();
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(70) });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(125) });

        var main = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        var heading = Text(title, 15, Accent);
        heading.FontWeight = FontWeights.SemiBold;
        main.Children.Add(heading);
        var summary = Text(description, 11, Muted);
        summary.Margin = new Thickness(0, 7, 0, 0);
        main.Children.Add(summary);
        content.Children.Add(main);

        var topicCount = Text(count, 11, Muted);
        topicCount.TextAlignment = TextAlignment.Center;
        topicCount.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(topicCount, 1);
        content.Children.Add(topicCount);
        var last = Text(activity, 11, Muted);
        last.Margin = new Thickness(12, 0, 0, 0);
        last.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(last, 2);
        content.Children.Add(last);

        var row = new Button
        {
            Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 5), Background = Brush("#1C283A"),
            BorderBrush = Brush("#344154"), BorderThickness = new Thickness(1)
        };
        // Automation must expose the community, not inventory anonymous cells.
        AutomationProperties.SetName(row, title);
        // The row is disabled while its action runs, which blocks repeat clicks; failures are
        // notified, and it is re-enabled in finally even on error.
        row.Click += async (_, _) =>
        {
            row.IsEnabled = false;
            try { await action(); }
            catch (Exception error) { Notify(error.Message, true); }
            finally { row.IsEnabled = true; }
        };
        ProfilePageContent.Children.Add(row);
    }

    /// <summary>
    /// Null or unparseable values yield an empty string; valid ones are shown in local time as
    /// short month, day, and 12-hour time.
    /// </summary>
    private static string ForumDate(string? value) =>
        DateTimeOffset.TryParse(value, out var date) ? date.ToLocalTime().ToString("MMM d · h:mm tt") : "";

    /// <summary>
    /// Only the "owner" and "admin" roles count as forum administrators.
    /// </summary>
    private static bool ForumAdmin(JsonElement group)
    {
        var role = S(group, "role");
        return role is "owner" or "admin";
    }

    /// <summary>
    /// Any unlisted or empty membership state is shown as "Not joined".
    /// </summary>
    private static string ForumState(string state) => state switch
    {
        "joined" => "Joined", "pending" => "Awaiting approval", "waiting" => "Waiting for an administrator",
        "left" => "Membership ended", "banned" => "Banned",
        "declined" => "Request declined", _ => "Not joined"
    };

    /// <summary>
    /// Restores any saved draft for the key, otherwise uses initial, and saves each edit, so text
    /// survives when the page is rebuilt.
    /// </summary>
    private TextBox ForumField(string key, string label, string initial, int maximum, bool multiline = false)
    {
        var field = PageField(label, forumDrafts.GetValueOrDefault(key, initial), maximum, multiline);
        field.TextChanged += (_, _) => forumDrafts[key] = field.Text;
        return field;
    }

    private void ClearForumDraft(string prefix)
    {
        // Matching keys are copied with ToList first because removing from forumDrafts while
        // enumerating its keys would throw.
        foreach (var key in forumDrafts.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            forumDrafts.Remove(key);
    }
}
