/*
 * Runs the peer network. Accepted and dialed TCP connections each become a Link whose reader loop
 * first does the handshake, then passes newline-separated JSON messages to registered handlers and
 * replies to those that carry a "rid". Greet binds a verified id to the link in the shared links
 * table, replacing any older link, and then sends the profile, flushes the outbox and runs the
 * connected hooks. Messages go out directly through SendAsync or AskAsync, or through the saved
 * outbox via Post, which FlushOutboxAsync drains one peer at a time while ConnectLoopAsync keeps
 * reaching wanted peers. Contact requests move ids between Requests, Outgoing and Contacts, and
 * all shared store state is guarded by gate.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PeerChat;

// Peers meet over TCP: each side greets with its id, name, addresses and key, proves the key by signing the other's nonce, then both exchange JSON lines.
public sealed partial class Engine
{
    /// <summary>
    /// Holds at most one link per verified id. It is set only in Greet and cleared in
    /// RunLinkAsync's cleanup only while that link is still the current one.
    /// </summary>
    private readonly Dictionary<string, Link> links = [];
    /// <summary>
    /// Keyed by message type and read by every reader loop.
    /// </summary>
    private readonly Dictionary<string, Func<Link, JsonElement, Task<object?>>> peerMethods = [];
    /// <summary>
    /// Run after each successful handshake, in order, with their errors ignored.
    /// </summary>
    private readonly List<Func<string, Task>> connectedHooks = [];
    /// <summary>
    /// Called under the gate when the current link for an id closes.
    /// </summary>
    private readonly List<Action<string>> closedHooks = [];
    private readonly List<Func<IEnumerable<string>>> wantedPeers = [];
    private readonly List<Func<string, bool>> profileAudience = [];
    /// <summary>
    /// One semaphore per peer id, created on the first flush and kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> flushing = new();
    private TcpListener? listener;
    private string listenError = "";
    /// <summary>
    /// Incremented atomically, so request ids are unique across all links of this engine.
    /// </summary>
    private long nextAsk;

    // The peer answered, and its answer was no.
    public sealed class RefusedException(string message) : IOException(message);

    /// <summary>
    /// Id stays empty until Greet has verified the proof. Nonce is fresh for each link and must be
    /// signed by the remote side, and Hello holds the remote greeting until its proof arrives.
    /// </summary>
    public sealed class Link(TcpClient client)
    {
        /// <summary>
        /// Serializes writes so concurrent sends never interleave two lines.
        /// </summary>
        private readonly SemaphoreSlim writing = new(1, 1);
        private readonly Stream stream = client.GetStream();
        /// <summary>
        /// Pending AskAsync waits, keyed by request id; they complete on a reply and fail when the
        /// link closes.
        /// </summary>
        public readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> Asks = new();
        /// <summary>
        /// Becomes true after a verified handshake, or false if the link closes first.
        /// Continuations run asynchronously so waiters never run on the reader loop.
        /// </summary>
        public readonly TaskCompletionSource<bool> Greeted = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string Id = "";
        public readonly string Nonce = Hex(16);
        public JsonElement Hello;
        public StreamReader OpenReader() => new(stream, new UTF8Encoding(false));

        /// <summary>
        /// Any write failure closes the client and returns false instead of throwing, which also
        /// ends the reader loop on that link.
        /// </summary>
        public async Task<bool> SendAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
            await writing.WaitAsync();
            try
            {
                await stream.WriteAsync(bytes);
                // The newline marks the end of a message for ReadLineAsync; System.Text.Json
                // escapes newlines inside strings, so each message stays on one line.
                await stream.WriteAsync("\n"u8.ToArray());
                await stream.FlushAsync();
                return true;
            }
            catch (Exception) { Close(); return false; }
            finally { writing.Release(); }
        }

        public void Close() => client.Close();
    }

    /// <summary>
    /// Uses port 0 when not listening.
    /// </summary>
    private string OwnAddress => host + ":" + (listener is null ? 0 : ((IPEndPoint)listener.LocalEndpoint).Port);

    /// <summary>
    /// Empty when not listening, so hellos and invites then advertise no address.
    /// </summary>
    private List<string> OwnAddresses => listener is null ? [] : [OwnAddress];

    private string PublicKey => Convert.ToBase64String(identity.ExportSubjectPublicKeyInfo());

    // A peer's id is the start of its public key's hash, so only the holder of that key can speak for the id.
    private static string IdOf(string key) => Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(key)))[..32].ToLowerInvariant();

    /// <summary>
    /// The verifier must serialize an equal object with the same options and property order to
    /// reproduce the signed bytes.
    /// </summary>
    private string Sign(object content) => Convert.ToBase64String(identity.SignData(JsonSerializer.SerializeToUtf8Bytes(content, Json), HashAlgorithmName.SHA256));

    // Whether the key signed this content and, when an id is given, belongs to that id.
    private static bool Signed(string? id, string key, object content, string signature)
    {
        // A malformed key or signature ends in the catch and returns false.
        try
        {
            using var verifier = ECDsa.Create();
            verifier.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _);
            return (id is null || IdOf(key) == id) && verifier.VerifyData(JsonSerializer.SerializeToUtf8Bytes(content, Json), Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
        }
        catch (Exception) { return false; }
    }

    // A peer message handler runs in order on its link's reader: it must not wait for an answer from that same link.
    private void OnPeer(string type, Func<Link, JsonElement, object?> handler) => peerMethods[type] = (link, message) =>
    {
        // Synchronous handlers run under the gate, so they may use the store without locking; the
        // result is wrapped as a finished task.
        lock (gate) return Task.FromResult(handler(link, message));
    };

    /// <summary>
    /// Async handlers run without the gate and take it themselves when they touch shared state.
    /// </summary>
    private void OnPeerAsync(string type, Func<Link, JsonElement, Task<object?>> handler) => peerMethods[type] = handler;

    private void StartListening()
    {
        // A host that is not an IP address makes the listener bind to all interfaces.
        var address = IPAddress.TryParse(host, out var parsed) ? parsed : IPAddress.Any;
        // Tries the requested port, or else the stored one, then 0 for any free port; Distinct
        // avoids trying 0 twice.
        foreach (var port in new[] { requestedPort > 0 ? requestedPort : store.Port, 0 }.Distinct())
            try
            {
                listener = new TcpListener(address, port);
                listener.Start();
                break;
            }
            catch (SocketException error) { listener = null; listenError = error.Message; }
        // If every attempt failed, the engine runs without accepting connections, and listenError
        // keeps the last socket error.
        if (listener is null) return;
        // The port actually bound is stored so the next start tries it first.
        store.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(listener);
    }

    private async Task AcceptLoopAsync(TcpListener server)
    {
        while (true)
        {
            // A disposed listener ends the loop; any other socket error only skips that
            // connection.
            try { _ = RunLinkAsync(new Link(await server.AcceptTcpClientAsync())); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { }
        }
    }

    private async Task RunLinkAsync(Link link)
    {
        try
        {
            // Both sides send a hello first, whether they accepted or dialed the connection.
            if (!await link.SendAsync(new { type = "hello", id = store.Id, name = DisplayName, addresses = OwnAddresses, key = PublicKey, nonce = link.Nonce })) return;
            using var reader = link.OpenReader();
            while (await reader.ReadLineAsync() is { } line)
            {
                JsonElement message;
                try { message = JsonDocument.Parse(line).RootElement.Clone(); }
                catch (JsonException) { continue; }
                var type = S(message, "type");
                // The proof signs the peer's own nonce and id, so it cannot be replayed to a
                // different peer or on another link.
                if (type == "hello") { link.Hello = message; if (!await link.SendAsync(new { type = "proof", signature = Sign(new { nonce = S(message, "nonce"), id = S(message, "id") }) })) return; continue; }
                // A failed proof ends the loop, and the cleanup below closes the link.
                if (type == "proof") { if (!Greet(link, link.Hello, S(message, "signature"))) return; continue; }
                // Any other message before a verified handshake ends the link.
                if (link.Id.Length == 0) return;
                if (type == "reply")
                {
                    // Unknown ids are ignored, such as replies that arrive after AskAsync gave up.
                    if (link.Asks.TryRemove(L(message, "rid"), out var answer))
                    {
                        // A non-empty error becomes a RefusedException; a reply without data gives
                        // a default JsonElement.
                        if (S(message, "error") is { Length: > 0 } error) answer.TrySetException(new RefusedException(error));
                        else answer.TrySetResult(message.TryGetProperty("data", out var data) ? data : default);
                    }
                    continue;
                }
                object? result = null; string? failure = null;
                try
                {
                    if (!peerMethods.TryGetValue(type, out var handler)) throw new IOException("Unknown peer message: " + type);
                    result = await handler(link, message);
                }
                catch (Exception error) { failure = error.Message; }
                // Only messages that carry a rid get a reply, so posted and plain sends stay
                // one-way; a handler failure travels back as its exception message.
                if (message.TryGetProperty("rid", out var rid)) await link.SendAsync(new { type = "reply", rid = rid.GetInt64(), data = result, error = failure });
            }
        }
        catch (Exception) { }
        finally
        {
            // Closing signals false to connectors still waiting, fails pending asks, and
            // unregisters the id only if this link is still current, so an old replaced link
            // closing does not remove its successor.
            link.Close();
            link.Greeted.TrySetResult(false);
            foreach (var answer in link.Asks.Values) answer.TrySetException(new IOException("The connection to this peer closed."));
            lock (gate)
                if (links.TryGetValue(link.Id, out var current) && current == link)
                {
                    links.Remove(link.Id);
                    foreach (var hook in closedHooks) hook(link.Id);
                }
        }
    }

    private bool Greet(Link link, JsonElement hello, string proof)
    {
        var id = S(hello, "id");
        // Rejects an empty id, this user's own id, a key whose hash is not the claimed id, or a
        // signature not over this link's nonce and this user's id.
        if (id.Length == 0 || id == store.Id || !Signed(id, S(hello, "key"), new { nonce = link.Nonce, id = store.Id }, proof)) return false;
        lock (gate)
        {
            link.Id = id;
            // The newer link wins. The old one is closed, and its cleanup finds it is no longer
            // current, so it does not run the closed hooks.
            if (links.GetValueOrDefault(id) is { } old && old != link) old.Close();
            links[id] = link;
            Learn(id, Strings(hello, "addresses"));
            // A contact's stored name follows the name in their hello whenever it is non-empty.
            if (store.Contacts.TryGetValue(id, out var contact) && S(hello, "name").Length > 0) contact.Name = S(hello, "name");
            Save();
        }
        link.Greeted.TrySetResult(true);
        // Follow-up work runs off the reader loop, so sending and hooks cannot stall message
        // handling. The outbox is flushed before the hooks run.
        _ = Task.Run(async () =>
        {
            if (SharesProfile(id)) await link.SendAsync(new { type = "profile", profile = store.Profile });
            await FlushOutboxAsync(id);
            foreach (var hook in connectedHooks.ToList())
                try { await hook(id); }
                catch (Exception) { }
        });
        return true;
    }

    // Callers hold the lock. Remembers where a peer can be reached.
    private void Learn(string id, IEnumerable<string> addresses)
    {
        // Only entries with a colon count; with none, the stored addresses stay, and otherwise the
        // whole list is replaced.
        var known = addresses.Where(address => address.Contains(':')).Distinct().ToList();
        if (known.Count == 0 || id == store.Id) return;
        store.Addresses[id] = known;
        if (store.Contacts.TryGetValue(id, out var contact)) contact.Addresses = known;
    }

    private bool SharesProfile(string id)
    {
        // Takes the gate itself; Monitor locks are re-entrant, so handlers that already hold it
        // can call this.
        lock (gate) return store.Contacts.ContainsKey(id) || profileAudience.Any(audience => audience(id));
    }

    private async Task ShareProfileAsync()
    {
        List<Link> targets;
        // Links are copied under the lock, then sent to one after another outside it.
        lock (gate) targets = links.Values.ToList();
        foreach (var link in targets)
            if (SharesProfile(link.Id)) await link.SendAsync(new { type = "profile", profile = store.Profile });
    }

    public bool Connected(string id)
    {
        lock (gate) return links.ContainsKey(id);
    }

    // Connects to one of the addresses; with an expected id, only that peer counts.
    private async Task<Link?> ConnectAsync(IEnumerable<string> addresses, string? expected = null)
    {
        // Addresses are tried in order and split at the last colon; entries without a valid port
        // are skipped.
        foreach (var address in addresses.ToList())
        {
            var split = address.LastIndexOf(':');
            if (split <= 0 || !int.TryParse(address[(split + 1)..], out var port)) continue;
            var client = new TcpClient();
            try
            {
                // The TCP connect gets 2 seconds, then the handshake gets up to 5 more.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await client.ConnectAsync(address[..split], port, timeout.Token);
            }
            catch (Exception) { client.Dispose(); continue; }
            var link = new Link(client);
            _ = RunLinkAsync(link);
            // A failed handshake, a timeout or a different id closes this link and tries the next
            // address. A success has already registered the link in links, so later calls reuse
            // it.
            if (await Task.WhenAny(link.Greeted.Task, Task.Delay(5000)) == link.Greeted.Task && link.Greeted.Task.Result && (expected is null || link.Id == expected)) return link;
            link.Close();
        }
        return null;
    }

    // The link to a known peer, connecting to its addresses when there is none.
    private async Task<Link?> LinkAsync(string id)
    {
        List<string> addresses;
        lock (gate)
        {
            // Reuses the current link under the lock but connects outside it; with no known
            // addresses the result is null.
            if (links.TryGetValue(id, out var link)) return link;
            addresses = store.Addresses.GetValueOrDefault(id) ?? [];
        }
        return await ConnectAsync(addresses, id);
    }

    /// <summary>
    /// Returns false when the peer is unreachable or the write fails; nothing is queued.
    /// </summary>
    public async Task<bool> SendAsync(string id, object message)
    {
        var link = await LinkAsync(id);
        return link is not null && await link.SendAsync(message);
    }

    // Sends a message and waits for the peer's answer; an unreachable peer or a refusal is an IOException.
    public async Task<JsonElement> AskAsync(string id, object message, int seconds = 15)
    {
        var link = await LinkAsync(id) ?? throw new IOException("This person is not reachable right now. Try again while they are online.");
        var rid = Interlocked.Increment(ref nextAsk);
        var node = JsonSerializer.SerializeToNode(message, Json)!.AsObject();
        // The peer echoes this id in its reply, which is how the reader loop finds this wait.
        node["rid"] = rid;
        var answer = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a fast reply cannot arrive before anyone is waiting for
        // it.
        link.Asks[rid] = answer;
        if (!await link.SendAsync(node)) throw new IOException("The connection to this peer closed.");
        if (await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromSeconds(seconds))) != answer.Task)
        {
            // Removed on timeout, so a late reply is dropped.
            link.Asks.TryRemove(rid, out _);
            throw new IOException("This person did not answer in time.");
        }
        return await answer.Task;
    }

    // Queues a message for a peer; it stays in the profile until it was written to that peer.
    public void Post(string id, object message)
    {
        lock (gate)
        {
            // Serialized at once, so later changes to the object, such as a group roster, do not
            // alter what is queued.
            store.Outbox.Add(new Envelope { To = id, Message = JsonSerializer.SerializeToElement(message, Json) });
            Save();
        }
        _ = FlushOutboxAsync(id);
    }

    // One flush a peer at a time, so that two never send the same envelopes.
    private async Task FlushOutboxAsync(string id)
    {
        var turn = flushing.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        // Waits only on this peer's turn; other peers flush in parallel.
        await turn.WaitAsync();
        try
        {
            List<Envelope> waiting;
            lock (gate) waiting = store.Outbox.Where(envelope => envelope.To == id).ToList();
            // No envelopes means no connection attempt.
            if (waiting.Count == 0) return;
            var link = await LinkAsync(id);
            if (link is null) return;
            foreach (var envelope in waiting)
            {
                // Stops at the first failed write, so the rest stay queued in their order; each
                // envelope is removed and saved right after its write.
                if (!await link.SendAsync(envelope.Message)) return;
                lock (gate)
                {
                    store.Outbox.Remove(envelope);
                    Save();
                }
            }
        }
        finally { turn.Release(); }
    }

    // Every two seconds: reach the peers that this one has something for, or keeps in touch with.
    private async Task ConnectLoopAsync()
    {
        while (true)
        {
            List<string> wanted;
            lock (gate)
                wanted = store.Contacts.Keys.Concat(store.Outbox.Select(envelope => envelope.To)).Concat(store.Outgoing.Keys)
                    .Concat(wantedPeers.SelectMany(source => source())).Where(id => id != store.Id && !links.ContainsKey(id)).Distinct().ToList();
            // All attempts run in parallel and errors are ignored; the 2-second pause starts only
            // after the slowest attempt finishes.
            await Task.WhenAll(wanted.Select(async id =>
            {
                try { await LinkAsync(id); }
                catch (Exception) { }
            }));
            await Task.Delay(2000);
        }
    }

    /// <summary>
    /// The invite is the prefix followed by base64 JSON carrying the id, the display name and the
    /// advertised addresses.
    /// </summary>
    private string Invite() => "peerchat:" + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { id = store.Id, name = DisplayName, addresses = OwnAddresses }, Json));

    private static (string Id, string Name, List<string> Addresses) ReadInvite(string invite)
    {
        try
        {
            var text = invite.Trim();
            // The prefix is optional.
            var json = JsonDocument.Parse(Convert.FromBase64String(text.StartsWith("peerchat:", StringComparison.Ordinal) ? text[9..] : text)).RootElement;
            var result = (S(json, "id"), S(json, "name"), Strings(json, "addresses"));
            // Needs a non-empty id and at least one address; any parse failure gives the same
            // error.
            if (result.Item1.Length > 0 && result.Item3.Count > 0) return result;
        }
        catch (Exception) { }
        throw new IOException("This invite is not valid. Ask your contact to copy their current invite again.");
    }

    private void RegisterPeers()
    {
        OnPeer("profile", (link, message) =>
        {
            var profile = message.GetProperty("profile").Deserialize<Profile>(Json);
            // Profiles with an empty username are ignored.
            if (profile is null || profile.Username.Length == 0) return null;
            // Skipped only when the stored revision is at least as new and the avatar and username
            // are unchanged. An older revision with a new avatar is still stored; for example,
            // stored revision 5 and incoming revision 3 with a new avatar replaces it.
            if (store.Profiles.TryGetValue(link.Id, out var known) && known.Revision >= profile.Revision && known.Avatar == profile.Avatar && known.Username == profile.Username) return null;
            store.Profiles[link.Id] = profile;
            store.ProfileVersion++;
            Save();
            return null;
        });
        OnAsync("requestContact", async parameters =>
        {
            string id;
            List<string> addresses;
            // Raw addresses carry no id, so the id is learned from the handshake further down.
            if (S(parameters, "invite").Length > 0) (id, _, addresses) = ReadInvite(S(parameters, "invite"));
            else (id, addresses) = ("", Strings(parameters, "addresses"));
            if (addresses.Count == 0) throw new IOException("Paste your friend's invite.");
            if (id == store.Id) throw new IOException("This is your own invite. Paste the invite of the person you want to add.");
            if (id.Length == 0)
            {
                // Dialing one's own address fails, because Greet refuses this user's own id.
                var link = await ConnectAsync(addresses) ?? throw new IOException("This person is not reachable right now. Try again while they are online.");
                id = link.Id;
            }
            lock (gate)
            {
                Learn(id, addresses);
                // Already a contact: the addresses are refreshed and nothing is sent.
                if (store.Contacts.ContainsKey(id))
                {
                    Save();
                    return true;
                }
                // A waiting request from them turns into a contact at once, with no new request
                // sent.
                if (store.Requests.TryGetValue(id, out var asked))
                {
                    AddContact(asked);
                    return true;
                }
                store.Outgoing[id] = store.Addresses.GetValueOrDefault(id) ?? addresses;
                Save();
            }
            // Posted after the lock is released; Post takes the gate itself.
            Post(id, new { type = "contactRequest", name = DisplayName });
            return true;
        });
        OnPeer("contactRequest", (link, message) =>
        {
            var request = new Contact { Id = link.Id, Name = S(message, "name"), Addresses = store.Addresses.GetValueOrDefault(link.Id) ?? [] };
            store.Requests[link.Id] = request;
            // When both sides have asked, or they are already a contact, the request is accepted
            // automatically.
            if (store.Contacts.ContainsKey(link.Id) || store.Outgoing.ContainsKey(link.Id)) AddContact(request);
            else Save();
            return null;
        });
        On("acceptContact", parameters =>
        {
            // Accepting needs a request that is still waiting.
            if (!store.Requests.TryGetValue(S(parameters, "id"), out var request)) throw new IOException("This contact request is no longer waiting.");
            AddContact(request);
            return true;
        });
        On("declineContact", parameters =>
        {
            var id = S(parameters, "id");
            if (!store.Requests.Remove(id)) throw new IOException("This contact request is no longer waiting.");
            Save();
            // The refusal goes through the outbox, so an offline requester learns of it later.
            Post(id, new { type = "contactDecline" });
            return true;
        });
        OnPeer("contactAccept", (link, _) =>
        {
            // Honored only when this user had asked and the peer is not yet a contact.
            if (store.Outgoing.ContainsKey(link.Id) && !store.Contacts.ContainsKey(link.Id))
                AddContact(new Contact { Id = link.Id, Name = ContactName(link.Id), Addresses = store.Addresses.GetValueOrDefault(link.Id) ?? [] });
            return null;
        });
        OnPeer("contactDecline", (link, _) =>
        {
            if (store.Outgoing.Remove(link.Id)) Save();
            return null;
        });
    }

    // Callers hold the lock. Makes a contact of a request that was accepted on either side.
    private void AddContact(Contact contact)
    {
        // Is true only when their request was waiting, meaning this side is accepting, so
        // contactAccept is posted only then and is never echoed back from the contactAccept
        // handler.
        var answer = store.Requests.Remove(contact.Id);
        store.Outgoing.Remove(contact.Id);
        store.Contacts[contact.Id] = contact;
        if (contact.Addresses.Count > 0) store.Addresses[contact.Id] = contact.Addresses;
        // Keeps an existing conversation and creates an empty one otherwise.
        store.Messages.TryAdd(contact.Id, []);
        store.ProfileVersion++;
        Save();
        if (answer) Post(contact.Id, new { type = "contactAccept" });
        // The profile is sent outside the lock, once a link exists or can be made.
        _ = Task.Run(async () =>
        {
            if (await LinkAsync(contact.Id) is { } link) await link.SendAsync(new { type = "profile", profile = store.Profile });
        });
    }
}
