/*
 * Wraps one engine per test peer. Each Peer owns a unique temporary root, a bridge client that is
 * replaced on every restart, and an event queue that lives across restarts. Tests reach the engine
 * through Call and its helpers. They wait for asynchronous effects with the Until family, which
 * probes at once and then every 100 ms for up to 10 s.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace PeerChat.Tests;

// One engine in a temporary folder, driven through BridgeClient as MainWindow drives it.
public sealed class Peer : IAsyncDisposable
{
    /// <summary>
    /// Replaced by RestartAsync; Stop only disposes it.
    /// </summary>
    private BridgeClient bridge = new();
    public readonly string Root, Name;
    /// <summary>
    /// Kept across restarts: each new bridge enqueues into this same queue.
    /// </summary>
    public readonly ConcurrentQueue<(string Name, JsonElement Data)> Events = new();
    /// <summary>
    /// Empty until the first start, then read again from the engine's state on every start.
    /// </summary>
    public string Id { get; private set; } = "";

    private Peer(string root, string name) => (Root, Name) = (root, name);

    public static async Task<Peer> StartAsync(string name, bool withProfile = true)
    {
        // A new folder named by a GUID under the temp path keeps peers and test runs from sharing
        // data.
        var peer = new Peer(Path.Combine(Path.GetTempPath(), "peerchat-tests", Guid.NewGuid().ToString("N")), name);
        await peer.RestartAsync(withProfile ? name : null);
        return peer;
    }

    // Starts (or starts again) the engine of this profile; a profile name also saves the profile, as the window asks first.
    public async Task RestartAsync(string? profile = null)
    {
        // The old client is disposed before a new one starts on the same root.
        bridge.Dispose();
        bridge = new BridgeClient();
        bridge.EventReceived += (name, data) => Events.Enqueue((name, data));
        var state = await bridge.StartAsync(Root, ["--name", Name]);
        Id = state.GetProperty("id").GetString()!;
        // Tests restart without a profile, so only the start from StartAsync sends updateProfile.
        if (profile is not null) await Call("updateProfile", new { username = profile, avatar = (string?)null, details = new { bio = "", location = "", website = "", interests = "" } });
    }

    public Task<JsonElement> Call(string method, object? parameters = null) => bridge.CallAsync(method, parameters);

    public Task<JsonElement> State() => Call("state");

    public void Stop() => bridge.Dispose();

    /// <summary>
    /// ThrowsAsync requires exactly IOException, so a call that succeeds or throws another type
    /// fails the test.
    /// </summary>
    public async Task<string> ErrorOf(string method, object? parameters = null) =>
        (await Assert.ThrowsAsync<IOException>(() => Call(method, parameters))).Message;

    // Polls until the probe answers something other than null (at most 10 s).
    public static async Task<T> Until<T>(Func<Task<T?>> probe, string what) where T : class
    {
        // Probes first at once and then after each 100 ms pause; time a slow probe takes counts
        // against the 10 s.
        for (var start = DateTime.UtcNow; DateTime.UtcNow - start < TimeSpan.FromSeconds(10); await Task.Delay(100))
            if (await probe() is { } found) return found;
        throw new TimeoutException("Waited 10 s for " + what);
    }

    public static async Task Until(Func<Task<bool>> condition, string what) =>
        await Until<object>(async () => await condition() ? true : null, what);

    public async Task<JsonElement> UntilState(Func<JsonElement, bool> condition, string what) =>
        (JsonElement)await Until<object>(async () => await State() is var state && condition(state) ? state : null, what);

    public static IEnumerable<JsonElement> Items(JsonElement json, string key) => json.GetProperty(key).EnumerateArray();

    public static bool Has(JsonElement json, string key, string id) => Items(json, key).Any(item => item.GetProperty("id").GetString() == id);

    // Makes two peers contacts through an invite, a request and its acceptance.
    public static async Task Befriend(Peer asking, Peer asked)
    {
        var invite = (await asked.State()).GetProperty("invite").GetString();
        await asking.Call("requestContact", new { invite });
        // Waiting for the request before accepting, and for the contact before returning, leaves
        // both sides settled for the caller.
        await asked.UntilState(state => Has(state.GetProperty("people"), "requests", asking.Id), "the contact request");
        await asked.Call("acceptContact", new { id = asking.Id });
        await asking.UntilState(state => Has(state, "contacts", asked.Id), "the acceptance");
    }

    public async ValueTask DisposeAsync()
    {
        bridge.Dispose();
        // Pauses briefly after closing the bridge before deleting; an IOException from the delete
        // is ignored, while other exceptions still propagate.
        await Task.Delay(50);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
