/*
 * Covers a single engine on its own: its identity across restarts, its reported connectivity, its
 * handling of unknown methods, and profile saving. Peers start with withProfile: false, so the
 * first profile update here is also the profile's first revision.
 */
namespace PeerChat.Tests;

public class CoreTests
{
    [Fact]
    public async Task EngineStartsAndKeepsItsIdentity()
    {
        await using var peer = await Peer.StartAsync("alice", withProfile: false);
        var state = await peer.State();
        Assert.Equal("alice", state.GetProperty("name").GetString());
        // The peer id is 32 characters long, and the restart below keeps it.
        Assert.Equal(32, peer.Id.Length);
        // The engine listens only on the loopback address.
        Assert.StartsWith("Listening on 127.0.0.1:", state.GetProperty("connectivity").GetProperty("label").GetString());
        var id = peer.Id;
        await peer.RestartAsync();
        Assert.Equal(id, peer.Id);
        // An RPC the engine does not know fails with an error naming the method.
        Assert.Contains("Unknown method: nothing", await peer.ErrorOf("nothing"));
    }

    [Fact]
    public async Task ProfileIsSavedAndAnEmptyNameRefused()
    {
        await using var peer = await Peer.StartAsync("alice", withProfile: false);
        // The username is trimmed, and the details object is kept key by key.
        await peer.Call("updateProfile", new { username = " Alice ", avatar = (string?)null, details = new { bio = "Hi", location = "Oslo", website = "", interests = "chess" } });
        var own = (await peer.Call("profiles")).GetProperty("own");
        Assert.Equal("Alice", own.GetProperty("username").GetString());
        Assert.Equal(1, own.GetProperty("revision").GetInt32());
        Assert.Equal("chess", own.GetProperty("details").GetProperty("interests").GetString());
        // profileVersion also counts changes to the user's own profile.
        Assert.Equal(1, (await peer.State()).GetProperty("profileVersion").GetInt32());
        // Whitespace-only names count as empty, whatever the details hold.
        Assert.Contains("Enter your name", await peer.ErrorOf("updateProfile", new { username = "  ", details = new { } }));
    }
}
