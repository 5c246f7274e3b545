/*
 * Exercises voice and video calls between separately started Peer engines. The tests drive the
 * calls through RPCs (startCall, answerCall, endCall, callMedia) and check both the direct replies
 * and the "call" and "call-media" events that the other side records. The helpers build on each
 * other: RingAsync befriends the two peers and waits until the callee sees the call ringing, and
 * ConnectAsync adds an answer and waits for the caller to see the call connected. Each test starts
 * fresh peers and disposes them through await using.
 */
using System.Text.Json;

namespace PeerChat.Tests;

public class CallsTests
{
    /// <summary>
    /// GetProperty throws KeyNotFoundException when the key is absent, so a missing field fails the
    /// test right here. The ! assumes the value is a JSON string.
    /// </summary>
    private static string S(JsonElement json, string key) => json.GetProperty(key).GetString()!;

    // The newest event of this name that matches, as MainWindow's OnEngineEvent receives it.
    private static async Task<JsonElement> Event(Peer peer, string name, Func<JsonElement, bool> match) =>
        (JsonElement)await Peer.Until<object>(() => Task.FromResult(peer.Events.Where(item => item.Name == name && match(item.Data)).Select(item => (object?)item.Data).LastOrDefault()), name);

    /// <summary>
    /// Matches on the nested "call" object's id and state. Event takes the newest matching item, so
    /// a wait for "connected" is not satisfied by an earlier "ringing" event of the same call.
    /// </summary>
    private static Task<JsonElement> CallEvent(Peer peer, string id, string state) =>
        Event(peer, "call", data => S(data.GetProperty("call"), "id") == id && S(data.GetProperty("call"), "state") == state);

    /// <summary>
    /// Befriends the pair first and returns the id that startCall replied with. It only returns
    /// once the callee has seen that id ringing, so a caller can answer at once.
    /// </summary>
    private static async Task<string> RingAsync(Peer alice, Peer bob)
    {
        await Peer.Befriend(alice, bob);
        var id = S(await alice.Call("startCall", new { target = bob.Id, mode = "voice" }), "id");
        await CallEvent(bob, id, "ringing");
        return id;
    }

    private static async Task<string> ConnectAsync(Peer alice, Peer bob)
    {
        var id = await RingAsync(alice, bob);
        // Bob answers as the callee, and the helper waits for Alice's own "connected" event, so
        // both ends agree before media is sent.
        await bob.Call("answerCall", new { id });
        await CallEvent(alice, id, "connected");
        return id;
    }

    [Fact]
    public async Task CallingAContactRingsThere()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        var call = await alice.Call("startCall", new { target = bob.Id, mode = "video" });
        // The tuple comparison checks five fields at once, from the caller's view: outgoing, aimed
        // at bob's id, named "bob".
        Assert.Equal(("ringing", "outgoing", bob.Id, "bob", "video"), (S(call, "state"), S(call, "direction"), S(call, "target"), S(call, "name"), S(call, "mode")));
        var ringing = (await CallEvent(bob, S(call, "id"), "ringing")).GetProperty("call");
        // The same call seen by the callee is mirrored: incoming, with alice as both target and
        // name, and the mode is kept.
        Assert.Equal(("incoming", alice.Id, "alice", "video"), (S(ringing, "direction"), S(ringing, "target"), S(ringing, "name"), S(ringing, "mode")));
    }

    [Fact]
    public async Task AnsweringConnectsBothSides()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await RingAsync(alice, bob);
        var answered = await bob.Call("answerCall", new { id });
        // answerCall replies with the callee's own view of the call, which is already connected.
        Assert.Equal(("connected", "incoming"), (S(answered, "state"), S(answered, "direction")));
        await CallEvent(bob, id, "connected");
        var call = (await CallEvent(alice, id, "connected")).GetProperty("call");
        // On the caller's side the participants list records the callee's state; in this
        // two-person call its first entry is bob.
        Assert.Equal("connected", S(call.GetProperty("participants")[0], "state"));
    }

    [Fact]
    public async Task MediaReachesTheOtherSide()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await ConnectAsync(alice, bob);
        // callMedia returns true once the packet is accepted. The audio text and rate are passed
        // through unchanged, and bob's event adds the call id.
        Assert.True((await alice.Call("callMedia", new { id, packet = new { audio = "AAEC", rate = 16000 } })).GetBoolean());
        var packet = (await Event(bob, "call-media", _ => true)).GetProperty("packet");
        Assert.Equal((id, "AAEC", 16000), (S(packet, "id"), S(packet, "audio"), packet.GetProperty("rate").GetInt32()));
    }

    [Fact]
    public async Task HangingUpDecliningAndOfflineEndTheCall()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await ConnectAsync(alice, bob);
        // Hanging up a connected call ends it at once for the caller. The callee's reason names
        // who ended it.
        Assert.Equal("ended", S(await alice.Call("endCall", new { id }), "state"));
        Assert.Equal("alice ended the call.", S((await CallEvent(bob, id, "ended")).GetProperty("call"), "reason"));
        var second = S(await alice.Call("startCall", new { target = bob.Id, mode = "voice" }), "id");
        await CallEvent(bob, second, "ringing");
        // Ending a call that is still ringing, from the callee's side, counts as a decline. The
        // wording is "You" locally and the callee's name remotely.
        Assert.Equal("You declined the call.", S(await bob.Call("endCall", new { id = second }), "reason"));
        Assert.Equal("bob declined the call.", S((await CallEvent(alice, second, "ended")).GetProperty("call"), "reason"));
        bob.Stop();
        // Waits until alice sees every contact as disconnected. Otherwise startCall could still
        // reach bob's stopped engine and would not fail with "not reachable".
        await alice.UntilState(state => Peer.Items(state, "contacts").All(contact => !contact.GetProperty("connected").GetBoolean()), "bob's peer to stop");
        // Calling an offline contact does not throw: the reply is a call that is already ended,
        // with a reason.
        var offline = await alice.Call("startCall", new { target = bob.Id, mode = "voice" });
        Assert.Equal("ended", S(offline, "state"));
        Assert.Contains("not reachable", S(offline, "reason"));
    }

    [Fact]
    public async Task ACallEndsWhenTheOtherSideGoes()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await ConnectAsync(alice, bob);
        // Stopping bob's engine mid-call is reported to alice with the same reason text as a
        // hangup by bob.
        bob.Stop();
        Assert.Equal("bob ended the call.", S((await CallEvent(alice, id, "ended")).GetProperty("call"), "reason"));
    }

    [Fact]
    public async Task AnEndedCallRefusesAnswerAndMedia()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await RingAsync(alice, bob);
        // The caller ends before any answer, which counts as a cancel rather than a hang-up or a
        // decline.
        await alice.Call("endCall", new { id });
        await CallEvent(bob, id, "ended");
        // After the call ends, answering is refused on the callee's side and media on the caller's
        // side. Each error repeats the end reason from that side's view.
        Assert.Equal("alice cancelled the call.", await bob.ErrorOf("answerCall", new { id }));
        Assert.Equal("You cancelled the call.", await alice.ErrorOf("callMedia", new { id, packet = new { audio = "AAEC" } }));
    }

    [Fact]
    public async Task MediaForAnotherCallIsNotDelivered()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await ConnectAsync(alice, bob);
        // A call id that matches no running call fails with "not running" and sends nothing.
        Assert.Contains("not running", await alice.ErrorOf("callMedia", new { id = "0123456789abcdef", packet = new { audio = "AAEC" } }));
        // The packet carries its own id field, yet bob's event below reports the outer call id, so
        // the engine stamps the real id over it.
        Assert.True((await alice.Call("callMedia", new { id, packet = new { id = "0123456789abcdef", audio = "AQID" } })).GetBoolean());
        var packet = (await Event(bob, "call-media", _ => true)).GetProperty("packet");
        Assert.Equal((id, "AQID"), (S(packet, "id"), S(packet, "audio")));
        // Exactly one call-media event reached bob, so the packet refused above was never
        // delivered.
        Assert.Single(bob.Events, item => item.Name == "call-media");
    }

    [Fact]
    public async Task GroupCallRingsEveryJoinedMember()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await using var carol = await Peer.StartAsync("carol");
        await Peer.Befriend(alice, bob);
        await Peer.Befriend(alice, carol);
        var group = S(await alice.Call("createGroup", new { name = "Trip", people = new[] { bob.Id, carol.Id } }), "id");
        foreach (var peer in new[] { bob, carol })
        {
            // Each member waits for the invitation to appear among its conversations before
            // joining, because joinGroup needs the group to be known.
            await peer.UntilState(state => Peer.Has(state, "conversations", group), "the invitation");
            await peer.Call("joinGroup", new { id = group });
        }
        // All three peers must count 3 members before the call starts; otherwise the ring could
        // reach an incomplete member list.
        foreach (var peer in new[] { alice, bob, carol })
            await peer.UntilState(state => Peer.Items(state, "conversations").Any(item => S(item, "id") == group && item.GetProperty("memberCount").GetInt32() == 3), "three members");
        // A group is called through the "group:" prefix on its id rather than through a peer id.
        var id = S(await alice.Call("startCall", new { target = "group:" + group, mode = "voice" }), "id");
        await CallEvent(bob, id, "ringing");
        await CallEvent(carol, id, "ringing");
        await bob.Call("answerCall", new { id });
        // Waits for an event from alice in which bob specifically is connected, since carol has
        // not answered and the call as a whole stays open.
        var call = (await Event(alice, "call", data => S(data.GetProperty("call"), "id") == id && data.GetProperty("call").GetProperty("participants").EnumerateArray().Any(person => S(person, "id") == bob.Id && S(person, "state") == "connected"))).GetProperty("call");
        Assert.Equal("group:" + group, S(call, "target"));
        Assert.True((await alice.Call("callMedia", new { id, packet = new { audio = "AQID" } })).GetBoolean());
        await Event(bob, "call-media", _ => true);
        // Carol only rang and never answered, so the media went to bob alone.
        Assert.DoesNotContain(carol.Events, item => item.Name == "call-media");
    }
}
