/*
 * Runs voice and video calls, keeping each call only in memory. A local request starts or answers
 * a call by asking every other person over their peer link. The call, callAnswer, callMedia and
 * callEnd peer messages update the matching Call on the other side, so each side keeps its own
 * record of who is ringing, connected or left. Media packets pass only between people who are
 * connected in a connected call. A ringing call ends by itself after a timeout, and a closed link
 * counts as that person leaving.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PeerChat;

// Voice and video calls, kept in memory: the caller rings each person, every side keeps who is in the call, media goes peer to peer.
public sealed partial class Engine
{
    /// <summary>
    /// Keyed by call id. Ended calls stay here, so a repeated invite is ignored and endCall can
    /// still find them.
    /// </summary>
    private readonly Dictionary<string, Call> calls = [];

    private sealed class Call
    {
        /// <summary>
        /// State goes from ringing to connected to ended. People maps each other person to ringing,
        /// connected or left, and this peer is never a key.
        /// </summary>
        public string Id = "", Target = "", Name = "", Mode = "", State = "ringing", Direction = "", Reason = "";
        public Dictionary<string, string> People = [];
        public bool Group => Target.StartsWith("group:", StringComparison.Ordinal);
    }

    private object View(Call call) => new
    {
        call.Id, call.Target, call.Name, call.Mode, call.State, call.Direction, call.Reason,
        participants = call.People.Select(person => new { id = person.Key, name = ContactName(person.Key), state = person.Value }).ToList()
    };

    // Callers hold the lock.
    private Call RunningCall(string id) =>
        !calls.TryGetValue(id, out var call) ? throw new IOException("This call is not running.")
        : call.State == "ended" ? throw new IOException(call.Reason) : call;

    private void Changed(Call call) => Emit("call", new { call = View(call) });

    // Callers hold the lock. Ends the call here and tells everyone still in it.
    private void EndCall(Call call, string reason)
    {
        // Ending twice does nothing, so racing timers, closed links and callEnd messages end a
        // call only once. People already marked left are not told.
        if (call.State == "ended") return;
        var others = call.People.Where(person => person.Value != "left").Select(person => person.Key).ToList();
        call.State = "ended";
        call.Reason = reason;
        Changed(call);
        // Sends run on the thread pool, so nothing is awaited while the caller holds the lock.
        foreach (var id in others) _ = Task.Run(() => SendAsync(id, new { type = "callEnd", id = call.Id }));
    }

    /// <summary>
    /// After the delay, ends the call only if it is still ringing. An answered or already ended
    /// call is left alone.
    /// </summary>
    private void StopRinging(Call call, int seconds, string reason) => _ = Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
    {
        lock (gate) if (call.State == "ringing") EndCall(call, reason);
    });

    // Callers hold the lock. Someone left the call: they hung up, or their link closed.
    private void Left(Call call, string id)
    {
        var who = ContactName(id);
        // The reason is worded from this side. Once connected, the person ended the call. While
        // ringing, the other side of an incoming call is its caller, who cancelled, and on an
        // outgoing call it is a callee, who declined.
        var reason = call.State != "ringing" ? who + " ended the call." : call.Direction == "incoming" ? who + " cancelled the call." : who + " declined the call.";
        call.People[id] = "left";
        // A direct call ends at once. A ringing incoming group call lasts while someone is
        // connected, which at first is only the caller. Any other group call lasts while anyone is
        // connected or still ringing.
        if (!call.Group) EndCall(call, reason);
        else if (call.State == "ringing" && call.Direction == "incoming" ? !call.People.ContainsValue("connected") : !call.People.Values.Any(state => state is "connected" or "ringing"))
            EndCall(call, "Everyone else left the call.");
        else Changed(call);
    }

    partial void RegisterCalls()
    {
        // A closed link counts as that peer leaving each active call where it was ringing or
        // connected.
        closedHooks.Add(peer =>
        {
            foreach (var call in calls.Values.Where(call => call.State != "ended" && call.People.GetValueOrDefault(peer) is "ringing" or "connected").ToList()) Left(call, peer);
        });
        OnAsync("startCall", async parameters =>
        {
            var target = S(parameters, "target");
            var mode = S(parameters, "mode");
            if (mode is not ("voice" or "video")) throw new IOException("Choose a voice or a video call.");
            Call call;
            List<string> people;
            lock (gate)
            {
                string title;
                if (target.StartsWith("group:", StringComparison.Ordinal))
                {
                    var group = CallGroup(target[6..]) ?? throw new IOException("Join this group before calling it.");
                    (title, people) = (group.Name, group.Members.Where(id => id != store.Id).Distinct().ToList());
                    if (people.Count == 0) throw new IOException("No other member has joined this group yet.");
                }
                else if (store.Contacts.ContainsKey(target)) (title, people) = (ContactName(target), [target]);
                else throw new IOException("Choose a contact to call.");
                call = new Call { Id = Hex(16), Target = target, Name = title, Mode = mode, Direction = "outgoing", People = people.ToDictionary(id => id, _ => "ringing") };
                calls[call.Id] = call;
            }
            // The invite carries the bare group id and every member including this peer, so each
            // callee can rebuild the same People set.
            var invite = new { type = "call", id = call.Id, mode, group = call.Group ? target[6..] : "", people = people.Append(store.Id).ToList() };
            // Invites go out in parallel outside the lock. A callee that cannot be asked is marked
            // left, and its error text is kept.
            var failures = await Task.WhenAll(people.Select(async id =>
            {
                try
                {
                    await AskAsync(id, invite);
                    return null;
                }
                catch (IOException error)
                {
                    lock (gate) call.People[id] = "left";
                    return error.Message;
                }
            }));
            lock (gate)
            {
                // If nobody was reached, the call ends now, and a direct call takes its only
                // callee's error as the reason. The timer started next then finds the call no
                // longer ringing.
                if (call.People.Values.All(state => state == "left"))
                    EndCall(call, call.Group ? "No member of " + call.Name + " could be reached." : failures[0] ?? "The call ended.");
                StopRinging(call, 60, "Nobody answered.");
                return View(call);
            }
        });
        OnPeer("call", (link, message) =>
        {
            var id = S(message, "id");
            if (calls.ContainsKey(id)) return true;
            // Only one unended call is allowed at a time, so a second invite is refused as busy.
            if (calls.Values.Any(call => call.State != "ended")) throw new IOException(DisplayName + " is in another call.");
            string target, title;
            var members = Strings(message, "people");
            if (S(message, "group") is { Length: > 0 } groupId)
            {
                var group = CallGroup(groupId);
                if (group is null || !group.Value.Members.Contains(link.Id)) throw new IOException(DisplayName + " has not joined this group.");
                (target, title, members) = ("group:" + groupId, group.Value.Name, members.Where(group.Value.Members.Contains).ToList());
            }
            else if (store.Contacts.ContainsKey(link.Id)) (target, title, members) = (link.Id, ContactName(link.Id), [link.Id]);
            else throw new IOException("Only contacts can call " + DisplayName + ".");
            // The inviter starts as connected and everyone else as ringing. The mode is voice
            // unless video was asked for.
            var call = new Call
            {
                Id = id, Target = target, Name = title, Mode = S(message, "mode") == "video" ? "video" : "voice", Direction = "incoming",
                People = members.Append(link.Id).Where(person => person != store.Id).Distinct().ToDictionary(person => person, person => person == link.Id ? "connected" : "ringing")
            };
            calls[id] = call;
            Changed(call);
            // The caller's 60-second timer starts only after its invites return, so it usually
            // fires first, and its callEnd cancels the call on this side. This longer timer covers
            // a callEnd that never arrives.
            StopRinging(call, 70, "Missed call.");
            return true;
        });
        OnAsync("answerCall", async parameters =>
        {
            Call call;
            List<string> others;
            lock (gate)
            {
                call = RunningCall(S(parameters, "id"));
                if (call.Direction != "incoming" || call.State != "ringing") throw new IOException("This call is not ringing.");
                others = call.People.Where(person => person.Value != "left").Select(person => person.Key).ToList();
            }
            // Each reply is that peer's own call state: the caller answers connected, and a group
            // member who has not answered yet answers ringing. A null reply or a failure counts as
            // left.
            var answers = await Task.WhenAll(others.Select(async id =>
            {
                try { return (id, (await AskAsync(id, new { type = "callAnswer", id = call.Id })).GetString() ?? "left", ""); }
                catch (IOException error) { return (id, "left", error.Message); }
            }));
            lock (gate)
            {
                // If the call changed while the answers were out, the answers are dropped.
                if (call.State != "ringing") return View(call);
                foreach (var (id, state, _) in answers) call.People[id] = state;
                // The call connects if anyone is connected. Otherwise it ends, and a direct call
                // uses the first non-empty error as the reason.
                if (!call.People.ContainsValue("connected"))
                    EndCall(call, call.Group ? "Everyone else left the call." : answers.Select(answer => answer.Item3).FirstOrDefault(text => text.Length > 0) ?? "The call ended.");
                else
                {
                    call.State = "connected";
                    Changed(call);
                }
                return View(call);
            }
        });
        OnPeer("callAnswer", (link, message) =>
        {
            var call = RunningCall(S(message, "id"));
            if (!call.People.ContainsKey(link.Id)) throw new IOException("You are not in this call.");
            call.People[link.Id] = "connected";
            // The first answer connects an outgoing call. In an incoming group call, another
            // member's answer marks only that member. The returned state becomes this peer's entry
            // on the answering side.
            if (call.Direction == "outgoing") call.State = "connected";
            Changed(call);
            return call.State;
        });
        OnAsync("callMedia", async parameters =>
        {
            List<string> to;
            object message;
            lock (gate)
            {
                var call = RunningCall(S(parameters, "id"));
                if (!parameters.TryGetProperty("packet", out var packet) || packet.ValueKind != JsonValueKind.Object) throw new IOException("This media packet is not valid.");
                if (call.State != "connected") return false;
                to = call.People.Where(person => person.Value == "connected").Select(person => person.Key).ToList();
                message = new { type = "callMedia", id = call.Id, packet };
            }
            var sent = await Task.WhenAll(to.Select(id => SendAsync(id, message)));
            // False when there was nobody to send to or any send failed.
            return sent.Length > 0 && sent.All(done => done);
        });
        OnPeer("callMedia", (link, message) =>
        {
            if (calls.TryGetValue(S(message, "id"), out var call) && call.State == "connected" && call.People.GetValueOrDefault(link.Id) == "connected"
                && message.TryGetProperty("packet", out var packet) && packet.ValueKind == JsonValueKind.Object)
            {
                // The packet is copied so the call id and sender can be added, overwriting any
                // such fields already in it.
                var copy = JsonObject.Create(packet)!;
                copy["id"] = call.Id;
                copy["from"] = link.Id;
                Emit("call-media", new { packet = copy });
            }
            return null;
        });
        On("endCall", parameters =>
        {
            // Ended calls are found too, so ending a call again only returns its view.
            if (!calls.TryGetValue(S(parameters, "id"), out var call)) throw new IOException("This call is not running.");
            EndCall(call, call.State != "ringing" ? (call.Group ? "You left the call." : "You ended the call.")
                : call.Direction == "incoming" ? "You declined the call." : "You cancelled the call.");
            return View(call);
        });
        OnPeer("callEnd", (link, message) =>
        {
            // Only a person listed in the call can end it here, and only through Left, so a group
            // call goes on while others remain.
            if (calls.TryGetValue(S(message, "id"), out var call) && call.State != "ended" && call.People.ContainsKey(link.Id)) Left(call, link.Id);
            return null;
        });
    }
}
