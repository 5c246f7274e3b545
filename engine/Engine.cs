/*
 * Runs one peer for one profile folder and answers the window over standard input and output. Main
 * checks the arguments and calls Start, which loads or creates profile.json and its signing key,
 * lets each feature register its calls, starts listening and saves; only after that does
 * ServeAsync read requests. Each request line goes on its own to the handler table, and every
 * reply or event leaves as one JSON line written under its own lock. All handlers share the store,
 * which gate guards, and Save rewrites it whole through a temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PeerChat;

// The peer: one process per profile, driven by the window through one JSON object per line on standard input and output.
public sealed partial class Engine
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively; the profile
    /// file, replies and events all use these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Handed to handlers when a request has no object "params", so S, N, L, B and Strings fall
    /// back to their defaults instead of failing.
    /// </summary>
    private static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement;
    /// <summary>
    /// Guards store and the feature caches; every On handler runs inside it, and Save expects it
    /// held.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Separate from gate so a reply can be written while a handler holds gate, and so two writers
    /// never mix the bytes of their lines.
    /// </summary>
    private readonly object writing = new();
    private readonly Stream output = Console.OpenStandardOutput();
    /// <summary>
    /// Filled by the Register calls during Start, before ServeAsync reads any line.
    /// </summary>
    private readonly Dictionary<string, Func<JsonElement, Task<object?>>> methods = [];
    /// <summary>
    /// Extra keys that features add to the state reply; each function is called on every state
    /// request.
    /// </summary>
    private readonly Dictionary<string, Func<object?>> stateParts = [];
    /// <summary>
    /// Each source yields conversations with an activity string, and State merges them newest
    /// first.
    /// </summary>
    private readonly List<Func<IEnumerable<(string Activity, object Item)>>> conversationSources = [];
    private readonly string root, name, folder, file, host;
    private readonly int requestedPort;
    private readonly ECDsa identity = ECDsa.Create();
    private Store store = new();

    public static async Task<int> Main(string[] args)
    {
        // The profile root must come first, so a first argument that is a flag means it is
        // missing; the process prints usage and exits with 2.
        if (args.Length == 0 || args[0].StartsWith("--", StringComparison.Ordinal))
        {
            Console.Error.WriteLine("usage: PeerChat.Engine ROOT [--name NAME] [--port PORT] [--host HOST]");
            return 2;
        }
        var engine = new Engine(args);
        try { engine.Start(); }
        catch (Exception error)
        {
            // A start failure is still reported on standard output as a fatal event, so the window
            // can show it, and the process exits with 1.
            engine.Emit("fatal", new { message = "The peer could not start: " + error.Message });
            return 1;
        }
        await engine.ServeAsync();
        return 0;
    }

    private Engine(string[] args)
    {
        root = args[0];
        name = Option(args, "--name") ?? "me";
        host = Option(args, "--host") ?? "127.0.0.1";
        // A missing or non-numeric port becomes 0.
        requestedPort = int.TryParse(Option(args, "--port"), out var port) ? port : 0;
        // Each name gets its own folder: root "/data" with "--name work" gives
        // "/data/work/profile.json".
        folder = Path.Combine(root, name);
        file = Path.Combine(folder, "profile.json");
    }

    private static string? Option(string[] args, string flag)
    {
        // A flag given last with nothing after it counts as absent, so "--port" alone yields null.
        var index = Array.IndexOf(args, flag);
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private void Start()
    {
        Directory.CreateDirectory(folder);
        // A file holding JSON null also yields a fresh store.
        if (File.Exists(file)) store = JsonSerializer.Deserialize<Store>(File.ReadAllText(file), Json) ?? new Store();
        // On first run a P-256 key is made and kept in the store as base64 PKCS#8, so later runs
        // reuse the same identity.
        if (store.Key.Length == 0) store.Key = Convert.ToBase64String(ECDsa.Create(ECCurve.NamedCurves.nistP256).ExportPkcs8PrivateKey());
        identity.ImportPkcs8PrivateKey(Convert.FromBase64String(store.Key), out _);
        // The id is derived from the public key once and kept from then on.
        if (store.Id.Length == 0) store.Id = IdOf(PublicKey);
        RegisterCore();
        RegisterPeers();
        RegisterTransfers();
        RegisterChat();
        RegisterFiles();
        RegisterGroups();
        RegisterForums();
        RegisterFeed();
        RegisterCalls();
        StartListening();
        // Save requires gate, so it is taken here although no request is served yet; on first run
        // this writes the new key and id.
        lock (gate) Save();
        _ = ConnectLoopAsync();
    }

    partial void RegisterChat();
    partial void RegisterFiles();
    partial void RegisterGroups();
    partial void RegisterForums();
    partial void RegisterFeed();
    partial void RegisterCalls();

    private async Task ServeAsync()
    {
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // Reads until standard input closes; no line waits for the one before it, so replies can
        // come out of request order and the window matches them by id.
        while (await input.ReadLineAsync() is { } line)
            if (line.Length > 0) _ = HandleAsync(line);
    }

    private async Task HandleAsync(string line)
    {
        long id = 0;
        try
        {
            using var document = JsonDocument.Parse(line);
            var request = document.RootElement;
            // A request without a numeric id throws here and is answered with id 0.
            id = request.GetProperty("id").GetInt64();
            var method = S(request, "method");
            // Clone gives the handler parameters that stay valid after this document is disposed,
            // so a handler may keep them.
            var parameters = request.TryGetProperty("params", out var value) && value.ValueKind == JsonValueKind.Object ? value.Clone() : Empty;
            // An unknown method becomes an error reply carrying this message.
            if (!methods.TryGetValue(method, out var handler)) throw new IOException("Unknown method: " + method);
            var result = await handler(parameters);
            Write(new { id, result });
        }
        catch (Exception error) { Write(new { id, error = error.Message }); }
    }

    // A call that runs under the engine's lock; one that waits for peers uses OnAsync and locks what it changes.
    private void On(string method, Func<JsonElement, object?> handler) => methods[method] = parameters =>
    {
        // Handlers registered with On run synchronously under gate and return an already completed
        // task.
        lock (gate) return Task.FromResult(handler(parameters));
    };

    private void OnAsync(string method, Func<JsonElement, Task<object?>> handler) => methods[method] = handler;

    /// <summary>
    /// Events carry an "event" key and replies an "id" key, which lets the window tell them apart;
    /// the @ lets the keyword serve as a name.
    /// </summary>
    public void Emit(string name, object? data) => Write(new { @event = name, data });

    private void Write(object item)
    {
        // Serialized before taking the lock so the lock covers only the write.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(item, Json);
        lock (writing)
        {
            output.Write(bytes);
            // The newline ends the message, and Flush delivers it at once instead of when a buffer
            // fills.
            output.WriteByte((byte)'\n');
            output.Flush();
        }
    }

    // Callers hold the lock.
    private void Save()
    {
        // Writing a temporary file and moving it over the old one leaves profile.json holding
        // either the previous or the new content, never a partial write.
        var temporary = file + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(store, Json));
        File.Move(temporary, file, true);
    }

    private void RegisterCore()
    {
        On("state", _ => State());
        On("profiles", _ => new { own = store.Profile, contacts = store.Profiles });
        On("updateProfile", parameters =>
        {
            // The trimmed name must have 1 to 48 characters.
            var username = S(parameters, "username").Trim();
            if (username.Length == 0) throw new IOException("Enter your name. It is the only detail that is required.");
            if (username.Length > 48) throw new IOException("Choose a name up to 48 characters.");
            // Without an object "details", Empty turns all four details into empty strings.
            var details = parameters.TryGetProperty("details", out var value) && value.ValueKind == JsonValueKind.Object ? value : Empty;
            // Only bio, location, website and interests are kept and other keys are dropped; an
            // empty avatar becomes null, and each accepted edit raises Revision by one.
            store.Profile = new Profile
            {
                Username = username, Avatar = S(parameters, "avatar") is { Length: > 0 } avatar ? avatar : null, Revision = store.Profile.Revision + 1,
                Details = new[] { "bio", "location", "website", "interests" }.ToDictionary(key => key, key => S(details, key))
            };
            // ProfileVersion rises with each edit; the share to contacts runs in the background
            // after saving.
            store.ProfileVersion++;
            Save();
            _ = ShareProfileAsync();
            return store.Profile;
        });
    }

    /// <summary>
    /// Connectivity depends on whether a listener exists, contacts are marked connected when a live
    /// link exists, and feature parts are added last, so a part with a built-in key replaces that
    /// entry.
    /// </summary>
    private object State()
    {
        var result = new Dictionary<string, object?>
        {
            ["id"] = store.Id, ["name"] = name, ["profileVersion"] = store.ProfileVersion, ["invite"] = Invite(),
            ["connectivity"] = listener is null
                ? new { label = "Not reachable", message = "Your peer could not listen for connections: " + listenError }
                : new { label = "Listening on " + OwnAddress, message = "Contacts reach this peer at " + OwnAddress + ". Messages for offline contacts wait here and go out when you connect." },
            ["contacts"] = store.Contacts.Values.Select(contact => new { contact.Id, name = ContactName(contact.Id), contact.Addresses, connected = links.ContainsKey(contact.Id) }).ToList(),
            ["people"] = new { requests = store.Requests.Values.Select(request => new { request.Id, request.Name }).ToList(), shareContacts = store.ShareContacts },
            ["conversations"] = conversationSources.SelectMany(source => source()).OrderByDescending(item => item.Activity, StringComparer.Ordinal).Select(item => item.Item).ToList()
        };
        foreach (var part in stateParts) result[part.Key] = part.Value();
        return result;
    }

    // The name to show for a peer: the profile it shared, else the name it greeted with.
    private string ContactName(string id) =>
        store.Profiles.TryGetValue(id, out var profile) && profile.Username.Length > 0 ? profile.Username
        : store.Contacts.TryGetValue(id, out var contact) && contact.Name.Length > 0 ? contact.Name
        : "Member " + id[^Math.Min(8, id.Length)..];

    /// <summary>
    /// The profile's own name once it has been edited at least once, else the launch name from
    /// --name or "me".
    /// </summary>
    private string DisplayName => store.Profile.Revision > 0 ? store.Profile.Username : name;

    /// <summary>
    /// The raised value lasts only if the store is saved afterward.
    /// </summary>
    private long NextOrder() => ++store.Order;

    /// <summary>
    /// Round-trip UTC timestamps in one fixed format, so ordinal string order matches time order.
    /// </summary>
    private static string Now() => DateTime.UtcNow.ToString("O");

    /// <summary>
    /// Gives twice as many hex characters as bytes: Hex(12) gives 24.
    /// </summary>
    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    /// <summary>
    /// Empty string for a missing key, a non-string value or an element that is not an object.
    /// </summary>
    public static string S(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// 0 when the key is missing or the value is not an integer within Int32, such as 3.5 or "3".
    /// </summary>
    public static int N(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? number : 0;

    public static long L(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.TryGetInt64(out var number) ? number : 0;

    /// <summary>
    /// Only a literal true counts; the string "true" reads as false.
    /// </summary>
    public static bool B(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string items are skipped, so ["a", 1, "b"] gives a and b.
    /// </summary>
    public static List<string> Strings(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToList() : [];

    // A chat picture: its data is kept once by hash, the message carries its name, type, hash and size.
    private Picture SavePicture(string pictureName, string type, string data)
    {
        // Pictures are keyed by the SHA-256 of their bytes, so the same picture sent twice is
        // stored once.
        var (bytes, width, height) = CheckPicture(data);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        store.Pictures[hash] = data;
        return new Picture { Name = pictureName.Length > 0 ? pictureName : "Picture.jpg", Type = type.Length > 0 ? type : "image/jpeg", Hash = hash, Width = width, Height = height };
    }

    // A base64 JPEG or PNG of at most 1 MB, with its size in pixels.
    private static (byte[] Bytes, int Width, int Height) CheckPicture(string data)
    {
        byte[] bytes;
        // Invalid base64 becomes an IOException with a readable message.
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { throw new IOException("The picture could not be read."); }
        // 1048576 bytes is the 1 MB limit; empty data is refused as well.
        if (bytes.Length == 0 || bytes.Length > 1048576) throw new IOException("Choose a picture up to 1 MB.");
        var (width, height) = PictureSize(bytes);
        // A width of 0 means PictureSize recognised neither format.
        return width > 0 ? (bytes, width, height) : throw new IOException("Only JPEG and PNG pictures can be shared.");
    }

    private static (int Width, int Height) PictureSize(byte[] bytes)
    {
        // A PNG stores width and height as big-endian 32-bit values at bytes 16 to 23, inside its
        // first header chunk.
        if (bytes.Length > 24 && bytes[0] == 0x89 && bytes[1] == (byte)'P')
            return (bytes[16] << 24 | bytes[17] << 16 | bytes[18] << 8 | bytes[19], bytes[20] << 24 | bytes[21] << 16 | bytes[22] << 8 | bytes[23]);
        // A JPEG is walked segment by segment from offset 2; the bound keeps every read below, up
        // to index+8, inside the array.
        for (var index = 2; bytes.Length > 1 && bytes[0] == 0xFF && bytes[1] == 0xD8 && index + 9 < bytes.Length;)
        {
            if (bytes[index] != 0xFF) { index++; continue; }
            var marker = bytes[index + 1];
            // These markers open a frame header, which holds the height at offset 5 and the width
            // at offset 7, each as two big-endian bytes.
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return (bytes[index + 7] << 8 | bytes[index + 8], bytes[index + 5] << 8 | bytes[index + 6]);
            // Other segments are skipped using their length field, which counts itself: a length
            // of 16 at index 2 moves index to 20.
            index += 2 + (bytes[index + 2] << 8 | bytes[index + 3]);
        }
        return (0, 0);
    }
}
