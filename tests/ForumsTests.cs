/*
 * Drives forums through forumCreate, forumInvite, forumJoin and forumAct, and reads them back
 * through forums, forumDetails, forumTopics and forumTopic, with alice as the creator in every
 * test. Reads go through F, which flattens chosen properties into one space-separated string, so
 * most checks compare a single string such as "Chess club joined owner 1 0 0". Changes made on one
 * peer reach the others asynchronously. Checks across peers therefore poll through the Until
 * overloads, while checks on the peer that just acted read once. The last test stops and restarts
 * peers to show copies catching up.
 */
using System.Text.Json;

namespace PeerChat.Tests;

public class ForumsTests
{
    /// <summary>
    /// Returns the new forum's id; name and description are fixed and only the join policy varies.
    /// </summary>
    private static async Task<string> Create(Peer owner, string joinPolicy) =>
        F(await owner.Call("forumCreate", new { name = "Chess club", description = "Openings", joinPolicy }), "id");

    /// <summary>
    /// The invite string comes from the inviter, who in the sync test is a member rather than the
    /// owner; the joiner's forumJoin answer is returned.
    /// </summary>
    private static async Task<JsonElement> Join(Peer inviter, Peer joiner, string id) =>
        await joiner.Call("forumJoin", new { invite = (await inviter.Call("forumInvite", new { id })).GetString() });

    private static Task<JsonElement> Details(Peer peer, string id) => peer.Call("forumDetails", new { id });

    /// <summary>
    /// JsonElement.ToString gives strings unquoted, numbers as their text and booleans as True or
    /// False, so F(section, "id", "locked") reads like "&lt;id&gt; True".
    /// </summary>
    private static string F(JsonElement json, params string[] keys) => string.Join(" ", keys.Select(key => json.GetProperty(key).ToString()));

    /// <summary>
    /// Calls method with query again and again until test accepts the answer, failing with what in
    /// the timeout message.
    /// </summary>
    private static Task Until(Peer peer, string method, object query, Func<JsonElement, bool> test, string what) => Peer.Until(async () => test(await peer.Call(method, query)), what);

    private static Task Until(Peer peer, string id, Func<JsonElement, bool> test, string what) => Until(peer, "forumDetails", new { id }, test, what);

    /// <summary>
    /// Acts on a member: target goes out as peer, and role stays empty except for the role action.
    /// </summary>
    private static Task Act(Peer peer, string id, string action, string target, string role = "") => peer.Call("forumAct", new { id, action, peer = target, role });

    /// <summary>
    /// Acts on content; the answer holds the new item's id, which the tests use for sections and
    /// topics.
    /// </summary>
    private static Task<JsonElement> Post(Peer peer, string id, string action, object payload, string topic = "") => peer.Call("forumAct", new { id, action, topic, payload });

    private static async Task Refused(Peer peer, string text, object parameters) => Assert.Contains(text, await peer.ErrorOf("forumAct", parameters));

    /// <summary>
    /// Every section shares category Games and order 0 and uses its name as its description; in the
    /// moderation test, bob's topic in a locked section is refused.
    /// </summary>
    private static object Section(string name, bool locked) => new { category = "Games", name, description = name, order = 0, locked };

    [Fact]
    public async Task OwnerCreatesListsAndChangesSettings()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        // A name of only whitespace is refused.
        Assert.Contains("Enter a group name", await alice.ErrorOf("forumCreate", new { name = " ", description = "", joinPolicy = "open" }));
        var id = await Create(alice, "open");
        // The creator's list starts at one member, no topics and no pending requests.
        Assert.Equal("Chess club joined owner 1 0 0", F((await alice.Call("forums"))[0], "name", "state", "role", "memberCount", "topicCount", "pendingCount"));
        // With the open policy, bob is a joined member as soon as forumJoin returns.
        Assert.Equal(id + " joined member", F(await Join(alice, bob, id), "id") + " " + F(await Details(bob, id), "state", "role"));
        Assert.Equal("2", F(await Details(alice, id), "memberCount"));
        // A member cannot change roles; after alice promotes bob, even an admin cannot change
        // settings.
        await Refused(bob, "Only the owner", new { id, action = "role", peer = alice.Id, role = "member" });
        await Act(alice, id, "role", bob.Id, "admin");
        await Until(bob, id, group => F(group, "role") == "admin", "role");
        Assert.Contains("Only the owner", await bob.ErrorOf("forumUpdate", new { id, name = "Mine", description = "", joinPolicy = "open" }));
        await alice.Call("forumUpdate", new { id, name = "Chess", description = "Blitz", joinPolicy = "approval" });
        // Polls until bob's copy shows all three new settings, including the switch to approval.
        await Until(bob, id, group => F(group, "name", "description", "joinPolicy") == "Chess Blitz approval", "settings");
    }

    [Fact]
    public async Task RequestsWaitForApprovalAndMembershipRules()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        // With the approval policy, the join leaves bob pending until alice acts.
        var id = await Create(alice, "approval");
        await Join(alice, bob, id);
        Assert.Equal("pending", F(await Details(bob, id), "state"));
        await Until(alice, "forums", new { }, groups => F(groups[0], "pendingCount") == "1", "request");
        // Polls bob's own view of his membership state.
        Task Expect(string state) => Until(bob, id, group => F(group, "state") == state, state);
        // Owner actions move bob's state: approve to joined, kick to left, decline to declined,
        // ban to banned and unban back to left; forumRejoin from left or declined makes him
        // pending again.
        await Act(alice, id, "approve", bob.Id);
        await Expect("joined");
        await Act(alice, id, "kick", bob.Id);
        await Expect("left");
        await bob.Call("forumRejoin", new { id });
        await Expect("pending");
        await Act(alice, id, "decline", bob.Id);
        await Expect("declined");
        await bob.Call("forumRejoin", new { id });
        await Act(alice, id, "ban", bob.Id);
        await Expect("banned");
        // A banned member cannot even ask to rejoin.
        Assert.Contains("banned", await bob.ErrorOf("forumRejoin", new { id }));
        await Act(alice, id, "unban", bob.Id);
        await Expect("left");
        await bob.Call("forumRejoin", new { id });
        await Act(alice, id, "approve", bob.Id);
        await Expect("joined");
        await bob.Call("forumAct", new { id, action = "leave" });
        // Leaving is seen in the owner's member list, where bob is still listed with state left.
        await Until(alice, id, group => group.GetProperty("members").EnumerateArray().Any(member => F(member, "id", "state") == bob.Id + " left"), "leaving");
    }

    [Fact]
    public async Task SectionsTopicsRepliesAndModeration()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        var id = await Create(alice, "open");
        await Join(alice, bob, id);
        // A plain member cannot create sections.
        await Refused(bob, "Only administrators", new { id, action = "sectionCreate", payload = Section("Mine", false) });
        var open = F(await Post(alice, id, "sectionCreate", Section("Openings", false)), "id");
        var news = F(await Post(alice, id, "sectionCreate", Section("News", true)), "id");
        await Until(bob, id, group => group.GetProperty("sections").GetArrayLength() == 2, "sections");
        await Refused(bob, "locked", new { id, action = "topic", payload = new { section = news, title = "Hi", text = "Hello" } });
        var topic = F(await Post(bob, id, "topic", new { section = open, title = "Sicilian", text = "?" }), "id");
        // Thirty more topics make 31, one more than the 30 items the first page is expected to
        // hold.
        for (var i = 0; i < 30; i++) await Post(alice, id, "topic", new { section = open, title = "Topic " + i, text = "Text" });
        var first = new { id, section = open, offset = 0 };
        await Until(alice, "forumTopics", first, page => F(page, "total") == "31", "topics");
        await Refused(bob, "Only administrators", new { id, action = "topicPin", topic, flag = true });
        await alice.Call("forumAct", new { id, action = "topicPin", topic, flag = true });
        var items = (await alice.Call("forumTopics", first)).GetProperty("items");
        // Once pinned, bob's earlier topic comes first on page one.
        Assert.Equal((30, topic + " bob True"), (items.GetArrayLength(), F(items[0], "id", "name", "pinned")));
        // with copies the anonymous query with only offset changed; the second page holds the one
        // remaining topic.
        Assert.Equal(1, (await alice.Call("forumTopics", first with { offset = 30 })).GetProperty("items").GetArrayLength());
        await Post(alice, id, "reply", new { text = "Nice" }, topic);
        var thread = new { id, topic, offset = 0 };
        // Waits until bob sees exactly one reply, carrying alice's name and text.
        await Until(bob, "forumTopic", thread, found => found.GetProperty("replies") is var replies && replies.GetArrayLength() == 1 && F(replies[0], "name", "text") == "alice Nice", "reply");
        var section = (await Details(alice, id)).GetProperty("sections").EnumerateArray().First(item => F(item, "id") == open);
        // Section totals count all 31 topics and the one reply, and latest carries alice's name.
        Assert.Equal("31 1 alice", F(section, "topicCount", "replyCount") + " " + F(section.GetProperty("latest"), "name"));
        await alice.Call("forumAct", new { id, action = "topicLock", topic, flag = true });
        await Until(bob, "forumTopic", thread, found => F(found, "locked") == "True", "lock");
        // After the lock, bob's reply is refused.
        await Refused(bob, "locked", new { id, action = "reply", topic, payload = new { text = "But…" } });
        await alice.Call("forumAct", new { id, action = "topicHide", topic, flag = true });
        // After hiding, bob's topic total drops from 31 to 30.
        await Until(bob, "forumTopics", first, page => F(page, "total") == "30", "hide");
        await alice.Call("forumAct", new { id, action = "sectionEdit", section = open, payload = Section("Openings", true) });
        // sectionEdit replaces the section's fields, and bob's copy shows it locked.
        await Until(bob, id, group => group.GetProperty("sections").EnumerateArray().Any(item => F(item, "id", "locked") == open + " True"), "section lock");
    }

    [Fact]
    public async Task CopiesSyncWhenMembersConnect()
    {
        await using var alice = await Peer.StartAsync("alice");
        await using var bob = await Peer.StartAsync("bob");
        await using var carol = await Peer.StartAsync("carol");
        var id = await Create(alice, "open");
        await Join(alice, bob, id);
        var section = F(await Post(alice, id, "sectionCreate", Section("Openings", false)), "id");
        // Bob's version before he goes offline, compared once he has caught up.
        var version = (await bob.State()).GetProperty("forumVersion").GetInt64();
        bob.Stop();
        await Post(alice, id, "topic", new { section, title = "While you were away", text = "News" });
        await bob.RestartAsync();
        // After restarting, bob picks up the topic posted while he was stopped.
        await Until(bob, id, group => F(group, "topicCount") == "1", "reconnect");
        Assert.True((await bob.State()).GetProperty("forumVersion").GetInt64() > version);
        alice.Stop();
        // While alice is stopped, carol's join through bob's invite stays waiting; she reaches
        // joined, with the topic, after alice restarts.
        await Join(bob, carol, id);
        Assert.Equal("waiting", F(await Details(carol, id), "state"));
        await alice.RestartAsync();
        await Until(carol, id, group => F(group, "state", "topicCount") == "joined 1", "carol admitted");
        await carol.Call("forumRefresh");
        // StartsWith checks only the leading text: replica count 2, then the start of the sync
        // message.
        Assert.StartsWith("2 Synced with 2 member(s)", F(await Details(carol, id), "replicas", "syncMessage"));
    }
}
