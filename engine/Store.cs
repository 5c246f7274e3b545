/*
 * Plain data types that System.Text.Json reads and writes as one profile's saved state. Store is
 * the root object: the local identity and settings, plus contacts, pending requests, outgoing
 * items, an outbox of envelopes, message lists and pictures. The remaining classes are nested
 * values. Every collection starts empty and every string starts as "", so a freshly created Store
 * serializes without nulls. Members marked WhenWritingNull are left out of the JSON while they are
 * null, and they read back as null when absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PeerChat;

// The profile's one JSON file; each area adds its own part of this class.
public sealed partial class Store
{
    public string Id { get; set; } = "";
    public string Key { get; set; } = "";
    public int Port { get; set; }
    public Profile Profile { get; set; } = new();
    public int ProfileVersion { get; set; }
    /// <summary>
    /// A single long counter held alongside the per-message Order values below.
    /// </summary>
    public long Order { get; set; }
    public bool ShareContacts { get; set; }
    /// <summary>
    /// The dictionaries are keyed by string ids. With System.Text.Json's default settings, a JSON
    /// object replaces the empty initializer rather than merging into it.
    /// </summary>
    public Dictionary<string, Profile> Profiles { get; set; } = [];
    public Dictionary<string, List<string>> Addresses { get; set; } = [];
    public Dictionary<string, Contact> Contacts { get; set; } = [];
    public Dictionary<string, Contact> Requests { get; set; } = [];
    public Dictionary<string, List<string>> Outgoing { get; set; } = [];
    /// <summary>
    /// A list rather than a dictionary, so envelopes keep the order they were added in.
    /// </summary>
    public List<Envelope> Outbox { get; set; } = [];
    public Dictionary<string, List<Message>> Messages { get; set; } = [];
    public Dictionary<string, string> Pictures { get; set; } = [];
}

public sealed class Profile
{
    public string Username { get; set; } = "";
    public string? Avatar { get; set; }
    public int Revision { get; set; }
    /// <summary>
    /// A new Profile starts with these four detail keys, all empty. If the JSON holds a details
    /// object, that object replaces this default under the serializer's default replace handling,
    /// so keys it lacks are not filled in.
    /// </summary>
    public Dictionary<string, string> Details { get; set; } = new() { ["bio"] = "", ["location"] = "", ["website"] = "", ["interests"] = "" };
}

public sealed class Contact
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Addresses { get; set; } = [];
}

public sealed class Envelope
{
    public string To { get; set; } = "";
    /// <summary>
    /// Holds the message as untyped JSON, so an outbox entry round-trips whatever shape the message
    /// has.
    /// </summary>
    public JsonElement Message { get; set; }
}

public sealed class Message
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Text { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    /// <summary>
    /// Unlike CreatedAt, which is free text, this is a number that can be compared directly.
    /// </summary>
    public long Order { get; set; }
    public string Status { get; set; } = "";
    public string Error { get; set; } = "";
    public bool Read { get; set; }
    /// <summary>
    /// These four stay null on a plain text message, so such messages carry none of these keys in
    /// the file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Attachment? File { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Picture? Image { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Group { get; set; }
    /// <summary>
    /// Receipt status is kept per string key, so a single message can hold a separate status for
    /// each key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, Receipt>? Receipts { get; set; }
}

public sealed class Attachment
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Bytes { get; set; }
    /// <summary>
    /// An optional picture description for the attachment, omitted from the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Picture? Preview { get; set; }
}

public sealed class Picture
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Hash { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
}

public sealed class Receipt
{
    public string Status { get; set; } = "";
}

// A file copied from a peer (or offered to one): what state.files and state.postTransfers show.
public sealed class Transfer
{
    public string Id { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Name { get; set; } = "";
    public long Bytes { get; set; }
    public string Hash { get; set; } = "";
    public string State { get; set; } = "";
    public bool Offered { get; set; }
    /// <summary>
    /// Counts progress toward Bytes, and Error holds text for a failed transfer.
    /// </summary>
    public long Transferred { get; set; }
    public string Error { get; set; } = "";
    public string Path { get; set; } = "";
    public long Modified { get; set; }
}
