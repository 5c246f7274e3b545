/*
 * Turns JSON elements describing profiles, conversations and messages into records the window
 * displays, plus two mutable draft holders for composing posts and profile edits.
 * UserProfile.Parse builds profiles that Conversation.From then attaches to direct chats by
 * conversation id. Group chats never get a profile. Computed properties turn these records into a
 * display name, an initial, an avatar brush and visibility values. ChatMessage.Parse reads
 * delivery receipts, a file attachment and an optional picture from one message element.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace PeerChat;
public partial class MainWindow
{
    private sealed record UserProfile(string Username, string? Avatar, int Revision, string Bio = "", string Location = "", string Website = "", string Interests = "")
    {
        /// <summary>
        /// The brush is built once, when the record is constructed from Avatar, rather than on
        /// every read.
        /// </summary>
        public Brush PictureBrush { get; } = PeerChat.MainWindow.PictureBrush(Avatar);
        /// <summary>
        /// The initial letter is hidden only when the avatar produced an ImageBrush.
        /// </summary>
        public Visibility InitialVisibility => PictureBrush is ImageBrush ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Profile text fields sit under a nested "details" object. If it is absent or not an
        /// object, the result is an empty string instead of a throw.
        /// </summary>
        private static string Detail(JsonElement item, string key) => item.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object ? S(details, key) : "";
        /// <summary>
        /// The avatar stays null unless the JSON value is a string, so a null or numeric avatar
        /// falls back to the initial.
        /// </summary>
        public static UserProfile Parse(JsonElement item) => new(S(item, "username"), item.TryGetProperty("avatar", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null, N(item, "revision"), Detail(item, "bio"), Detail(item, "location"), Detail(item, "website"), Detail(item, "interests"));
    }
    private sealed record Conversation(string Id, string Alias, string Preview, int Unread, int Queued, int Failed, bool Connected, string ConnectionMode, string ConnectionLabel, string ConnectionMessage, UserProfile? Profile, string Kind = "direct", string GroupState = "")
    {
        public bool IsGroup => Kind == "group";
        /// <summary>
        /// Direct chats can always be messaged, but groups only once their state is "joined".
        /// </summary>
        public bool CanMessage => !IsGroup || GroupState == "joined";
        /// <summary>
        /// A known profile username takes precedence over the local alias.
        /// </summary>
        public string Name => Profile?.Username ?? Alias;
        public string Initial => IsGroup ? "☷" : PeerChat.MainWindow.Initial(Name);
        public Brush AvatarBrush => Profile?.PictureBrush ?? PeerChat.MainWindow.Brush("#263E3B");
        public Visibility InitialVisibility => Profile?.InitialVisibility ?? Visibility.Visible;
        public Visibility UnreadVisibility => Unread > 0 ? Visibility.Visible : Visibility.Collapsed;
        public static Conversation From(JsonElement item, Dictionary<string, UserProfile> profiles)
        {
            var last = item.GetProperty("last");
            // GetProperty throws if "last" is missing entirely. A non-object value, such as JSON
            // null, gives the placeholder. Newlines are flattened so the preview stays on one
            // line: "hi\nthere" becomes "hi there".
            var preview = last.ValueKind is JsonValueKind.Object ? S(last, "text").Replace('\n', ' ') : "Start a conversation";
            var connection = item.GetProperty("connection");
            var hasConnection = connection.ValueKind == JsonValueKind.Object;
            // Groups are never marked connected. The label follows groupState: "joined" with
            // memberCount 3 gives "3 members · encrypted group", "pending" gives the invitation
            // text, and any other state, such as "left", gives "Group left".
            if (S(item, "kind") == "group") return new Conversation(S(item, "id"), S(item, "name"), preview, N(item, "unread"), N(item, "queued"), N(item, "failed"), false, "group", S(item, "groupState") == "joined" ? $"{N(item, "memberCount")} members · encrypted group" : S(item, "groupState") == "pending" ? "Group invitation · join to chat" : "Group " + S(item, "groupState"), "Each member connects directly or through an encrypted relay. Messages retry for offline members.", null, "group", S(item, "groupState"));
            // A direct chat counts as connected only when the connection object's code is
            // "connected". With no connection object it shows "Offline" and an invite hint.
            return new Conversation(S(item, "id"), S(item, "name"), preview, N(item, "unread"), N(item, "queued"), N(item, "failed"), hasConnection && S(connection, "code") == "connected", S(item, "connectionMode"), hasConnection ? S(connection, "label") : "Offline", hasConnection ? S(connection, "message") : "Add a current invite for this contact.", profiles.GetValueOrDefault(S(item, "id")));
        }
    }
    private sealed class ChatMessage
    {
        public string Id { get; init; } = "";
        public string From { get; init; } = "";
        public string To { get; init; } = "";
        public string Text { get; init; } = "";
        public string CreatedAt { get; init; } = "";
        public long Order { get; init; }
        public string Status { get; init; } = "";
        public string Error { get; init; } = "";
        /// <summary>
        /// Read is the only settable property, so a parsed message can be marked read in place.
        /// </summary>
        public bool Read { get; set; }
        public ChatPicture? Picture { get; init; }
        public FileAttachment? File { get; init; }
        public string GroupId { get; init; } = "";
        public int RecipientCount { get; init; }
        public int DeliveredCount { get; init; }
        public static ChatMessage Parse(JsonElement item)
        {
            var hasFile = item.TryGetProperty("file", out var file) && file.ValueKind == JsonValueKind.Object;
            // A file's preview takes precedence over a top-level image. If neither exists, the
            // default element has kind Undefined and Picture stays null.
            var preview = hasFile && file.TryGetProperty("preview", out var filePreview) ? filePreview : item.TryGetProperty("image", out var picture) ? picture : default;
            // Every receipt entry counts as a recipient, but only those with status "delivered"
            // count as delivered. For example, three receipts with two delivered give 2 of 3. The
            // "order" field is required and must be an integer.
            return new ChatMessage { Id = S(item, "id"), From = S(item, "from"), To = S(item, "to"), Text = S(item, "text"), CreatedAt = S(item, "createdAt"), Order = item.GetProperty("order").GetInt64(), Status = S(item, "status"), Error = S(item, "error"), Read = B(item, "read"), GroupId = S(item, "group"), RecipientCount = item.TryGetProperty("receipts", out var receipts) ? receipts.EnumerateObject().Count() : 0, DeliveredCount = item.TryGetProperty("receipts", out var deliveries) ? deliveries.EnumerateObject().Count(receipt => S(receipt.Value, "status") == "delivered") : 0, File = hasFile ? new FileAttachment(S(file, "id"), S(file, "name"), L(file, "bytes")) : null, Picture = preview.ValueKind == JsonValueKind.Object ? new ChatPicture(S(preview, "name"), S(preview, "type"), S(preview, "hash"), N(preview, "width"), N(preview, "height")) : null };
        }
    }
    private sealed class PostDraft { public string Text = ""; public string? Video; public string? AlbumId; public string? AlbumTitle; public List<string> Photos = []; public bool Public; public string Kind = ""; public List<string> Pictures = []; public StackPanel? Files; public TextBlock? Progress;
    }
    private sealed class ProfileDraft { public string Username = "", Bio = "", Location = "", Website = "", Interests = ""; public string? Avatar;
    }
}
