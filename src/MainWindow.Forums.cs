/*
 * Builds the forum pages of the main window: the group list, create and join forms, a group's
 * sections, a section's topic list, a topic's messages, the section editor, administration and
 * owner settings. Each loading page gets a generation number from ForumPage, awaits
 * bridge.CallAsync, and then drops its result through ForumCurrent if another page started
 * meanwhile. A page that finishes loading stores a lambda that redraws itself in forumReload. Text
 * and checkbox input is kept under string keys in forumDrafts, and each page passes its key prefix
 * to ClearForumDraft only after its bridge call returns.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PeerChat;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the group list from the bridge and draws one row per group, with create, join and
    /// refresh actions above the rows.
    /// </summary>
    private async Task ShowForums()
    {
        int generation = ForumPage("Groups", "Communities with sections, topics and replies. Members share hosting and keep local copies of their discussions.");
        JsonElement groups = await bridge.CallAsync("forums");
        // The await lets the user open another page. A stale generation means that page now owns
        // ProfilePageContent, so this load stops drawing.
        if (!ForumCurrent(generation)) return;
        // forumReload is set only after the staleness check, so an abandoned load never takes over
        // the reload slot of the page that replaced it.
        forumReload = ShowForums;
        WrapPanel actions = ForumActions();
        // PageButton takes a Task-returning callback. The synchronous page builders are wrapped
        // and return Task.CompletedTask.
        PageButton("Create group", () => { ShowForumCreate(); return Task.CompletedTask; }, true, actions);
        PageButton("Join with a link", () => { ShowForumJoin(); return Task.CompletedTask; }, false, actions);
        // Refresh asks the bridge to resync first, then redraws the list from the updated data.
        PageButton("Refresh", async () => { await bridge.CallAsync("forumRefresh"); await ShowForums(); }, false, actions);
        // An empty array shows guidance under the heading instead of rows, and returns early.
        if (groups.GetArrayLength() == 0)
        {
            ForumCategory("Your communities");
            ForumNote("Start a group for your community, or paste a group invite. Choose categories and sections, then let members start discussions.");
            return;
        }
        ForumCategory("Your communities");
        foreach (JsonElement group in groups.EnumerateArray())
        {
            // The id is read inside the loop body, so each row's click handler opens its own group
            // and not the last one.
            string id = S(group, "id");
            string state = ForumState(S(group, "state"));
            // The join-request count is added only when it is above zero and the local user is an
            // admin. With pendingCount 3 the last column reads the state text plus "\n3 join
            // requests". For other users it reads the state text alone.
            ForumRow(S(group, "name"), S(group, "description"), $"{N(group, "memberCount")} members\n{N(group, "topicCount")} topics", state + (N(group, "pendingCount") > 0 && ForumAdmin(group) ? $"\n{N(group, "pendingCount")} join requests" : ""), () => ShowForum(id));
        }
    }

    /// <summary>
    /// Creating a group requires a saved profile. With Revision below 1 the profile editor opens
    /// instead of the form.
    /// </summary>
    private void ShowForumCreate()
    {
        if (ownProfile.Revision < 1)
        {
            ShowProfileEditor();
            return;
        }
        ForumPage("Create a group", "You become the owner. Appoint other administrators after they join; every member can host a copy and share discussions.");
        TextBox name = ForumField("create-forum:name", "Group name", "", 80, false);
        TextBox description = ForumField("create-forum:description", "Description", "", 1000, true);
        // The checkbox starts from the saved draft value. With no draft it defaults to "yes", so
        // approval is on for a new group.
        CheckBox approval = new()
        {
            Content = "An administrator must approve new members",
            IsChecked = forumDrafts.GetValueOrDefault("create-forum:approval", "yes") == "yes",
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 15),
        };
        // Each toggle writes the draft at once, so the choice survives leaving and reopening the
        // form.
        approval.Checked += (_, _) => forumDrafts["create-forum:approval"] = "yes";
        approval.Unchecked += (_, _) => forumDrafts["create-forum:approval"] = "no";
        ProfilePageContent.Children.Add(approval);
        ForumNote("Unchecked: anyone with the group link can join when an administrator is online. Discussions are shared only with joined members.");
        WrapPanel actions = ForumActions();
        PageButton("Create group", async () =>
        {
            // A checked box sends joinPolicy "approval", and anything else sends "open". The reply
            // must carry the new group's id.
            JsonElement created = await bridge.CallAsync("forumCreate", new
            {
                name = name.Text,
                description = description.Text,
                joinPolicy = approval.IsChecked == true ? "approval" : "open"
            });
            // If CallAsync throws, this line is not reached and the typed name and description
            // stay in the drafts.
            ClearForumDraft("create-forum:");
            // Opens the newly created group using the id returned by forumCreate.
            await ShowForum(S(created, "id"));
        }, true, actions);
        PageButton("Back to groups", ShowForums, false, actions);
        name.Focus();
    }

    /// <summary>
    /// Uses the same profile gate as the create form. Joining needs a saved profile (Revision of at
    /// least 1).
    /// </summary>
    private void ShowForumJoin()
    {
        if (ownProfile.Revision < 1)
        {
            ShowProfileEditor();
            return;
        }
        ForumPage("Join a group", "Paste a forum group invite from a member. Your name and connection routes will be shared with the group, and this computer will help host discussions.");
        TextBox link = ForumField("join-forum:link", "Group invite link", "", 48000, true);
        ForumNote("A member must be reachable to open the link. New membership waits for an administrator; approval may also be required.");
        // These buttons get no actions panel, so they use PageButton's default placement.
        PageButton("Request to join", async () =>
        {
            JsonElement joined = await bridge.CallAsync("forumJoin", new { invite = link.Text });
            // Only the single link key is removed here, since this form has no other draft fields.
            forumDrafts.Remove("join-forum:link");
            await ShowForum(S(joined, "id"));
        }, true);
        PageButton("Back to groups", ShowForums);
        link.Focus();
    }

    /// <summary>
    /// Shows one group: heading, navigation, membership actions, a status note, and the sections
    /// grouped under category headers.
    /// </summary>
    private async Task ShowForum(string id)
    {
        int generation = ForumPage("Group", "Loading saved discussions…");
        JsonElement group = await bridge.CallAsync("forumDetails", new { id });
        if (!ForumCurrent(generation)) return;
        ForumHeading(S(group, "name"), S(group, "description"));
        forumReload = () => ShowForum(id);
        WrapPanel actions = ForumActions();
        PageButton("All groups", ShowForums, false, actions);
        PageButton("Refresh", async () => { await bridge.CallAsync("forumRefresh"); await ShowForum(id); }, false, actions);
        // Invite, administration and leave actions are offered only to joined members.
        if (S(group, "state") == "joined")
        {
            PageButton("Copy invite", async () =>
            {
                JsonElement invite = await bridge.CallAsync("forumInvite", new { id });
                // A null string from the invite call is copied as an empty string.
                Clipboard.SetText(invite.GetString() ?? "");
                Notify("Group invite copied. Members can use it to find available hosts.");
            }, false, actions);
            // Admins get Administration instead of Leave group, so this page never offers an admin
            // a way to leave.
            if (ForumAdmin(group)) PageButton("Administration", () => ShowForumAdministration(id), false, actions);
            else PageButton("Leave group", () =>
            {
                // The button only opens a confirmation dialog and returns at once. The leave call
                // runs later, from the dialog's confirm button.
                ForumConfirm("Leave this group?", "You stop posting and sharing new discussions. Saved discussions stay on this device.", "Leave group", async () =>
                {
                    await bridge.CallAsync("forumAct", new { id, action = "leave" });
                    await ShowForum(id);
                });
                return Task.CompletedTask;
            }, false, actions);
        }
        else if (S(group, "state") is "left" or "declined" or "none")
            PageButton("Request to rejoin", async () => { await bridge.CallAsync("forumRejoin", new { id }); await ShowForum(id); }, false, actions);
        // One status line joins the state, member count and topic count. A replica count is added
        // for joined members, and the sync message only when it is not empty.
        ForumNote($"{ForumState(S(group, "state"))} · {N(group, "memberCount")} members · {N(group, "topicCount")} topics" +
            (S(group, "state") == "joined" ? $"\nThis computer stores a copy. Synced recently with {N(group, "replicas")} other member(s)." : "") +
            (S(group, "syncMessage").Length > 0 ? "\n" + S(group, "syncMessage") : ""));
        if (S(group, "state") is "pending" or "waiting")
            ForumNote("Your request will synchronize while Peer Chat is open. Discussions appear after you are admitted.");
        // Tracks the last category printed so a header is drawn once for each run of sections with
        // the same category.
        string category = "";
        // Sorting by category and then by order keeps each category together. Categories "Help",
        // "Community", "Help" give two headers: Community, then Help with both Help sections under
        // it.
        foreach (JsonElement section in group.GetProperty("sections").EnumerateArray().OrderBy(s => S(s, "category")).ThenBy(s => N(s, "order")))
        {
            if (category != S(section, "category"))
            {
                category = S(section, "category");
                ForumCategory(category);
            }
            string sectionId = S(section, "id");
            // A section with no discussions has a non-object "latest", and the last column then
            // shows "No discussions yet".
            JsonElement latest = section.GetProperty("latest");
            ForumRow(S(section, "name") + (B(section, "locked") ? " · locked" : ""), S(section, "description"),
                $"{N(section, "topicCount")} topics\n{N(section, "replyCount")} replies",
                latest.ValueKind == JsonValueKind.Object ? $"{S(latest, "name")}\n{ForumDate(S(latest, "createdAt"))}" : "No discussions yet",
                () => ShowForumSection(id, sectionId));
        }
        // Only admins get the button that opens a blank section editor.
        if (ForumAdmin(group)) PageButton("Add section", () => ShowForumSectionEditor(id), true);
    }

    /// <summary>
    /// Shows one page of topics in a section. Offset is the index of the first topic, and pages
    /// hold 30 topics.
    /// </summary>
    private async Task ShowForumSection(string id, string sectionId, int offset = 0)
    {
        int generation = ForumPage("Section", "Loading topics…");
        JsonElement group = await bridge.CallAsync("forumDetails", new { id });
        // Both requests finish before the staleness check, so a stale page discards the group and
        // the topics together.
        JsonElement page = await bridge.CallAsync("forumTopics", new { id, section = sectionId, offset });
        if (!ForumCurrent(generation)) return;
        // The section must still be in the group's list. First throws when no section has this id.
        JsonElement section = group.GetProperty("sections").EnumerateArray().First(s => S(s, "id") == sectionId);
        ForumHeading(S(section, "name"), S(group, "name") + "  /  " + S(section, "category") + "\n" + S(section, "description"));
        forumReload = () => ShowForumSection(id, sectionId, offset);
        WrapPanel actions = ForumActions();
        PageButton("Back to group", () => ShowForum(id), false, actions);
        // New topics are allowed for joined members when the section is unlocked. Admins may also
        // post in locked sections.
        if (S(group, "state") == "joined" && (!B(section, "locked") || ForumAdmin(group)))
            PageButton("New topic", () => { ShowForumTopicComposer(id, sectionId, S(section, "name")); return Task.CompletedTask; }, true, actions);
        if (ForumAdmin(group))
            PageButton("Edit section", () => ShowForumSectionEditor(id, section), false, actions);
        // The header shows the section's full topic total, not the count on this page.
        ForumCategory($"Discussions · {N(page, "total")} topics");
        foreach (JsonElement topic in page.GetProperty("items").EnumerateArray())
        {
            string topicId = S(topic, "id");
            JsonElement last = topic.GetProperty("last");
            // Pinned, locked and hidden flags become text prefixes, in that order, before the
            // title.
            string marks = (B(topic, "pinned") ? "Pinned · " : "") + (B(topic, "locked") ? "Locked · " : "") + (B(topic, "hidden") ? "Hidden · " : "");
            ForumRow(marks + S(topic, "title"), "Started by " + S(topic, "name"), $"{N(topic, "replyCount")}\nreplies", $"{S(last, "name")}\n{ForumDate(S(last, "createdAt"))}", () => ShowForumTopic(id, topicId));
        }
        // The empty-section note depends on the lock, because only admins can post in a locked
        // section.
        if (N(page, "total") == 0) ForumNote(B(section, "locked") ? "This section is locked. Administrators can start discussions here." : "No topics yet. Start the first discussion in this section.");
        WrapPanel pager = ForumActions();
        // Previous steps back 30 and clamps at zero. Offset 45 goes to 15, and offset 20 goes to
        // 0.
        if (offset > 0) PageButton("Previous topics", () => ShowForumSection(id, sectionId, Math.Max(0, offset - 30)), false, pager);
        // More appears only while topics remain after this page. With offset 30 and total 75, 60 <
        // 75 shows the button. With total 60 it does not.
        if (offset + 30 < N(page, "total")) PageButton("More topics", () => ShowForumSection(id, sectionId, offset + 30), false, pager);
    }

    /// <summary>
    /// Form for a new topic. Drafts are keyed by group, section and "topic", so each section keeps
    /// its own unfinished topic.
    /// </summary>
    private void ShowForumTopicComposer(string id, string section, string name)
    {
        ForumPage("New topic", name + " · Start a discussion for the group.");
        string prefix = id + ":" + section + ":topic:";
        TextBox title = ForumField(prefix + "title", "Topic title", "", 160, false);
        TextBox body = ForumField(prefix + "body", "Message", "", 16000, true);
        PageButton("Post topic", async () =>
        {
            // The topic is sent as a "topic" forumAct with section, title and text. The reply's id
            // is used to open the new discussion.
            JsonElement topic = await bridge.CallAsync("forumAct", new
            {
                id,
                action = "topic",
                payload = new
                {
                    section,
                    title = title.Text,
                    text = body.Text,
                }
            });
            // Drafts are cleared only after the post succeeds, so a failed call keeps the typed
            // text.
            ClearForumDraft(prefix);
            await ShowForumTopic(id, S(topic, "id"));
        }, true);
        PageButton("Back to section", () => ShowForumSection(id, section), false);
        title.Focus();
    }

    /// <summary>
    /// Appends one message card to the page: a header line with author and date, then the body.
    /// original adds a "Topic author" tag, used for the opening post.
    /// </summary>
    private void ForumMessage(string name, string when, string body, bool original = false)
    {
        StackPanel item = new();
        item.Children.Add(Text(name + "  ·  " + ForumDate(when) + (original ? "  ·  Topic author" : ""), 12, Accent));
        TextBlock text = Text(body, 14, null);
        text.Margin = new Thickness(0, 14, 0, 0);
        item.Children.Add(text);
        ProfilePageContent.Children.Add(new Border
        {
            Background = Brush("#1C283A"),
            BorderBrush = Brush("#344154"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 10),
            Child = item
        });
    }

    /// <summary>
    /// Shows a topic's opening post and one page of replies, with admin moderation buttons and,
    /// when allowed, a reply box. Offset counts replies in steps of 30.
    /// </summary>
    private async Task ShowForumTopic(string id, string topicId, int offset = 0)
    {
        int generation = ForumPage("Discussion", "Loading saved messages…");
        JsonElement group = await bridge.CallAsync("forumDetails", new { id });
        JsonElement topic = await bridge.CallAsync("forumTopic", new { id, topic = topicId, offset });
        if (!ForumCurrent(generation)) return;
        // The topic's section id is needed for the back button and for checking whether the
        // section blocks replies.
        string section = S(topic, "section");
        ForumHeading(S(topic, "title"), S(group, "name") + " · " + N(topic, "replyCount") + " replies");
        forumReload = () => ShowForumTopic(id, topicId, offset);
        WrapPanel actions = ForumActions();
        PageButton("Back to section", () => ShowForumSection(id, section), false, actions);
        PageButton("Refresh replies", () => ShowForumTopic(id, topicId, offset), false, actions);
        if (ForumAdmin(group))
        {
            // Lock, Pin and Hide each send the opposite of the flag as it was when the page was
            // drawn, then redraw this page at the same offset.
            PageButton(B(topic, "locked") ? "Unlock topic" : "Lock topic", async () =>
            {
                await bridge.CallAsync("forumAct", new { id, action = "topicLock", topic = topicId, flag = !B(topic, "locked") });
                await ShowForumTopic(id, topicId, offset);
            }, false, actions);
            PageButton(B(topic, "pinned") ? "Unpin topic" : "Pin topic", async () =>
            {
                await bridge.CallAsync("forumAct", new { id, action = "topicPin", topic = topicId, flag = !B(topic, "pinned") });
                await ShowForumTopic(id, topicId, offset);
            }, false, actions);
            PageButton(B(topic, "hidden") ? "Restore topic" : "Hide topic", async () =>
            {
                // Hiding is sent with an empty reason string.
                await bridge.CallAsync("forumAct", new { id, action = "topicHide", topic = topicId, flag = !B(topic, "hidden"), reason = "" });
                await ShowForumTopic(id, topicId, offset);
            }, false, actions);
        }
        // The opening post comes from the topic itself and is drawn before the replies of the
        // current page.
        ForumMessage(S(topic, "name"), S(topic, "createdAt"), S(topic, "text"), true);
        foreach (JsonElement reply in topic.GetProperty("replies").EnumerateArray())
        {
            ForumMessage(S(reply, "name"), S(reply, "createdAt"), S(reply, "text"));
        }
        WrapPanel pager = ForumActions();
        if (offset > 0) PageButton("Previous replies", () => ShowForumTopic(id, topicId, Math.Max(0, offset - 30)), false, pager);
        // Reply paging uses replyCount in the same way topic paging uses total.
        if (offset + 30 < N(topic, "replyCount"))
            PageButton("More replies", () => ShowForumTopic(id, topicId, offset + 30), false, pager);
        // A section counts as locked for replies when it is either locked or hidden.
        bool sectionLocked = group.GetProperty("sections").EnumerateArray().Any(s => S(s, "id") == section && (B(s, "locked") || B(s, "hidden")));
        // Admins may reply anywhere. Other joined members need the topic to be neither locked nor
        // hidden and its section not locked.
        if (S(group, "state") == "joined" && (ForumAdmin(group) || (!B(topic, "locked") && !B(topic, "hidden") && !sectionLocked)))
        {
            // The reply draft is keyed by group and topic, so an unfinished reply is kept per
            // discussion.
            string key = id + ":" + topicId + ":reply";
            TextBox reply = ForumField(key, "Write a reply", "", 16000, true);
            PageButton("Post reply", async () =>
            {
                // The payload is built by UploadGroupPictures from the group id and an object
                // holding the reply text.
                await bridge.CallAsync("forumAct", new { id, action = "reply", topic = topicId, payload = UploadGroupPictures(id, new { text = reply.Text }) });
                ClearForumDraft(id + ":" + topicId + ":reply");
                // After posting, the page redraws with the default offset of 0, which is the first
                // page of replies.
                await ShowForumTopic(id, topicId);
            }, true);
        }
        else
            ForumNote(S(group, "state") == "joined" ? "This discussion is locked." : "Membership is required to post replies.");
    }

    /// <summary>
    /// Adds a section when existing is null, otherwise edits it. Drafts use the section id, or
    /// "new", so edits to different sections do not mix.
    /// </summary>
    private async Task ShowForumSectionEditor(string id, JsonElement? existing = null)
    {
        int generation = ForumPage(existing == null ? "Add section" : "Edit section", "Organize discussions into categories and sections. Locked sections accept posts from administrators only.");
        JsonElement group = await bridge.CallAsync("forumDetails", new { id });
        if (!ForumCurrent(generation)) return;
        string? sectionId = existing == null ? null : S(existing.Value, "id");
        string prefix = id + ":section:" + (sectionId ?? "new") + ":";
        // Field defaults come from the existing section. A new section starts with category
        // "Community" and empty name and description.
        TextBox category = ForumField(prefix + "category", "Category", ForumSectionValue(existing, "category", "Community"), 80, false);
        TextBox name = ForumField(prefix + "name", "Section name", ForumSectionValue(existing, "name", ""), 80, false);
        TextBox description = ForumField(prefix + "description", "Section description", ForumSectionValue(existing, "description", ""), 500, true);
        // A saved draft choice overrides the lock state of the existing section. A new section
        // starts unlocked.
        CheckBox locked = new()
        {
            Content = "Lock this section",
            IsChecked = forumDrafts.GetValueOrDefault(prefix + "locked", existing != null && B(existing.Value, "locked") ? "yes" : "no") == "yes",
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 15)
        };
        locked.Checked += (_, _) => forumDrafts[prefix + "locked"] = "yes";
        locked.Unchecked += (_, _) => forumDrafts[prefix + "locked"] = "no";
        ProfilePageContent.Children.Add(locked);
        PageButton("Save section", async () =>
        {
            // An edited section keeps its existing order value, and a new one is sent with order
            // 0.
            object payload = new { category = category.Text, name = name.Text, description = description.Text, order = existing == null ? 0 : N(existing.Value, "order"), locked = locked.IsChecked == true };
            // Without a section id the call is "sectionCreate". Otherwise it is "sectionEdit",
            // which also names the section.
            await bridge.CallAsync("forumAct", sectionId is null ? new { id, action = "sectionCreate", payload } : new { id, action = "sectionEdit", section = sectionId, payload });
            ClearForumDraft(prefix);
            await ShowForum(id);
        }, true);
        PageButton("Back to group", () => ShowForum(id));
        name.Focus();
    }

    /// <summary>
    /// Opens a dialog with a confirm button and a Cancel button. It returns immediately, and the
    /// given action runs only when the confirm button is clicked.
    /// </summary>
    private Task ForumConfirm(string title, string description, string label, Func<Task> action)
    {
        OpenDialog(title, description);
        // The dialog closes after the action finishes. If the action throws, CloseDialog is not
        // reached.
        DialogButton(label, async () => { await action(); CloseDialog(); }, true);
        DialogButton("Cancel", () => { CloseDialog(); return Task.CompletedTask; });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lists members grouped by state, with the actions each state allows. Moderation calls redraw
    /// this page once they return.
    /// </summary>
    private async Task ShowForumAdministration(string id)
    {
        int generation = ForumPage("Administration", "Loading members…");
        JsonElement group = await bridge.CallAsync("forumDetails", new { id });
        if (!ForumCurrent(generation)) return;
        ForumHeading("Administration", S(group, "name") + " · Manage sections and membership.");
        forumReload = () => ShowForumAdministration(id);
        WrapPanel actions = ForumActions();
        PageButton("Back to group", () => ShowForum(id), false, actions);
        PageButton("Add section", () => ShowForumSectionEditor(id), true, actions);
        // Only the owner can open group settings.
        if (S(group, "role") == "owner") PageButton("Group settings", () => ShowForumSettings(id), false, actions);
        ForumNote("Kick lets a person request to join again. Ban prevents this identity from rejoining until an administrator lifts it. Changes reach other copies when members reconnect.");
        // Member groups appear in this fixed order. A member whose state is not in the list is not
        // shown here.
        foreach (string category in new[] { "pending", "joined", "banned", "left", "declined" })
        {
            var members = group.GetProperty("members").EnumerateArray().Where(m => S(m, "state") == category).ToList();
            if (members.Count == 0) continue;
            // States "left" and "declined" share a label, such as "Past members · left".
            ForumCategory(category == "pending" ? "Join requests" : category == "joined" ? "Members" : category == "banned" ? "Banned members" : "Past members · " + category);
            foreach (JsonElement person in members)
            {
                string target = S(person, "id");
                string name = S(person, "name");
                string role = S(person, "role");
                // The heading marks the local user with "· you" by comparing against OwnId.
                TextBlock heading = Text(name + (target == OwnId ? " · you" : "") + " · " + role, 14, null);
                heading.Margin = new Thickness(0, 12, 0, 0);
                ProfilePageContent.Children.Add(heading);
                ProfilePageContent.Children.Add(Text(target, 10, Muted));
                WrapPanel personActions = ForumActions();
                if (category == "pending")
                {
                    // Pending requests get Approve and Decline buttons, and each goes through a
                    // confirmation dialog.
                    PageButton("Approve " + name, () => ForumConfirm("Approve " + name + "?", "This person will receive a copy of the group discussions when Peer Chat can connect to an administrator.", "Approve request", async () => { await bridge.CallAsync("forumAct", new { id, action = "approve", peer = target }); await ShowForumAdministration(id); }), true, personActions);
                    PageButton("Decline " + name, () => ForumConfirm("Decline " + name + "?", "This request will be closed. The person can ask again from the group invite.", "Decline request", async () => { await bridge.CallAsync("forumAct", new { id, action = "decline", peer = target }); await ShowForumAdministration(id); }), false, personActions);
                }
                // Kick and Ban apply only to plain members who are joined or pending, so admins
                // and the owner never get these buttons.
                if (role == "member" && (category == "joined" || category == "pending"))
                {
                    PageButton("Kick " + name, () => ForumConfirm("Kick " + name + "?", "Their access ends and they return to past members. A new copy of the group invite is required to join again.", "Kick member", async () => { await bridge.CallAsync("forumAct", new { id, action = "kick", peer = target }); await ShowForumAdministration(id); }), false, personActions);
                    PageButton("Ban " + name, () => ForumConfirm("Ban " + name + "?", "Their identity cannot rejoin this group until an administrator removes the ban.", "Ban member", async () => { await bridge.CallAsync("forumAct", new { id, action = "ban", peer = target }); await ShowForumAdministration(id); }), false, personActions);
                }
                // Unban runs without a confirmation dialog.
                if (category == "banned") PageButton("Unban " + name, async () => { await bridge.CallAsync("forumAct", new { id, action = "unban", peer = target }); await ShowForumAdministration(id); }, false, personActions);
                // The owner can switch other joined members between "admin" and "member", but
                // never their own role.
                if (S(group, "role") == "owner" && target != OwnId && category == "joined")
                    PageButton(role == "admin" ? "Remove admin role" : "Make administrator", async () => { await bridge.CallAsync("forumAct", new { id, action = "role", peer = target, role = role == "admin" ? "member" : "admin" }); await ShowForumAdministration(id); }, false, personActions);
            }
        }
    }

    /// <summary>
    /// Owner settings form. Fields start from the group's current name, description and join policy
    /// unless drafts already hold edits.
    /// </summary>
    private async Task ShowForumSettings(string id)
    {
        int generation = ForumPage("Group settings", "The owner manages the group identity, join policy and administrator roles.");
        JsonElement group = await bridge.CallAsync("forumDetails", new { id });
        if (!ForumCurrent(generation)) return;
        string prefix = id + ":settings:";
        TextBox name = ForumField(prefix + "name", "Group name", S(group, "name"), 80, false);
        TextBox description = ForumField(prefix + "description", "Description", S(group, "description"), 1000, true);
        CheckBox approval = new()
        {
            Content = "Require administrator approval to join",
            IsChecked = forumDrafts.GetValueOrDefault(prefix + "approval", S(group, "joinPolicy") == "approval" ? "yes" : "no") == "yes",
            Foreground = Ink,
            Margin = new Thickness(0, 0, 0, 15)
        };
        approval.Checked += (_, _) => forumDrafts[prefix + "approval"] = "yes";
        approval.Unchecked += (_, _) => forumDrafts[prefix + "approval"] = "no";
        ProfilePageContent.Children.Add(approval);
        PageButton("Save settings", async () =>
        {
            // Saving sends the same joinPolicy mapping as creation, then returns to
            // administration.
            await bridge.CallAsync("forumUpdate", new { id, name = name.Text, description = description.Text, joinPolicy = approval.IsChecked == true ? "approval" : "open" });
            ClearForumDraft(prefix);
            await ShowForumAdministration(id);
        }, true);
        PageButton("Back to administration", () => ShowForumAdministration(id));
    }

    /// <summary>
    /// True only when a conversation is active and it is a group.
    /// </summary>
    private bool ActiveGroup => Active?.IsGroup == true;

    /// <summary>
    /// False for a null id, for a group with no entry, or for an empty picture list.
    /// </summary>
    private bool HasGroupPictures(string? id)
    {
        return id != null && groupPictures.TryGetValue(id, out List<PictureDraft>? pictures) && pictures.Count > 0;
    }

    /// <summary>
    /// Tries names in this order: your own username, a contact profile, a conversation name, then
    /// the sent name if it is not empty. Last comes "Member " plus the last eight characters of the
    /// id. For id "abc123456789" that gives "Member 23456789", and a two-character id is used
    /// whole.
    /// </summary>
    private string PersonName(string id, string sent = "")
    {
        return id == OwnId ? ownProfile.Username
            : contactProfiles.GetValueOrDefault(id)?.Username
              ?? conversations.Find(item => item.Id == id)?.Name
              ?? (sent.Length > 0 ? sent : null)
              ?? "Member " + id[^Math.Min(8, id.Length)..];
    }

    /// <summary>
    /// Opens the group dialog with null, which is the dialog used for a new group.
    /// </summary>
    private void NewGroup_Click(object sender, RoutedEventArgs e)
    {
        EditGroupDialog(null);
    }
}
