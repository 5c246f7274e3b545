/*
 * Runs the main window's chat-picture and forum actions. Handlers that change something send a
 * named call through the bridge, then redraw the view they came from: a topic page, a section or
 * the forum. Topic pages hold 30 replies, so page offsets move in steps of 30. Moderation, reply
 * and section saves read their current values from JSON elements, and drafts kept in forumDrafts
 * are cleared once a save or reply goes through. Kick and ban hand their action to ForumConfirm
 * instead of running it right away.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace PeerChat;

public partial class MainWindow
{
    /// <summary>
    /// Asks the bridge to pause the post's video, then awaits RefreshAsync so the display shows the
    /// change.
    /// </summary>
    private async Task PausePostVideoAsync(string postId)
    {
        await bridge.CallAsync("pausePostVideo", new { postId });
        await RefreshAsync();
    }

    // Disables the button while its action runs and reports any failure.
    private void BindAsyncButton(Button button, Func<Task> action)
    {
        button.Click += async (_, _) =>
        {
            // Disabling the button first stops a second click from starting the action again while
            // it awaits. The finally block turns it back on, even after a failure.
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception ex) { Notify(ex.Message, true); }
            finally { button.IsEnabled = true; }
        };
    }

    private RoutedEventHandler OpenChatPictureHandler(ChatMessage message, ChatPicture picture)
    {
        // The returned handler is async void, so this catch is what turns a fetch or decode
        // failure into a notification instead of letting it escape the event.
        return async (_, _) =>
        {
            try
            {
                // The base64 string is kept so the same data is both decoded for display and
                // written to disk by the save button.
                string data = S(await FetchPicture(message), "data");
                OpenDialog(picture.Name, "A private picture from this conversation.");
                DialogContent.Children.Add(new Image
                {
                    Source = DecodePicture(data, 1600),
                    MaxHeight = 360,
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(0, 0, 0, 14)
                });
                DialogButton("Save picture", () =>
                {
                    var save = new SaveFileDialog
                    {
                        FileName = picture.Name,
                        Filter = picture.Type == "image/png" ? "PNG picture|*.png" : "JPEG picture|*.jpg",
                        AddExtension = true
                    };
                    // ShowDialog returns a nullable bool, so a cancel or a null result writes
                    // nothing.
                    if (save.ShowDialog(this) == true)
                        File.WriteAllBytes(save.FileName, Convert.FromBase64String(data));
                    return Task.CompletedTask;
                }, false);
                DialogButton("Close picture", () =>
                {
                    CloseDialog();
                    return Task.CompletedTask;
                }, true);
            }
            catch (Exception ex) { Notify(ex.Message, true); }
        };
    }

    private Task ReopenForumTopic(string id, string topicId, int offset) =>
        ShowForumTopic(id, topicId, offset);

    private Task ReturnToForumSection(string id, string section) =>
        ShowForumSection(id, section, 0);

    /// <summary>
    /// Clamped at zero: from offset 20, the previous page is 0, not -10.
    /// </summary>
    private Task ShowPreviousForumTopicPage(string id, string topicId, int offset) =>
        ShowForumTopic(id, topicId, Math.Max(0, offset - 30));

    private Task ShowNextForumTopicPage(string id, string topicId, int offset) =>
        ShowForumTopic(id, topicId, offset + 30);

    private async Task RefreshForumTopicAsync(string id, string topicId, int offset)
    {
        // The refresh call carries no payload, and the topic is redrawn at the same offset
        // afterwards.
        await bridge.CallAsync("forumRefresh", null);
        await ShowForumTopic(id, topicId, offset);
    }

    private async Task ModerateForumTopicAsync(string id, string topicId, int offset,
        bool locked, bool pinned, bool hidden)
    {
        await bridge.CallAsync("forumAct", new
        {
            id,
            action = "moderate",
            payload = new { topicId, locked, pinned, hidden }
        });
        await ShowForumTopic(id, topicId, offset);
    }

    /// <summary>
    /// The moderate payload always carries all three flags, so each toggle flips one and resends
    /// the other two as read from the topic. For a pinned, unlocked topic, toggling the lock sends
    /// locked true, pinned true, hidden false.
    /// </summary>
    private Task ToggleForumTopicLock(string id, string topicId, int offset, JsonElement topic) =>
        ModerateForumTopicAsync(id, topicId, offset,
            !B(topic, "locked"), B(topic, "pinned"), B(topic, "hidden"));

    private Task ToggleForumTopicPin(string id, string topicId, int offset, JsonElement topic) =>
        ModerateForumTopicAsync(id, topicId, offset,
            B(topic, "locked"), !B(topic, "pinned"), B(topic, "hidden"));

    private Task ToggleForumTopicHidden(string id, string topicId, int offset, JsonElement topic) =>
        ModerateForumTopicAsync(id, topicId, offset,
            B(topic, "locked"), B(topic, "pinned"), !B(topic, "hidden"));

    /// <summary>
    /// True only when the element's id matches the section and its locked flag is set.
    /// </summary>
    private static bool IsForumSectionLocked(JsonElement s, string section) =>
        S(s, "id") == section && B(s, "locked");

    private async Task PostForumReplyAsync(string id, string topicId, JsonElement topic,
        TextBox reply, string key)
    {
        await bridge.CallAsync("forumAct", new
        {
            id,
            action = "reply",
            payload = new { topicId, body = reply.Text }
        });
        // The draft is removed only after the bridge call returns, so a failed post keeps the
        // typed text.
        forumDrafts.Remove(key);
        // replyCount is read from before posting, so it equals the new reply's zero-based index.
        // Integer division finds its page: 59 gives 59/30*30 = 30, and 65 gives 60.
        await ShowForumTopic(id, topicId, N(topic, "replyCount") / 30 * 30);
    }

    private static string ForumSectionValue(JsonElement? existing, string key, string fallback = "")
    {
        // The fallback is used only when there is no existing element, that is, for a new section.
        if (existing.HasValue) return S(existing.Value, key);
        return fallback;
    }

    private void BindForumSectionLockDraft(CheckBox locked, string prefix)
    {
        // Records the checkbox state as yes or no under the prefix plus locked.
        locked.Checked += (_, _) => forumDrafts[prefix + "locked"] = "yes";
        locked.Unchecked += (_, _) => forumDrafts[prefix + "locked"] = "no";
    }

    private async Task SaveForumSectionAsync(string id, string prefix, string sectionId,
        TextBox name, TextBox description, TextBox category, CheckBox locked,
        JsonElement? existing, JsonElement group)
    {
        // An existing section keeps its order. A new one gets the group's current section count,
        // so with 3 sections it is sent with order 3, after the last.
        int order = existing.HasValue
            ? N(existing.Value, "order")
            : group.GetProperty("sections").GetArrayLength();
        await bridge.CallAsync("forumAct", new
        {
            id,
            action = "section",
            payload = new
            {
                sectionId,
                name = name.Text,
                description = description.Text,
                category = category.Text,
                locked = locked.IsChecked.GetValueOrDefault(),
                order
            }
        });
        ClearForumDraft(prefix);
        await ShowForum(id);
    }

    private Task CancelForumSectionEditor(string id) => ShowForum(id);

    private Task OpenForumAdministration(string id) => ShowForumAdministration(id);

    private Task ReturnToForum(string id) => ShowForum(id);

    private Task OpenNewForumSection(string id) => ShowForumSectionEditor(id, null);

    private Task OpenForumSettings(string id) => ShowForumSettings(id);

    /// <summary>
    /// The category is compared directly with the member's state string.
    /// </summary>
    private static bool IsForumMemberInCategory(JsonElement member, string category) =>
        S(member, "state") == category;

    private Task ApproveForumMember(string id, string target) =>
        ActOnForumMember(id, target, "approve");

    private Task DeclineForumMember(string id, string target) =>
        ActOnForumMember(id, target, "decline");

    private Task ConfirmKickForumMember(string id, string target, string name)
    {
        // The kick runs only through the callback given to ForumConfirm, so this method returns a
        // completed task at once.
        ForumConfirm("Kick " + name + "?",
            "They can request to join again. Existing downloaded history remains on their device.",
            "Kick member",
            () => ActOnForumMember(id, target, "kick"));
        return Task.CompletedTask;
    }

    private Task ConfirmBanForumMember(string id, string target, string name)
    {
        ForumConfirm("Ban " + name + "?",
            "This identity cannot rejoin until an administrator lifts the ban. Existing downloaded history remains on their device.",
            "Ban member",
            () => ActOnForumMember(id, target, "ban"));
        return Task.CompletedTask;
    }

    private Task UnbanForumMember(string id, string target) =>
        ActOnForumMember(id, target, "unban");
}
