/*
 * Exercises group conversations led by alice, whose friendships with bob and carol let her invite
 * them. xUnit builds a new instance for each test, so InitializeAsync starts three fresh peers and
 * DisposeAsync tears them down together. Invitees first see a group as pending and only count as
 * members after joinGroup; Joined brings all three to a shared count of three, and most tests
 * start from there. State and history change asynchronously, so Group and Message poll until a
 * matching conversation or message appears, then return it.
 */
using System.Text.Json;

namespace PeerChat.Tests;

// Group chats. Alice befriends bob and carol, who are not each other's contacts.
public class GroupsTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before each test body runs.
    /// </summary>
    private Peer alice = null!, bob = null!, carol = null!;

    /// <summary>
    /// Starts the three peers in turn, then befriends each of bob and carol with alice as the
    /// asking side.
    /// </summary>
    public async Task InitializeAsync()
    {
        (alice, bob, carol) = (await Peer.StartAsync("alice"), await Peer.StartAsync("bob"), await Peer.StartAsync("carol"));
        await Peer.Befriend(alice, bob);
        await Peer.Befriend(alice, carol);
    }

    /// <summary>
    /// Disposes all three peers at once; each one deletes its own folder.
    /// </summary>
    public Task DisposeAsync() => Task.WhenAll(new[] { alice, bob, carol }.Select(peer => peer.DisposeAsync().AsTask()));

    private static string? S(JsonElement json, string key) => json.GetProperty(key).GetString();

    private static int Count(JsonElement group) => group.GetProperty("memberCount").GetInt32();

    /// <summary>
    /// Only alice creates groups here; the answer carries the new id.
    /// </summary>
    private async Task<string> Create(params string[] people) => S(await alice.Call("createGroup", new { name = "Trip", people }), "id")!;

    // Bob and carol join alice's "Trip"; every side counts three members.
    private async Task<string> Joined()
    {
        var id = await Create(bob.Id, carol.Id);
        foreach (var peer in new[] { bob, carol })
        {
            // Waits until the invitation shows as pending on that peer, so joinGroup names a group
            // the peer already lists.
            await Pending(peer, id);
            await peer.Call("joinGroup", new { id });
        }
        foreach (var peer in new[] { alice, bob, carol }) await Group(peer, id, item => Count(item) == 3);
        return id;
    }

    /// <summary>
    /// Cast&lt;object&gt; boxes the matching JsonElement, so FirstOrDefault gives null while
    /// nothing matches, which Peer.Until treats as not yet; the result is then unboxed.
    /// </summary>
    private static async Task<JsonElement> Group(Peer peer, string id, Func<JsonElement, bool> condition) =>
        (JsonElement)await Peer.Until(async () => Peer.Items(await peer.State(), "conversations").Where(item => S(item, "id") == id && condition(item)).Cast<object>().FirstOrDefault(), "the group");

    /// <summary>
    /// Asks for messages before a very large bound, in effect from the newest end.
    /// </summary>
    private static async Task<JsonElement[]> History(Peer peer, string id) =>
        (await peer.Call("history", new { conversationId = id, before = 9007199254740991L })).GetProperty("messages").EnumerateArray().ToArray();

    private static async Task<JsonElement> Message(Peer peer, string id, Func<JsonElement, bool> condition) =>
        (JsonElement)await Peer.Until(async () => (await History(peer, id)).Where(condition).Cast<object>().FirstOrDefault(), "the message");

    private static Task<JsonElement> Pending(Peer peer, string id) => Group(peer, id, item => S(item, "groupState") == "pending");

    [Fact]
    public async Task CreatingAGroupInvitesTheContacts()
    {
        var id = await Create(bob.Id, carol.Id);
        var own = await Group(alice, id, _ => true);
        // Alice counts as the only member until the invitees join.
        Assert.Equal(("group", "joined", 1), (S(own, "kind"), S(own, "groupState"), Count(own)));
        Assert.Equal("Trip", S(await Pending(bob, id), "name"));
        // Bob was also notified through a groups event.
        Assert.Contains(bob.Events, item => item.Name == "groups");
        // A pending invitee cannot post.
        Assert.Contains("Join this group", await bob.ErrorOf("send", new { conversationId = id, text = "hi" }));
    }

    [Fact]
    public async Task JoiningCountsMembersAndWhoLeftGetsNoNewMessages()
    {
        var id = await Joined();
        // Carol posts before leaving, so her history holds exactly one message to check at the
        // end.
        await carol.Call("send", new { conversationId = id, text = "bye" });
        await carol.Call("leaveGroup", new { id });
        await Group(carol, id, item => S(item, "groupState") == "left");
        foreach (var peer in new[] { alice, bob }) await Group(peer, id, item => Count(item) == 2);
        await alice.Call("send", new { conversationId = id, text = "after" });
        var sent = await Message(alice, id, item => S(item, "status") == "delivered");
        // Receipts are keyed by recipient, and only bob is left to receive.
        Assert.Equal([bob.Id], sent.GetProperty("receipts").EnumerateObject().Select(item => item.Name));
        // Single shows that carol got nothing after she left.
        Assert.Equal("bye", S((await History(carol, id)).Single(), "text"));
    }

    [Fact]
    public async Task EditsReachMembersWhenTheyConnect()
    {
        var id = await Create(bob.Id);
        await Pending(bob, id);
        bob.Stop();
        // Waits until alice sees bob disconnected, so the rename and the new member happen while
        // he is offline.
        await alice.UntilState(state => !Peer.Items(state, "contacts").Single(item => S(item, "id") == bob.Id).GetProperty("connected").GetBoolean(), "bob offline");
        await alice.Call("updateGroup", new { id, name = "Holiday", people = new[] { bob.Id, carol.Id } });
        await Group(carol, id, item => S(item, "name") == "Holiday" && S(item, "groupState") == "pending");
        await bob.RestartAsync();
        await Group(bob, id, item => S(item, "name") == "Holiday");
        // Bob also learns the new member list, with carol still pending.
        Assert.Contains((await bob.Call("groupDetails", new { groupId = id })).GetProperty("members").EnumerateArray(), item => S(item, "id") == carol.Id && S(item, "state") == "pending");
        await alice.Call("updateGroup", new { id, name = "Holiday", people = new[] { bob.Id } });
        // Leaving carol out of people turns her state to removed.
        await Group(carol, id, item => S(item, "groupState") == "removed");
    }

    [Fact]
    public async Task MessagesReachEveryJoinedMemberAndWaitForOfflineOnes()
    {
        var id = await Joined();
        await bob.Call("send", new { conversationId = id, text = "hello all" });
        await Message(carol, id, item => S(item, "text") == "hello all" && S(item, "from") == bob.Id && S(item, "group") == id);
        var sent = await Message(bob, id, item => S(item, "status") == "delivered");
        // One receipt for each other joined member: alice and carol.
        Assert.Equal(2, sent.GetProperty("receipts").EnumerateObject().Count());
        carol.Stop();
        await alice.Call("send", new { conversationId = id, text = "later" });
        // Waits for bob's receipt first, so the overall status is read while only carol's delivery
        // is outstanding.
        var waiting = await Message(alice, id, item => S(item, "text") == "later" && S(item.GetProperty("receipts").GetProperty(bob.Id), "status") == "delivered");
        // While carol's receipt is queued, the message as a whole stays queued.
        Assert.Equal(("queued", "queued"), (S(waiting, "status"), S(waiting.GetProperty("receipts").GetProperty(carol.Id), "status")));
        await carol.RestartAsync();
        // Once carol is back, the whole message turns delivered.
        await Message(alice, id, item => S(item, "text") == "later" && S(item, "status") == "delivered");
    }

    [Fact]
    public async Task RemovingAnOfflineMemberSettlesWhatWaitedForThem()
    {
        var id = await Joined();
        carol.Stop();
        await alice.Call("send", new { conversationId = id, text = "later" });
        // Waits for the state where bob has the message and carol still does not.
        await Message(alice, id, item => S(item, "text") == "later" && S(item, "status") == "queued" && S(item.GetProperty("receipts").GetProperty(bob.Id), "status") == "delivered");
        await alice.Call("updateGroup", new { id, name = "Trip", people = new[] { bob.Id } });
        // Removing carol settles the message at once: history is read without polling and already
        // shows delivered.
        Assert.Equal("delivered", S((await History(alice, id)).Single(item => S(item, "text") == "later"), "status"));
        // The group's queued count drops back to zero.
        Assert.Equal(0, (await Group(alice, id, _ => true)).GetProperty("queued").GetInt32());
    }

    [Fact]
    public async Task PicturesReachMembers()
    {
        var id = await Joined();
        // An 8×8 grey baseline JPEG.
        var data = "/9j/2wBDAAEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQH/wAALCAAIAAgBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAAP/EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AP//Z";
        await alice.Call("send", new { conversationId = id, text = "view", file = new { name = "Hill", mimeType = "image/jpeg", data } });
        // Polls carol's history for the message that carries an image.
        var message = await Message(carol, id, item => item.TryGetProperty("image", out _));
        Assert.Equal(("view", 8), (S(message, "text"), message.GetProperty("image").GetProperty("width").GetInt32()));
        // The picture fetched by message id matches what alice sent.
        Assert.Equal(data, S(await carol.Call("chatImage", new { id, messageId = S(message, "id"), sender = alice.Id }), "data"));
        // A text/plain attachment is refused.
        Assert.Contains("Only JPEG and PNG", await alice.ErrorOf("send", new { conversationId = id, text = "", file = new { name = "a.txt", mimeType = "text/plain", data = "bm90ZXM=" } }));
    }

    [Fact]
    public async Task MembersShareProfilesAndCanBecomeContacts()
    {
        var id = await Joined();
        var details = await carol.Call("groupDetails", new { groupId = id });
        var member = details.GetProperty("members").EnumerateArray().Single(item => S(item, "id") == bob.Id);
        // Carol and bob meet only through the group, so bob is listed but not as her contact.
        Assert.Equal(("Trip", "bob", "joined", false), (S(details, "name"), S(member, "name"), S(member, "state"), member.GetProperty("contact").GetBoolean()));
        // Waits until bob's profile appears under contacts in carol's profiles.
        await Peer.Until(async () => (await carol.Call("profiles")).GetProperty("contacts").TryGetProperty(bob.Id, out _), "bob's profile");
        // Carol requests contact using the addresses listed on bob's member entry, and bob must
        // then see the request.
        await carol.Call("requestContact", new { addresses = member.GetProperty("addresses").EnumerateArray().Select(item => item.GetString()).ToArray() });
        await bob.UntilState(state => Peer.Has(state.GetProperty("people"), "requests", carol.Id), "carol's request");
    }

    [Fact]
    public async Task AGroupNeedsANameAndAtMost15Others()
    {
        Assert.Contains("name", await alice.ErrorOf("createGroup", new { name = " ", people = new[] { bob.Id } }));
        // Sixteen others is one more than the 15 the error is expected to mention.
        Assert.Contains("15", await alice.ErrorOf("createGroup", new { name = "Crowd", people = Enumerable.Range(0, 16).Select(_ => Engine.Hex(16)) }));
    }
}
