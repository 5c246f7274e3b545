/*
 * Part of the main window that hands engine events to the UI thread while capping how much
 * call-media data waits in that queue. It also opens the add-contact dialog, which shows your own
 * invite for copying and sends a friend's pasted invite as a contact request before refreshing. It
 * filters feed posts by the chosen audience and declares small records for file and picture drafts
 * and attachments.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Web.WebView2.Core;

namespace PeerChat;

public partial class MainWindow : Window
{
    private static readonly Brush Ink = Brush("#F0F3F8"), Muted = Brush("#99A6BA"), Accent = Brush("#B3EFCF");

    private void EngineEvent(string name, JsonElement data)
    {
        // Only call-media events are counted, using the length of their raw JSON text.
        var mediaBytes = name == "call-media" ? data.GetRawText().Length : 0;
        // If the queued total would pass 524288, the add is undone and the event dropped; for
        // example, 500000 already queued plus 30000 gives 530000, so it is dropped.
        if (mediaBytes > 0 && Interlocked.Add(ref queuedMediaBytes, mediaBytes) > 524288)
        {
            Interlocked.Add(ref queuedMediaBytes, -mediaBytes);
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            // The size is released when the event runs, so the cap counts only events still
            // waiting.
            if (mediaBytes > 0) Interlocked.Add(ref queuedMediaBytes, -mediaBytes);
            OnEngineEvent(name, data);
        });
    }

    private void AddContact_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireReady()) return;
        OpenDialog("Add contact", "Send your invite to a friend and paste theirs here. They receive a contact request; you can chat after they accept.");
        Field("Your invite", S(state, "invite"), true, true);
        DialogButton("Copy invite", () => { Clipboard.SetText(S(state, "invite")); Notify("Invite copied."); return Task.CompletedTask; }, false);
        var invite = Field("Friend’s invite", "", true);
        DialogButton("Add contact", async () =>
        {
            await bridge.CallAsync("requestContact", new { invite = invite.Text.Trim() });
            CloseDialog();
            await RefreshAsync();
            Notify("Contact request sent. You can chat directly after they accept.");
        }, true);
        invite.Focus();
    }

    /// <summary>
    /// Any audience other than "public" shows every post; the "public" audience shows only posts
    /// whose visibility is "public".
    /// </summary>
    private bool VisibleFeedPost(JsonElement post) =>
        feedAudience != "public" || S(post, "visibility") == "public";

    private sealed record FileDraft(string Path, string Name, long Bytes, PictureDraft? Thumbnail);
    private sealed record FileAttachment(string Id, string Name, long Bytes);
    private sealed record ChatPicture(string Name, string Type, string Hash, int Width, int Height);
    private sealed record PictureDraft(string Name, string Data, BitmapSource Preview);
}
