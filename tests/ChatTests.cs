/*
 * Checks contact handling and direct messaging through the engine's RPCs and its state snapshot.
 * Peers become contacts through Befriend, or through requestContact with an invite or with a list
 * of addresses. The tests then check the contacts, requests and conversations lists the engine
 * reports. Waits use UntilState, so assertions about remote effects only run once the peer has
 * caught up. History pages are fetched with an order cursor, newest messages last within a page.
 */
using System.Text.Json;

namespace PeerChat.Tests;

// Contacts and direct chat between two peers.
public class ChatTests
{
    /// <summary>
    /// First throws InvalidOperationException if there is no conversation with that id, so a
    /// missing conversation fails loudly.
    /// </summary>
    private static JsonElement Conversation(JsonElement state, string id) => Peer.Items(state, "conversations").First(item => item.GetProperty("id").GetString() == id);

    /// <summary>
    /// The default cursor, 9007199254740991 (2^53 - 1, the largest integer a double holds exactly),
    /// sits above any order, so the call returns the newest page.
    /// </summary>
    private static async Task<JsonElement[]> History(Peer peer, string id, long before = 9007199254740991L) =>
        (await peer.Call("history", new { conversationId = id, before })).GetProperty("messages").EnumerateArray().ToArray();

    [Fact]
    public async Task AddingAnInviteSendsARequestThatAcceptingAnswers()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        var state = await bob.UntilState(state => Peer.Has(state, "contacts", alice.Id), "bob's contact");
        // After Befriend the request has been accepted, so no pending request remains on bob's
        // side.
        Assert.Empty(Peer.Items(state.GetProperty("people"), "requests"));
        // Each side's direct conversation is keyed by the other peer's id.
        Assert.Equal("direct", Conversation(state, alice.Id).GetProperty("kind").GetString());
        Assert.Equal("direct", Conversation(await alice.State(), bob.Id).GetProperty("kind").GetString());
        // Requesting a contact that already exists does not add a second entry, as the Single
        // check below shows.
        await alice.Call("requestContact", new { invite = (await bob.State()).GetProperty("invite").GetString() });
        Assert.Single(Peer.Items(await alice.State(), "contacts"));
        // An invite with the right scheme but an unreadable body is refused as "not valid".
        Assert.Contains("not valid", await alice.ErrorOf("requestContact", new { invite = "peerchat:nonsense" }));
    }

    [Fact]
    public async Task DeclinedRequestLeavesNoContact()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        // No Befriend here: alice only sends the request, and bob must see it before he can
        // decline it.
        await alice.Call("requestContact", new { invite = (await bob.State()).GetProperty("invite").GetString() });
        await bob.UntilState(state => Peer.Has(state.GetProperty("people"), "requests", alice.Id), "the request");
        await bob.Call("declineContact", new { id = alice.Id });
        var state = await bob.State();
        Assert.Empty(Peer.Items(state.GetProperty("people"), "requests"));
        Assert.Empty(Peer.Items(state, "contacts"));
        // Declining removes the request, so a later accept finds nothing waiting.
        Assert.Contains("no longer waiting", await bob.ErrorOf("acceptContact", new { id = alice.Id }));
        Assert.Empty(Peer.Items(await alice.State(), "contacts"));
    }

    [Fact]
    public async Task MessagesAreDeliveredPagedAndRead()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        // 52 messages are sent so that the history page overflows. The earlier-page check below
        // expects exactly 2, so the first page holds the newest 50.
        for (var number = 1; number <= 52; number++) await alice.Call("send", new { conversationId = bob.Id, text = "hello " + number });
        // queued reaching 0 on the sender means every message left the outbox.
        await alice.UntilState(state => Conversation(state, bob.Id).GetProperty("queued").GetInt32() == 0, "delivery");
        Assert.Contains(alice.Events, item => item.Name == "delivery" && item.Data.GetProperty("message").GetProperty("status").GetString() == "delivered");
        await bob.UntilState(state => Conversation(state, alice.Id).GetProperty("unread").GetInt32() == 52, "the messages");
        Assert.Contains(bob.Events, item => item.Name == "chat" && item.Data.GetProperty("message").GetProperty("text").GetString() == "hello 1");
        // The message ids from this page and from the earlier page together cover all 52, so
        // markRead should bring unread to 0.
        var page = await bob.Call("history", new { conversationId = alice.Id, before = 9007199254740991L });
        var messages = page.GetProperty("messages").EnumerateArray().ToArray();
        Assert.True(page.GetProperty("hasMore").GetBoolean());
        Assert.Equal("hello 52", messages[^1].GetProperty("text").GetString());
        Assert.Equal("received", messages[^1].GetProperty("status").GetString());
        Assert.Equal(alice.Id, messages[^1].GetProperty("from").GetString());
        // The first message's order is used as an exclusive cursor, which yields the 2 oldest
        // messages, "hello 1" and "hello 2".
        var earlier = await History(bob, alice.Id, messages[0].GetProperty("order").GetInt64());
        Assert.Equal(["hello 1", "hello 2"], earlier.Select(item => item.GetProperty("text").GetString()));
        // markRead takes a conversation id and the list of message ids to mark.
        await bob.Call("markRead", new { conversationId = alice.Id, IDs = messages.Concat(earlier).Select(item => item.GetProperty("id").GetString()).ToArray() });
        var conversation = Conversation(await bob.State(), alice.Id);
        Assert.Equal(0, conversation.GetProperty("unread").GetInt32());
        Assert.Equal("hello 52", conversation.GetProperty("last").GetProperty("text").GetString());
        Assert.Equal("connected", conversation.GetProperty("connection").GetProperty("code").GetString());
    }

    [Fact]
    public async Task EmptyOrOversizedMessagesAreRefused()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        // A message that is only whitespace counts as empty.
        Assert.Contains("Write a message", await alice.ErrorOf("send", new { conversationId = bob.Id, text = "  " }));
        // 'é' takes 2 bytes in UTF-8, so 8193 of them make 16,386 bytes. That is just over the
        // 16,384-byte limit, although the text is only 8193 characters.
        Assert.Contains("16,384 bytes", await alice.ErrorOf("send", new { conversationId = bob.Id, text = new string('é', 8193) }));
        // Neither refused message was stored.
        Assert.Empty(await History(alice, bob.Id));
    }

    [Fact]
    public async Task MessageForAnOfflineContactWaitsUntilItStartsAgain()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        bob.Stop();
        // Waits until alice's view of bob is no longer connected, so the message below is queued
        // and not delivered.
        await alice.UntilState(state => Conversation(state, bob.Id).GetProperty("connection").GetProperty("code").GetString() != "connected", "bob offline");
        await alice.Call("send", new { conversationId = bob.Id, text = "are you there?" });
        var state = await alice.UntilState(state => Conversation(state, bob.Id).GetProperty("queued").GetInt32() == 1, "queued");
        Assert.Equal("Offline", Conversation(state, bob.Id).GetProperty("connection").GetProperty("label").GetString());
        // Retrying while bob is still offline leaves the message queued rather than failing it.
        await alice.Call("retry", new { conversationId = bob.Id });
        Assert.Equal("queued", (await History(alice, bob.Id))[0].GetProperty("status").GetString());
        // Bob's engine restarts with the same identity, and the queued message then goes out.
        await bob.RestartAsync();
        await alice.UntilState(state => Conversation(state, bob.Id).GetProperty("queued").GetInt32() == 0, "delivery after restart");
        Assert.Equal("are you there?", (await History(bob, alice.Id))[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task ProfileEditsReachTheContact()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await Peer.Befriend(alice, bob);
        // Waits until bob has alice's profile at all, so the version read next is a baseline taken
        // after that first copy.
        await Peer.Until(async () => (await bob.Call("profiles")).GetProperty("contacts").TryGetProperty(alice.Id, out _), "alice's profile");
        // profileVersion rises whenever bob's stored profiles change. Waiting for it to exceed
        // this baseline tells the test the update arrived.
        var version = (await bob.State()).GetProperty("profileVersion").GetInt32();
        await alice.Call("updateProfile", new { username = "Alice Liddell", avatar = (string?)null, details = new { bio = "Curious", location = "", website = "", interests = "" } });
        await bob.UntilState(state => state.GetProperty("profileVersion").GetInt32() > version, "the new profile");
        var profile = (await bob.Call("profiles")).GetProperty("contacts").GetProperty(alice.Id);
        Assert.Equal("Alice Liddell", profile.GetProperty("username").GetString());
        Assert.Equal("Curious", profile.GetProperty("details").GetProperty("bio").GetString());
        // In CoreTests a first update gives revision 1, so revision 2 here means this profile
        // already had one earlier revision.
        Assert.Equal(2, profile.GetProperty("revision").GetInt32());
        // The contact's new username also renames the direct conversation.
        Assert.Equal("Alice Liddell", Conversation(await bob.State(), alice.Id).GetProperty("name").GetString());
    }

    [Fact]
    public async Task SharedContactsCanBeAskedToConnect()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await using var carol = await Peer.StartAsync("carol");
        await Peer.Befriend(alice, bob);
        await Peer.Befriend(carol, bob);
        // Listing a contact's contacts is refused until that contact turns sharing on.
        Assert.Contains("not enabled contact sharing", await alice.ErrorOf("contactsShared", new { contact = bob.Id }));
        await bob.Call("shareContacts", new { enabled = true });
        Assert.True((await bob.State()).GetProperty("people").GetProperty("shareContacts").GetBoolean());
        var people = (await alice.Call("contactsShared", new { contact = bob.Id })).GetProperty("people").EnumerateArray().ToArray();
        // Bob shares his contacts alice and carol; only carol comes back, so the asking peer is
        // left out of the list.
        var person = Assert.Single(people);
        Assert.Equal(carol.Id, person.GetProperty("id").GetString());
        Assert.Equal("carol", person.GetProperty("name").GetString());
        // A request can be addressed with raw addresses instead of an invite, here the addresses
        // shared by bob.
        await alice.Call("requestContact", new { addresses = person.GetProperty("addresses").EnumerateArray().Select(item => item.GetString()).ToArray() });
        await carol.UntilState(state => Peer.Has(state.GetProperty("people"), "requests", alice.Id), "the request from a shared contact");
    }
}
