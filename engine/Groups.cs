/*
 * Keeps group chats on top of the peer layer. Local commands change one member entry at a time,
 * raise its stamp, then call Share, which refreshes names and addresses, settles own messages,
 * saves, and posts the whole roster through the outbox. A received roster is merged entry by entry
 * under the gate, followed by the same settling and save. Sending a message builds per-member
 * receipts under the gate, and DeliverGroupAsync then delivers outside it, rebuilding the receipts
 * and overall status as each member finishes. RetryGroupsAsync resends whatever is still waiting,
 * either when a peer connects or when asked for one group.
 */
using System.Text.Json;

namespace PeerChat;

// Group chats: every member keeps the roster; the name wins by revision and each member's entry by its stamp,
// so changes merge as members connect. Messages go to every joined member and wait for the offline ones.
public sealed partial class Engine
{
    /// <summary>
    /// Registers the group commands and the "group" peer message, and adds groups to the shared
    /// hook lists so connecting, profile sharing and the conversation list take them into account.
    /// </summary>
    partial void RegisterGroups()
    {
        groupSend = SendGroupAsync;
        // FindGroup throws for an unknown id before anything is scheduled, so the caller sees the
        // error at once. The retry itself runs in the background for this group and any peer.
        groupRetry = id =>
        {
            FindGroup(id);
            _ = Task.Run(() => RetryGroupsAsync(null, id));
        };
        // Accepts a group message only while this user is joined and the sender is pending or
        // joined; a sender whose entry is "left", "removed" or absent is refused.
        groupReceives = (from, id) => store.Groups.TryGetValue(id, out var group) && StateOf(group, store.Id) == "joined" && StateOf(group, from) is "pending" or "joined";
        // Profiles go to anyone joined in a group where this user is also joined; pending invitees
        // do not qualify through this hook.
        profileAudience.Add(id => store.Groups.Values.Any(group => StateOf(group, store.Id) == "joined" && StateOf(group, id) == "joined"));
        // JoinedMembers gives null for groups this user is not joined in, hence the empty
        // fallback; the result is that the connect loop keeps reaching every joined member.
        wantedPeers.Add(() => store.Groups.Keys.SelectMany(id => JoinedMembers(id) ?? []).ToList());
        // On each new connection, retries undelivered messages in every joined group, limited to
        // receipts for that one peer.
        connectedHooks.Add(peer => RetryGroupsAsync(peer, null));
        // A group's sort time is its last message's time, or its creation time when it has no
        // messages yet.
        conversationSources.Add(() => store.Groups.Values.Select(group =>
        {
            var list = store.Messages.GetValueOrDefault(group.Id) ?? [];
            var last = list.LastOrDefault();
            return (last?.CreatedAt ?? group.Created, (object)new
            {
                id = group.Id, name = group.Name, kind = "group", groupState = StateOf(group, store.Id),
                memberCount = group.Members.Values.Count(member => member.State == "joined"),
                last = last is null ? null : new { text = Preview(last) },
                unread = list.Count(message => message.Status == "received" && !message.Read),
                queued = list.Count(message => message.Status == "queued"), failed = list.Count(message => message.Status == "failed"),
                connection = (object?)null, connectionMode = "group"
            });
        }));
        // The creator starts joined and each invitee pending, all with stamp 1, under name
        // revision 1; Share then posts the roster to the invitees.
        On("createGroup", parameters =>
        {
            var (groupName, people) = CheckGroup(parameters, null);
            var group = new ChatGroup { Id = Hex(16), Name = groupName, Revision = 1, Created = Now() };
            SetState(group, store.Id, "joined");
            foreach (var person in people) SetState(group, person, "pending");
            store.Groups[group.Id] = group;
            Share(group, []);
            return new { id = group.Id };
        });
        On("updateGroup", parameters =>
        {
            var group = JoinedGroup(S(parameters, "id"));
            var (groupName, people) = CheckGroup(parameters, group);
            // Only a real name change raises the revision, so an unchanged name does not outrank
            // other members' copies.
            if (groupName != group.Name) (group.Name, group.Revision) = (groupName, group.Revision + 1);
            // Everyone other than this user who is not already removed and not in the new list
            // becomes removed, including pending and left entries. For example, with A joined, B
            // left and a new list of [C], both A and B become removed and C becomes pending.
            var removed = group.Members.Where(item => item.Key != store.Id && item.Value.State != "removed" && !people.Contains(item.Key)).Select(item => item.Key).ToList();
            foreach (var person in removed) SetState(group, person, "removed");
            // Only listed people with no entry or a removed one become pending again; a listed
            // person who left keeps "left".
            foreach (var person in people.Where(person => StateOf(group, person) is "" or "removed")) SetState(group, person, "pending");
            // Share normally posts only to pending and joined members, so the newly removed are
            // passed in to learn about their removal.
            Share(group, removed);
            return new { id = group.Id };
        });
        On("joinGroup", parameters =>
        {
            var group = FindGroup(S(parameters, "id"));
            // Joining is allowed only from an invitation; the stamp raised by SetState lets this
            // entry win at the other members.
            if (StateOf(group, store.Id) != "pending") throw new IOException("There is no invitation to join this group.");
            SetState(group, store.Id, "joined");
            Share(group, []);
            return true;
        });
        On("leaveGroup", parameters =>
        {
            var group = FindGroup(S(parameters, "id"));
            if (StateOf(group, store.Id) is not ("pending" or "joined")) throw new IOException("You are not a member of this group.");
            SetState(group, store.Id, "left");
            Share(group, []);
            return true;
        });
        // Needs no membership, so a group this user left can still be shown. Removed members are
        // hidden, and addresses prefer locally learned ones over the roster's copy.
        On("groupDetails", parameters =>
        {
            var group = FindGroup(S(parameters, "groupId"));
            return new
            {
                group.Id, group.Name, state = StateOf(group, store.Id),
                members = group.Members.Where(item => item.Value.State != "removed").Select(item => new
                {
                    id = item.Key, name = MemberName(item.Key, item.Value), item.Value.State, contact = store.Contacts.ContainsKey(item.Key),
                    addresses = item.Key == store.Id ? OwnAddresses : store.Addresses.GetValueOrDefault(item.Key) ?? item.Value.Addresses
                }).ToList()
            };
        });
        // Runs under the gate through OnPeer. It drops rosters that do not list this user, so a
        // peer cannot push a group this user is not in.
        OnPeer("group", (link, message) =>
        {
            var incoming = message.GetProperty("group").Deserialize<ChatGroup>(Json);
            if (incoming is null || incoming.Id.Length == 0 || !incoming.Members.ContainsKey(store.Id)) return null;
            var known = store.Groups.TryGetValue(incoming.Id, out var group);
            // For a known group the sender must be pending or joined in the local copy, so removed
            // or departed members cannot change it; an unknown group is only accepted from a
            // contact.
            if (known ? StateOf(group!, link.Id) is not ("pending" or "joined") : !store.Contacts.ContainsKey(link.Id)) return null;
            // A new local copy starts at revision 0 with no members, so any incoming revision of 1
            // or more sets the name and every entry is copied.
            group ??= store.Groups[incoming.Id] = new ChatGroup { Id = incoming.Id, Created = Now() };
            // Ties keep the local name; for example, local revision 2 "A" against incoming
            // revision 2 "B" stays "A".
            if (incoming.Revision > group.Revision) (group.Name, group.Revision) = (incoming.Name, incoming.Revision);
            foreach (var (id, member) in incoming.Members)
            {
                // Only this user joins for themselves: another copy that lists them as joined still counts as an invitation.
                if (id == store.Id && member.State == "joined" && StateOf(group, id) != "joined") member.State = "pending";
                // Only a strictly higher stamp replaces an entry, and the incoming entry replaces
                // it whole, including name and addresses. The downgrade above happens first, so a
                // won entry for this user arrives as pending.
                if (!group.Members.TryGetValue(id, out var mine) || member.Stamp > mine.Stamp) group.Members[id] = member;
                // Addresses are taken from the roster only for members without an open link.
                if (id != store.Id && !links.ContainsKey(id)) Learn(id, member.Addresses);
            }
            // Settling after the merge stops own messages from waiting on members now marked left
            // or removed.
            Settle(group);
            Save();
            Emit("groups", new { id = group.Id });
            // The merge may have made the sender a fellow joined member, which can newly entitle
            // it to this user's profile.
            if (SharesProfile(link.Id)) _ = link.SendAsync(new { type = "profile", profile = store.Profile });
            return null;
        });
    }

    // Callers hold the lock. The joined members other than this peer, or null when this peer is not a joined member.
    private List<string>? JoinedMembers(string groupId) =>
        store.Groups.TryGetValue(groupId, out var group) && StateOf(group, store.Id) == "joined"
            ? group.Members.Where(item => item.Key != store.Id && item.Value.State == "joined").Select(item => item.Key).ToList() : null;

    // A joined group's name and its other joined members, for a group call.
    private (string Name, List<string> Members)? CallGroup(string groupId) =>
        JoinedMembers(groupId) is { } members ? (store.Groups[groupId].Name, members) : null;

    /// <summary>
    /// An unknown id yields "", which every check treats as not a member.
    /// </summary>
    private static string StateOf(ChatGroup group, string id) => group.Members.GetValueOrDefault(id)?.State ?? "";

    /// <summary>
    /// A missing entry starts at stamp 0, so the first SetState gives stamp 1. Each change adds
    /// one, so a local change outranks the copy it was based on; for example, a merged stamp 3
    /// becomes 4.
    /// </summary>
    private static void SetState(ChatGroup group, string id, string state)
    {
        var member = group.Members.TryGetValue(id, out var known) ? known : group.Members[id] = new GroupMember();
        (member.State, member.Stamp) = (state, member.Stamp + 1);
    }

    private ChatGroup FindGroup(string id) => store.Groups.TryGetValue(id, out var group) ? group : throw new IOException("This group is not available.");

    private ChatGroup JoinedGroup(string id)
    {
        var group = FindGroup(id);
        var state = StateOf(group, store.Id);
        return state == "joined" ? group : throw new IOException(state == "pending" ? "Join this group first." : "You are no longer a member of this group.");
    }

    /// <summary>
    /// Roster-carried names are used only for strangers: self uses the display name, and anyone
    /// with a profile, a contact entry or an empty roster name goes through ContactName.
    /// </summary>
    private string MemberName(string id, GroupMember member) =>
        id == store.Id ? DisplayName : store.Profiles.ContainsKey(id) || store.Contacts.ContainsKey(id) || member.Name.Length == 0 ? ContactName(id) : member.Name;

    private (string Name, List<string> People) CheckGroup(JsonElement parameters, ChatGroup? group)
    {
        // The trimmed name must be 1 to 64 characters.
        var groupName = S(parameters, "name").Trim();
        if (groupName.Length == 0) throw new IOException("Enter a name for the group.");
        if (groupName.Length > 64) throw new IOException("Choose a group name up to 64 characters.");
        // This user is excluded and duplicates dropped before the limit of 15 is counted.
        var people = Strings(parameters, "people").Where(id => id != store.Id).Distinct().ToList();
        if (people.Count > 15) throw new IOException("Choose up to 15 other people.");
        // When creating, group is null, so everyone must be a contact; when updating, current
        // non-removed members who are not contacts may stay.
        if (people.Any(id => !store.Contacts.ContainsKey(id) && (group is null || StateOf(group, id) is "" or "removed"))) throw new IOException("Choose people from your contacts.");
        return (groupName, people);
    }

    // Callers hold the lock. Sends the roster to the members (and to the people just removed), with the profile to joined ones.
    private void Share(ChatGroup group, List<string> also)
    {
        // Refreshes each entry's name and addresses from local knowledge before sending. Stamps
        // are untouched, so these refreshes alone never win a merge elsewhere.
        foreach (var (id, member) in group.Members)
            (member.Name, member.Addresses) = (MemberName(id, member), id == store.Id ? OwnAddresses : store.Addresses.GetValueOrDefault(id) ?? member.Addresses);
        Settle(group);
        Save();
        // Recipients are the other pending or joined members plus the extra ids, deduplicated.
        // Post queues through the outbox, so offline members get the roster later.
        foreach (var id in group.Members.Where(item => item.Key != store.Id && item.Value.State is "pending" or "joined").Select(item => item.Key).Concat(also).Distinct().ToList())
        {
            Post(id, new { type = "group", group });
            if (SharesProfile(id)) Post(id, new { type = "profile", profile = store.Profile });
        }
    }

    private async Task<object?> SendGroupAsync(string id, JsonElement parameters)
    {
        Message message;
        List<string> members;
        // Validation and creating the message happen under the gate; delivery starts only after
        // the lock is released.
        lock (gate)
        {
            JoinedGroup(id);
            var hasFile = parameters.TryGetProperty("file", out var file) && file.ValueKind == JsonValueKind.Object;
            var text = CheckText(S(parameters, "text"), !hasFile);
            var picture = hasFile ? SavePicture(S(file, "name"), S(file, "mimeType"), S(file, "data")) : null;
            // Never null here, because JoinedGroup just confirmed membership under the same lock.
            members = JoinedMembers(id)!;
            // With no other joined members the message is delivered at once; otherwise it is
            // queued with one queued receipt per member, for example three receipts for three
            // others.
            message = AddOwn(id, id, text, item => (item.Group, item.Image, item.Status, item.Receipts) =
                (id, picture, members.Count == 0 ? "delivered" : "queued", members.ToDictionary(member => member, _ => new Receipt { Status = "queued" })));
        }
        // Not awaited: the list of unreachable members it returns is ignored on this path.
        _ = DeliverGroupAsync(message, members);
        return new { id = message.Id };
    }

    // Hands a group message to members; answers those that were unreachable. Receipts are replaced, never changed in place.
    private async Task<List<string>> DeliverGroupAsync(Message message, List<string> members)
    {
        // All members are delivered to concurrently. Each completion copies the current receipts
        // inside the lock, so concurrent completions build on each other's results, and recomputes
        // the status against the group as it is now.
        var statuses = await Task.WhenAll(members.Select(async member =>
        {
            var status = await DeliverAsync(member, message);
            lock (gate)
            {
                var receipts = new Dictionary<string, Receipt>(message.Receipts ?? []) { [member] = new Receipt { Status = status } };
                (message.Receipts, message.Status) = (receipts, GroupStatus(store.Groups.GetValueOrDefault(message.Group ?? ""), receipts));
                Save();
            }
            Emit("delivery", new { message });
            return status;
        }));
        // Task.WhenAll keeps input order, so statuses[index] belongs to members[index]; only
        // members still queued are returned.
        return members.Where((_, index) => statuses[index] == "queued").ToList();
    }

    // A group message waits only on receipts of members who are still joined.
    private static string GroupStatus(ChatGroup? group, Dictionary<string, Receipt> receipts)
    {
        // Receipts of members no longer joined are ignored.
        var open = receipts.Where(item => item.Value.Status != "delivered" && group is not null && StateOf(group, item.Key) == "joined").Select(item => item.Value.Status).ToList();
        // For example, A delivered, B joined and queued, and C left and failed gives "queued"; if
        // B had failed instead, the result is "failed".
        return open.Count == 0 ? "delivered" : open.Contains("queued") ? "queued" : "failed";
    }

    // Callers hold the lock. After the membership changed, own messages no longer wait on people who left or were removed.
    private void Settle(ChatGroup group)
    {
        // Only own messages that have receipts and are queued or failed are checked, and an event
        // is emitted only when the status actually changes.
        foreach (var message in (store.Messages.GetValueOrDefault(group.Id) ?? []).Where(message => message.From == store.Id && message.Receipts is not null && message.Status is "queued" or "failed"))
            if (GroupStatus(group, message.Receipts!) is var status && status != message.Status)
            {
                message.Status = status;
                Emit("delivery", new { message });
            }
    }

    /// <summary>
    /// A null peer means every member and a null groupId means every group. Waiting work is
    /// gathered under the gate, and delivery happens outside it.
    /// </summary>
    private async Task RetryGroupsAsync(string? peer, string? groupId)
    {
        List<(Message Message, List<string> Members)> waiting;
        lock (gate)
            waiting = store.Groups.Values.Where(group => (groupId is null || group.Id == groupId) && StateOf(group, store.Id) == "joined")
                .SelectMany(group => (store.Messages.GetValueOrDefault(group.Id) ?? []).Where(message => message.From == store.Id && message.Receipts is not null)
                    .Select(message => (message, message.Receipts!.Where(item => (peer is null || item.Key == peer) && item.Value.Status != "delivered" && StateOf(group, item.Key) == "joined").Select(item => item.Key).ToList())))
                .Where(item => item.Item2.Count > 0).ToList();
        // A member still queued after one message is skipped for the rest of this pass, so an
        // offline peer is not retried once per message; messages go out one after another.
        var unreachable = new HashSet<string>();
        foreach (var (message, members) in waiting)
            if (members.Except(unreachable).ToList() is { Count: > 0 } left) unreachable.UnionWith(await DeliverGroupAsync(message, left));
    }
}

public sealed partial class Store
{
    /// <summary>
    /// Keyed by group id.
    /// </summary>
    public Dictionary<string, ChatGroup> Groups { get; set; } = [];
}

/// <summary>
/// Revision orders name changes only; member entries are ordered by their own stamps. Created is
/// set locally on the peer that first stored the group.
/// </summary>
public sealed class ChatGroup
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Revision { get; set; }
    public string Created { get; set; } = "";
    /// <summary>
    /// Keyed by peer id, including this user's own entry.
    /// </summary>
    public Dictionary<string, GroupMember> Members { get; set; } = [];
}

// A member's state (pending, joined, left or removed) wins over another copy by its stamp.
public sealed class GroupMember
{
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    /// <summary>
    /// Raised by one on each local SetState; a merge keeps the entry with the strictly higher
    /// value.
    /// </summary>
    public int Stamp { get; set; }
    /// <summary>
    /// Filled by the sending peer in Share, and used when no better local addresses are known.
    /// </summary>
    public List<string> Addresses { get; set; } = [];
}
