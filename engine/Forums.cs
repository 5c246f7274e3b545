/*
 * Keeps each forum group as a signed, append-only list of operations shared among members, and
 * builds the forum shown to the window by replaying that list. Window calls turn actions into
 * operations through ForumAct, which checks each one with ForumApply against the cached view, then
 * signs, stores and pushes it. Peers trade the operations they lack through forumSync requests and
 * forumPush messages, and ForumReceive merges these, sorts them by time and id, and drops the
 * cached view so that ForumOf replays everything. store.Forums, the forumViews cache and
 * forumMessages are touched under gate, and ForumAct, ForumReceive, ForumAdmit and ForumChanged
 * expect their caller to hold it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PeerChat;

public sealed partial class Store
{
    /// <summary>
    /// Forum copies by forum id, saved with the rest of the profile.
    /// </summary>
    public Dictionary<string, ForumCopy> Forums { get; set; } = [];
    /// <summary>
    /// Raised by ForumChanged on every change and reported in the state reply as forumVersion.
    /// </summary>
    public long ForumVersion { get; set; }
}

// A forum group on this computer: the operations it knows in (createdAt, id) order; the forum is what they build.
public sealed class ForumCopy
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Members named by the invite, asked while this peer is not joined; the join call leaves this
    /// peer's own id out.
    /// </summary>
    public List<string> Hosts { get; set; } = [];
    /// <summary>
    /// True while a join request has found no member to answer; ForumState then reports "waiting",
    /// and the next sync asks to join again.
    /// </summary>
    public bool Requesting { get; set; }
    /// <summary>
    /// Sorted by CreatedAt, then Id, after each merge; operations that ForumApply refuses stay here
    /// but change nothing.
    /// </summary>
    public List<ForumOp> Ops { get; set; } = [];
}

/// <summary>
/// Key and Signature cover the fields ForumSigned lists; Payload holds what the kind needs, such as
/// peer, topic, section, flag, role or addresses.
/// </summary>
public sealed class ForumOp
{
    public string Id { get; set; } = "";
    public string Author { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public JsonElement Payload { get; set; }
    /// <summary>
    /// Round-trip UTC time set by ForumAct; together with Id it forms the sort key.
    /// </summary>
    public string CreatedAt { get; set; } = "";
    public string Key { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>
/// Built only by replaying operations; Owner stays empty until a create operation applies, and
/// every other kind needs that first.
/// </summary>
public sealed class ForumView
{
    public string Name = "", Description = "", JoinPolicy = "approval", Owner = "";
    public Dictionary<string, ForumMember> Members = [];
    public Dictionary<string, ForumSection> Sections = [];
    public Dictionary<string, ForumTopic> Topics = [];
}

public sealed class ForumMember
{
    /// <summary>
    /// State is one of joined, pending, declined, left or banned; Role is owner, admin or member,
    /// and goes back to member whenever the state is not joined.
    /// </summary>
    public string Id = "", Name = "", Role = "member", State = "";
}

public sealed class ForumSection
{
    public string Id = "", Category = "", Name = "", Description = "";
    public int Order;
    public bool Locked, Hidden;
}

public sealed class ForumTopic
{
    public string Id = "", Section = "", Title = "", Text = "", Name = "", CreatedAt = "";
    public bool Locked, Pinned, Hidden;
    /// <summary>
    /// Kept in replay order.
    /// </summary>
    public List<(string Name, string CreatedAt, string Text)> Replies = [];
    /// <summary>
    /// The last reply or, when there is none, the topic itself; topic lists sort by it.
    /// </summary>
    public (string Name, string CreatedAt) Last => Replies.Count > 0 ? (Replies[^1].Name, Replies[^1].CreatedAt) : (Name, CreatedAt);
}

public sealed partial class Engine
{
    /// <summary>
    /// Content kinds that a peer receives only once it is a joined member.
    /// </summary>
    private static readonly HashSet<string> ForumContent = ["sectionCreate", "sectionEdit", "topic", "reply", "topicLock", "topicPin", "topicHide"];
    /// <summary>
    /// The member state each kind sets: leave changes its author, and the rest change the member
    /// named in payload "peer"; unban leaves the person "left", so they may ask to join again.
    /// </summary>
    private static readonly Dictionary<string, string> ForumStates = new() { ["approve"] = "joined", ["decline"] = "declined", ["kick"] = "left", ["leave"] = "left", ["ban"] = "banned", ["unban"] = "left" };
    /// <summary>
    /// Built views by forum id, not saved; ForumReceive drops an entry to force a full replay.
    /// </summary>
    private readonly Dictionary<string, ForumView> forumViews = [];
    /// <summary>
    /// Text of the last refresh for each forum, shown as syncMessage.
    /// </summary>
    private readonly Dictionary<string, string> forumMessages = [];

    partial void RegisterForums()
    {
        stateParts["forumVersion"] = () => store.ForumVersion;
        // Offers the hosts of every forum as peers this engine wants to reach.
        wantedPeers.Add(() => store.Forums.Values.SelectMany(copy => ForumHosts(copy)).ToList());
        // On each new link, syncs every forum that counts the peer as a host; the list is read
        // under gate and the syncs run outside it, since each one locks for itself and waits on
        // the network.
        connectedHooks.Add(async peer =>
        {
            List<string> forums;
            lock (gate) forums = store.Forums.Values.Where(copy => ForumHosts(copy).Contains(peer)).Select(copy => copy.Id).ToList();
            foreach (var forum in forums) await ForumSyncAsync(forum, peer);
        });
        On("forumCreate", parameters =>
        {
            // A fresh random id of 32 hex characters.
            var copy = new ForumCopy { Id = Hex(16) };
            // The create operation carries this peer's addresses so that members who receive it
            // learn how to reach the owner; it is checked and applied before the copy enters the
            // store.
            ForumAct(copy, "create", new { name = S(parameters, "name"), description = S(parameters, "description"), joinPolicy = S(parameters, "joinPolicy"), addresses = OwnAddresses });
            store.Forums[copy.Id] = copy;
            Save();
            return new { id = copy.Id };
        });
        On("forums", _ => store.Forums.Values.Select(ForumDetails).ToList());
        On("forumInvite", parameters =>
        {
            var copy = ForumCopyOf(parameters);
            if (ForumState(copy) != "joined") throw new IOException("Only joined members can invite others.");
            // The invite lists every joined member with the addresses known for it, this peer's
            // own included.
            var members = ForumOf(copy).Members.Values.Where(member => member.State == "joined").Select(member => new { member.Id, addresses = member.Id == store.Id ? OwnAddresses : store.Addresses.GetValueOrDefault(member.Id) ?? [] });
            // An invite is the text "peerforum:" followed by this JSON in base64, which
            // ReadForumInvite reverses.
            return "peerforum:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { forum = copy.Id, name = ForumName(copy), members }, Json));
        });
        OnAsync("forumJoin", async parameters =>
        {
            var invite = ReadForumInvite(S(parameters, "invite"));
            var forum = S(invite, "forum");
            lock (gate)
            {
                // A known copy is reused with its operations; a new one takes the invite's name
                // until the create operation arrives.
                var copy = store.Forums.TryGetValue(forum, out var known) ? known : store.Forums[forum] = new ForumCopy { Id = forum, Name = S(invite, "name") };
                var hosts = invite.GetProperty("members").EnumerateArray().Where(host => S(host, "id").Length > 0).ToList();
                // The addresses of every listed member are learned so the request can reach them.
                hosts.ForEach(host => Learn(S(host, "id"), Strings(host, "addresses")));
                copy.Hosts = hosts.Select(host => S(host, "id")).Where(id => id != store.Id).ToList();
                Save();
            }
            // Runs outside the lock because it waits on the network.
            await ForumRequestAsync(forum);
            return new { id = forum };
        });
        OnAsync("forumRejoin", async parameters =>
        {
            await ForumRequestAsync(S(parameters, "id"));
            return true;
        });
        On("forumDetails", parameters => ForumDetails(ForumCopyOf(parameters)));
        On("forumTopics", parameters =>
        {
            // Pinned topics come first, then the most recent activity; hidden topics reach only
            // administrators through ForumTopicsOf.
            var topics = ForumTopicsOf(ForumOf(ForumCopyOf(parameters))).Where(topic => topic.Section == S(parameters, "section"))
                .OrderByDescending(topic => topic.Pinned).ThenByDescending(topic => topic.Last.CreatedAt, StringComparer.Ordinal).ToList();
            // Pages hold 30 topics starting at offset, which is 0 when absent; total counts the
            // whole section.
            return new
            {
                total = topics.Count,
                items = topics.Skip(N(parameters, "offset")).Take(30).Select(topic => new
                {
                    topic.Id, topic.Title, topic.Name, replyCount = topic.Replies.Count, topic.Pinned, topic.Locked, topic.Hidden, last = new { topic.Last.Name, topic.Last.CreatedAt }
                }).ToList()
            };
        });
        On("forumTopic", parameters =>
        {
            // A hidden topic is as unavailable to a plain member as a missing one.
            var topic = ForumTopicsOf(ForumOf(ForumCopyOf(parameters))).FirstOrDefault(topic => topic.Id == S(parameters, "topic")) ?? throw new IOException("This discussion is not available.");
            return new
            {
                topic.Section, topic.Title, topic.Name, topic.CreatedAt, topic.Text, replyCount = topic.Replies.Count, topic.Locked, topic.Pinned, topic.Hidden,
                replies = topic.Replies.Skip(N(parameters, "offset")).Take(30).Select(reply => new { reply.Name, reply.CreatedAt, reply.Text }).ToList()
            };
        });
        On("forumAct", parameters =>
        {
            // The payload starts from params.payload, and the top-level keys peer, topic, section,
            // flag and role are copied over it: {"action":"topicPin","topic":"t1","flag":true}
            // gives the payload {"topic":"t1","flag":true}, and a top-level key wins over the same
            // key inside payload.
            var payload = parameters.TryGetProperty("payload", out var given) && given.ValueKind == JsonValueKind.Object ? JsonNode.Parse(given.GetRawText())!.AsObject() : new JsonObject();
            foreach (var key in new[] { "peer", "topic", "section", "flag", "role" })
                if (parameters.TryGetProperty(key, out var value)) payload[key] = JsonNode.Parse(value.GetRawText());
            return new { id = ForumAct(ForumCopyOf(parameters), S(parameters, "action"), payload).Id };
        });
        // Answers true once the update applies; a refused update throws instead.
        On("forumUpdate", parameters => ForumAct(ForumCopyOf(parameters), "update", new { name = S(parameters, "name"), description = S(parameters, "description"), joinPolicy = S(parameters, "joinPolicy") }) is not null);
        OnAsync("forumRefresh", async _ =>
        {
            List<(string Forum, List<string> Peers)> work;
            // Forums and their hosts are read once under gate; then every forum syncs with all its
            // hosts at the same time.
            lock (gate) work = store.Forums.Values.Select(copy => (copy.Id, ForumHosts(copy))).ToList();
            await Task.WhenAll(work.Select(async item =>
            {
                // Any answer counts as reached, including one that carries an error text.
                var reached = (await Task.WhenAll(item.Peers.Select(peer => ForumSyncAsync(item.Forum, peer)))).Count(answer => answer is not null);
                // With no hosts the message is empty; the time is local, in the short time format.
                lock (gate) forumMessages[item.Forum] = item.Peers.Count == 0 ? "" : reached > 0 ? $"Synced with {reached} member(s) at {DateTime.Now:t}." : "No member is reachable now; changes wait here.";
            }));
            return true;
        });
        OnPeer("forumSync", (link, message) =>
        {
            // Only joined members answer; the refusal has no ops, and ForumSyncAsync treats that
            // as no answer.
            if (!store.Forums.TryGetValue(S(message, "forum"), out var copy) || ForumState(copy) != "joined") return new { error = "This peer is not a member of the group." };
            Learn(link.Id, Strings(message, "addresses"));
            string? error = null;
            // A join asked by a peer that is neither joined nor pending is recorded here as a
            // request in the asker's name; a refusal such as a ban goes back as error instead of
            // failing the call.
            if (B(message, "join") && ForumOf(copy).Members.GetValueOrDefault(link.Id)?.State is not ("joined" or "pending"))
                try { ForumAct(copy, "request", new { addresses = Strings(message, "addresses") }, link.Id, S(message, "name") is { Length: > 0 } asker ? asker : ContactName(link.Id)); }
                catch (IOException refused) { error = refused.Message; }
            // The reply holds what the asker lacks, cut to what its new state lets it see, plus
            // this copy's ids so the asker can push back what this side lacks; under an open
            // policy, an answering administrator admits the asker inside ForumAct, so the
            // discussions are already included.
            var have = Strings(message, "have").ToHashSet();
            return new { error, ops = ForumVisible(copy, link.Id, copy.Ops).Where(op => !have.Contains(op.Id)).ToList(), have = copy.Ops.Select(op => op.Id).ToList() };
        });
        OnPeer("forumPush", (link, message) =>
        {
            // Pushes for an unknown forum are ignored, and no content goes back.
            if (!store.Forums.TryGetValue(S(message, "forum"), out var copy)) return null;
            var before = ForumState(copy);
            // A person just admitted fetches the discussions.
            if (ForumReceive(copy, message) && ForumState(copy) != before) _ = Task.Run(() => ForumSyncAsync(copy.Id, link.Id));
            return null;
        });
    }

    // Swaps the operations either side lacks with a member: its error text ("" when none), or null when no member answered.
    private async Task<string?> ForumSyncAsync(string forum, string peer, bool join = false)
    {
        object request;
        lock (gate)
        {
            if (!store.Forums.TryGetValue(forum, out var copy)) return null;
            // Asks to join when told to, or while an earlier request still waits.
            request = new { type = "forumSync", forum, have = copy.Ops.Select(op => op.Id).ToList(), join = join || copy.Requesting, name = DisplayName, addresses = OwnAddresses };
        }
        JsonElement answer;
        // An unreachable peer counts as no answer.
        try { answer = await AskAsync(peer, request); }
        catch (IOException) { return null; }
        List<ForumOp> back;
        lock (gate)
        {
            // A reply without ops, such as a refusal from a non-member, also counts as no answer.
            if (!store.Forums.TryGetValue(forum, out var copy) || !answer.TryGetProperty("ops", out _)) return null;
            // Any answer with operations ends the waiting state.
            copy.Requesting = false;
            // ForumReceive saves when it adds operations; otherwise the cleared Requesting flag is
            // saved here.
            if (!ForumReceive(copy, answer)) Save();
            var have = Strings(answer, "have").ToHashSet();
            // What the peer lacks, cut to what it may see, goes back in one forumPush.
            back = ForumVisible(copy, peer, copy.Ops).Where(op => !have.Contains(op.Id)).ToList();
        }
        if (back.Count > 0) await SendAsync(peer, new { type = "forumPush", forum, ops = back });
        // A missing or null error reads as "", so callers tell an answer from no answer by null
        // alone.
        return S(answer, "error");
    }

    // Asks the first member that answers to admit this peer; else the request waits until a member connects.
    private async Task ForumRequestAsync(string forum)
    {
        List<string> hosts;
        lock (gate)
        {
            var copy = store.Forums.GetValueOrDefault(forum) ?? throw new IOException("This group is not on this computer.");
            // A peer already joined, or with a request under way, asks nothing.
            if (ForumState(copy) is "joined" or "pending" or "waiting") return;
            // Requesting includes the invite's hosts even for a peer that left or was declined.
            hosts = ForumHosts(copy, true);
        }
        foreach (var host in hosts)
        {
            // Hosts are tried in order until one answers, and any answer ends the loop.
            if (await ForumSyncAsync(forum, host, true) is not { } error) continue;
            lock (gate)
                if (ForumState(store.Forums[forum]) == "banned") throw new IOException(error);
            return;
        }
        lock (gate)
        {
            // When no host answered, the request is kept for the connect hook, which sends it with
            // the next sync.
            store.Forums[forum].Requesting = true;
            ForumChanged();
        }
    }

    private object ForumDetails(ForumCopy copy)
    {
        // Counts come from member states in the cached view; replicas counts joined members that
        // have a live link.
        var view = ForumOf(copy);
        var topics = ForumTopicsOf(view).ToList();
        var role = ForumRole(view);
        return new
        {
            id = copy.Id, name = ForumName(copy), description = view.Description, state = ForumState(copy), role, joinPolicy = view.JoinPolicy,
            memberCount = view.Members.Values.Count(member => member.State == "joined"), topicCount = topics.Count,
            pendingCount = view.Members.Values.Count(member => member.State == "pending"),
            replicas = view.Members.Values.Count(member => member.State == "joined" && links.ContainsKey(member.Id)), syncMessage = forumMessages.GetValueOrDefault(copy.Id, ""),
            sections = view.Sections.Values.OrderBy(section => section.Category).ThenBy(section => section.Order).Select(section =>
            {
                // Sections sort by category, then Order; each one reports its topic and reply
                // counts and the latest activity among its visible topics, or null when it has
                // none.
                var inside = topics.Where(topic => topic.Section == section.Id).ToList();
                var latest = inside.OrderByDescending(topic => topic.Last.CreatedAt, StringComparer.Ordinal).FirstOrDefault()?.Last;
                return new
                {
                    section.Id, section.Category, section.Name, section.Description, section.Order, section.Locked, section.Hidden, topicCount = inside.Count,
                    replyCount = inside.Sum(topic => topic.Replies.Count), latest = latest is { } last ? new { last.Name, last.CreatedAt } : null
                };
            }).ToList(),
            members = view.Members.Values.Select(member => new { member.Id, member.Name, member.Role, member.State }).ToList()
        };
    }

    // Sends new operations to the members online and to the person they concern.
    private async Task ForumPushAsync(string forum, List<ForumOp> ops)
    {
        List<(string, List<ForumOp>)> sends;
        lock (gate)
        {
            if (!store.Forums.TryGetValue(forum, out var copy)) return;
            // Recipients are members with a live link plus anyone an operation names in "peer",
            // such as a person just approved or kicked, minus this peer and duplicates; each gets
            // only what ForumVisible allows it.
            sends = ForumOf(copy).Members.Keys.Where(links.ContainsKey).Concat(ops.Select(op => S(op.Payload, "peer"))).Where(id => id.Length > 0 && id != store.Id)
                .Distinct().Select(id => (id, ForumVisible(copy, id, ops).ToList())).ToList();
        }
        // All sends run at the same time, outside gate.
        await Task.WhenAll(sends.Select(send => SendAsync(send.Item1, new { type = "forumPush", forum, ops = send.Item2 })));
    }

    // Callers hold the lock. Checks a change against this copy's rules, keeps it and sends it to the members online.
    private ForumOp ForumAct(ForumCopy copy, string kind, object payload, string? author = null, string? authorName = null)
    {
        var now = DateTime.UtcNow;
        // Time is kept past the last known operation: if that one is stamped ten seconds ahead of
        // this clock, the new one takes that time plus one tick, so it still sorts last.
        var last = copy.Ops.Count > 0 ? DateTime.Parse(copy.Ops[^1].CreatedAt).ToUniversalTime().AddTicks(1) : now;
        var op = new ForumOp
        {
            Id = Hex(12), Author = author ?? store.Id, Name = authorName ?? DisplayName, Kind = kind,
            Payload = JsonSerializer.SerializeToElement(payload, Json), CreatedAt = (now > last ? now : last).ToString("O")
        };
        // ForumApply changes the cached view only when it finds no error, so a refused action
        // leaves both view and list untouched, and the caller gets the reason.
        if (ForumApply(ForumOf(copy), op) is { } error) throw new IOException(error);
        (op.Key, op.Signature) = (PublicKey, Sign(ForumSigned(op)));
        copy.Ops.Add(op);
        ForumChanged();
        // The push starts in the background and takes gate only after the caller releases it.
        _ = Task.Run(() => ForumPushAsync(copy.Id, [op]));
        // A request may be admitted at once, and an update that opens the group admits everyone
        // already pending.
        if (kind is "request" or "update") ForumAdmit(copy);
        return op;
    }

    // Adds the operations this copy lacks and builds the forum again from all of them.
    private bool ForumReceive(ForumCopy copy, JsonElement message)
    {
        var known = copy.Ops.Select(op => op.Id).ToHashSet();
        // A missing or non-array ops list merges nothing.
        var ops = message.TryGetProperty("ops", out var list) && list.ValueKind == JsonValueKind.Array ? list.Deserialize<List<ForumOp>>(Json) ?? [] : [];
        // Each operation counts only with its author's signature; a join request is written and signed by the member that took it.
        var added = ops.Where(op => op.Id.Length > 0 && Signed(op.Kind == "request" ? null : op.Author, op.Key, ForumSigned(op), op.Signature) && known.Add(op.Id)).ToList();
        if (added.Count == 0) return false;
        copy.Ops.AddRange(added);
        // Authors with no known addresses are learned from the addresses in their payloads, such
        // as those in create and request operations.
        foreach (var op in added.Where(op => !store.Addresses.ContainsKey(op.Author))) Learn(op.Author, Strings(op.Payload, "addresses"));
        // Ordinal order of time plus id puts operations in time order with the id breaking ties,
        // so every copy holding the same operations replays them alike.
        copy.Ops.Sort((a, b) => string.CompareOrdinal(a.CreatedAt + a.Id, b.CreatedAt + b.Id));
        // Dropping the cached view makes ForumOf replay the whole sorted list, since an operation
        // may arrive older than ones already applied.
        forumViews.Remove(copy.Id);
        ForumChanged();
        // Operations just received may include pending requests that this peer can admit.
        ForumAdmit(copy);
        return true;
    }

    // With an open join policy an administrator admits waiting requests at once.
    private void ForumAdmit(ForumCopy copy)
    {
        var view = ForumOf(copy);
        // Only a joined administrator or owner admits, and only under an open policy.
        if (view.JoinPolicy != "open" || ForumState(copy) != "joined" || ForumRole(view) == "member") return;
        // Each approval is an operation of its own; approve does not lead back into ForumAdmit.
        foreach (var member in view.Members.Values.Where(member => member.State == "pending").ToList()) ForumAct(copy, "approve", new { peer = member.Id });
    }

    private void ForumChanged()
    {
        store.ForumVersion++;
        Save();
    }

    /// <summary>
    /// The fields the signature covers; Key and Signature themselves stay out.
    /// </summary>
    private static object ForumSigned(ForumOp op) => new { op.Id, op.Author, op.Name, op.Kind, op.Payload, op.CreatedAt };

    private ForumView ForumOf(ForumCopy copy)
    {
        // Views are built on first use and reused until ForumReceive drops them; ForumAct keeps a
        // cached view current by applying each new operation to it.
        if (forumViews.TryGetValue(copy.Id, out var view)) return view;
        view = forumViews[copy.Id] = new ForumView();
        // Refused operations are skipped during replay without notice.
        foreach (var op in copy.Ops) ForumApply(view, op);
        return view;
    }

    private ForumCopy ForumCopyOf(JsonElement parameters) =>
        store.Forums.GetValueOrDefault(S(parameters, "id")) ?? throw new IOException("This group is not on this computer.");

    /// <summary>
    /// Until the create operation is known, the name from the invite stands in.
    /// </summary>
    private string ForumName(ForumCopy copy) => ForumOf(copy) is { Owner.Length: > 0 } view ? view.Name : copy.Name;

    /// <summary>
    /// Anyone not joined counts as a plain member.
    /// </summary>
    private string ForumRole(ForumView view) => view.Members.GetValueOrDefault(store.Id) is { State: "joined" } me ? me.Role : "member";

    private string ForumState(ForumCopy copy)
    {
        var view = ForumOf(copy);
        var me = view.Members.GetValueOrDefault(store.Id);
        // Order matters: a waiting request wins, no record means "none", and a pending request
        // under an open policy reads as waiting, because admission there needs no decision.
        return copy.Requesting ? "waiting" : me is null ? "none" : me.State == "pending" && view.JoinPolicy == "open" ? "waiting" : me.State;
    }

    private IEnumerable<ForumTopic> ForumTopicsOf(ForumView view) => view.Topics.Values.Where(topic => !topic.Hidden || ForumRole(view) != "member");

    // The members to keep in touch with: the joined ones, and the invite's hosts while a request waits.
    private List<string> ForumHosts(ForumCopy copy, bool requesting = false)
    {
        var state = ForumState(copy);
        // A peer not taking part gets no hosts unless it is about to request.
        if (!requesting && state is not ("joined" or "pending" or "waiting")) return [];
        // A joined member keeps in touch with joined members only; otherwise the invite's hosts
        // are added.
        return ForumOf(copy).Members.Values.Where(member => member.State == "joined").Select(member => member.Id)
            .Concat(state == "joined" ? [] : copy.Hosts).Where(id => id != store.Id).Distinct().ToList();
    }

    // A member that is not joined sees who belongs to the group, not its discussions.
    private IEnumerable<ForumOp> ForumVisible(ForumCopy copy, string peer, IEnumerable<ForumOp> ops)
    {
        // A peer that is not joined gets only membership and setting operations.
        var joined = ForumOf(copy).Members.GetValueOrDefault(peer)?.State == "joined";
        return ops.Where(op => joined || !ForumContent.Contains(op.Kind));
    }

    private static JsonElement ReadForumInvite(string invite)
    {
        try
        {
            var text = invite.Trim();
            // Text with or without the "peerforum:" prefix is accepted; the prefix is 10
            // characters long.
            var json = JsonDocument.Parse(Convert.FromBase64String(text.StartsWith("peerforum:", StringComparison.Ordinal) ? text[10..] : text)).RootElement;
            // An invite needs a forum id and at least one member.
            if (S(json, "forum").Length > 0 && json.GetProperty("members").GetArrayLength() > 0) return json;
        }
        catch (Exception) { }
        // Every failure, from bad base64 to a missing members array, gives the same message.
        throw new IOException("This group invite is not valid. Ask a member to copy it again.");
    }

    // Checks one operation against the forum as the operations before it built it, then applies it; answers why it does not apply.
    private static string? ForumApply(ForumView view, ForumOp op)
    {
        // Actor and target are looked up before the operation applies; admin covers both the owner
        // and admin roles, and only a joined actor has either.
        var payload = op.Payload;
        var actor = view.Members.GetValueOrDefault(op.Author);
        var joined = actor?.State == "joined";
        var admin = joined && actor!.Role != "member";
        var owner = joined && actor!.Role == "owner";
        var target = view.Members.GetValueOrDefault(S(payload, "peer"));
        var topic = view.Topics.GetValueOrDefault(S(payload, "topic"));
        // When a topic is given, its section is taken from the topic rather than from the payload.
        var section = topic is null ? view.Sections.GetValueOrDefault(S(payload, "section")) : view.Sections[topic.Section];
        // Arms are tried top down, so earlier arms guard later ones: a plain member's topicPin
        // passes the joined check, finds its topic and ends at "Only administrators can do this.",
        // while an owner's update passes because owners count as admins.
        var error = op.Kind switch
        {
            "create" when view.Owner.Length > 0 => "This group exists already.",
            "create" or "update" when S(payload, "name").Trim().Length == 0 => "Enter a group name.",
            "create" => null,
            _ when view.Owner.Length == 0 => "This group is not here yet.",
            "request" => actor?.State == "banned" ? "You are banned from this group until an administrator lifts the ban." : joined ? "You are a member already." : null,
            _ when !joined => "Only joined members can do this.",
            "leave" => owner ? "The owner cannot leave the group." : null,
            "update" or "role" when !owner => "Only the owner changes roles and group settings.",
            "role" => target?.State != "joined" || target.Role == "owner" || S(payload, "role") is not ("admin" or "member") ? "Choose a joined member and a role." : null,
            "topic" or "sectionEdit" when section is null => "This section no longer exists.",
            "reply" or "topicLock" or "topicPin" or "topicHide" when topic is null => "This discussion no longer exists.",
            "topic" => section!.Locked && !admin ? "This section is locked for administrators." : S(payload, "title").Trim().Length == 0 || S(payload, "text").Trim().Length == 0 ? "Enter a title and a message." : null,
            "reply" => (topic!.Locked || topic.Hidden || section!.Locked || section.Hidden) && !admin ? "This discussion is locked for administrators." : S(payload, "text").Trim().Length == 0 ? "Write a reply first." : null,
            "update" or "topicLock" or "topicPin" or "topicHide" when admin => null,
            _ when !admin => "Only administrators can do this.",
            "sectionCreate" or "sectionEdit" => S(payload, "name").Trim().Length == 0 ? "Enter a section name." : null,
            "approve" or "decline" => target?.State != "pending" ? "This join request is no longer waiting." : null,
            "kick" or "ban" => target is null || target.Role == "owner" || (target.Role == "admin" && !owner) ? "Only the owner removes administrators." :
                target.State == "banned" || (op.Kind == "kick" && target.State is not ("joined" or "pending")) ? "This person is not a member now." : null,
            "unban" => target?.State != "banned" ? "This person is not banned." : null,
            _ => "Unknown group action: " + op.Kind
        };
        // An error leaves the view unchanged, since every change comes after this point.
        if (error is not null) return error;
        if (op.Kind is "create" or "update")
            (view.Name, view.Description, view.JoinPolicy) = (S(payload, "name").Trim(), S(payload, "description").Trim(), S(payload, "joinPolicy") == "open" ? "open" : "approval");
        if (op.Kind is "create" or "request")
            view.Members[op.Author] = new ForumMember { Id = op.Author, Role = op.Kind == "create" ? "owner" : "member", State = op.Kind == "create" ? "joined" : "pending" };
        if (op.Kind == "create") view.Owner = op.Author;
        // Each operation refreshes its author's shown name.
        if (view.Members.TryGetValue(op.Author, out var author)) author.Name = op.Name;
        if (ForumStates.TryGetValue(op.Kind, out var state))
        {
            var member = op.Kind == "leave" ? actor! : target!;
            member.State = state;
            // Moving to any state but joined drops the role to member.
            if (state != "joined") member.Role = "member";
        }
        if (op.Kind == "role") target!.Role = S(payload, "role");
        if (op.Kind is "sectionCreate" or "sectionEdit")
        {
            // A new section takes its operation's id, and an empty category becomes "Community".
            var changed = op.Kind == "sectionEdit" ? section! : view.Sections[op.Id] = new ForumSection { Id = op.Id };
            (changed.Category, changed.Name, changed.Description, changed.Locked, changed.Hidden) =
                (S(payload, "category").Trim() is { Length: > 0 } category ? category : "Community", S(payload, "name").Trim(), S(payload, "description").Trim(), B(payload, "locked"), B(payload, "hidden"));
            // Without a positive order, a section takes the section count: the third section
            // created gets 3, and an edit with no order gets the current count.
            changed.Order = N(payload, "order") > 0 ? N(payload, "order") : view.Sections.Count;
        }
        if (op.Kind == "topic")
            view.Topics[op.Id] = new ForumTopic { Id = op.Id, Section = section!.Id, Title = S(payload, "title").Trim(), Text = S(payload, "text").Trim(), Name = op.Name, CreatedAt = op.CreatedAt };
        if (op.Kind == "reply") topic!.Replies.Add((op.Name, op.CreatedAt, S(payload, "text").Trim()));
        // A missing flag reads as false, which clears the lock, pin or hidden mark.
        var flag = B(payload, "flag");
        if (op.Kind == "topicLock") topic!.Locked = flag;
        if (op.Kind == "topicPin") topic!.Pinned = flag;
        if (op.Kind == "topicHide") topic!.Hidden = flag;
        return null;
    }
}
