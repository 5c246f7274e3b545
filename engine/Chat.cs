/*
 * Keeps direct one-to-one conversations and passes group conversations to the group delegates. An
 * own message is stored as queued. DeliverAsync then asks the contact's peer to take it and marks
 * it delivered, queued if the peer is unreachable, or failed if refused. RetryAsync resends queued
 * and failed messages when a link to that contact opens. Incoming messages are checked,
 * deduplicated, stamped with local fields and saved. The same code also lists conversations, pages
 * history, tracks reads and lets contacts share their contact lists.
 */
using System.Text;
using System.Text.Json;

namespace PeerChat;

// Direct chats: messages wait as queued until the contact's peer takes them, then turn delivered.
public sealed partial class Engine
{
    /// <summary>
    /// The limit counts UTF-8 bytes of the text, not characters.
    /// </summary>
    private const int MessageBytes = 16384;
    // Set by the group area: sends or retries in a group conversation, and tells whether a member may post to it.
    private Func<string, JsonElement, Task<object?>>? groupSend;
    private Action<string>? groupRetry;
    private Func<string, string, bool>? groupReceives;
    // Run under the lock after a peer's message was stored: (conversation id, message).
    private readonly List<Action<string, Message>> receivedHooks = [];

    partial void RegisterChat()
    {
        // Each contact is listed with its last message time as the sort key, or an empty string
        // when it has no messages. The connection entry is null when the contact is neither
        // connected nor has a known address.
        conversationSources.Add(() => store.Contacts.Values.Select(contact =>
        {
            var list = store.Messages.GetValueOrDefault(contact.Id) ?? [];
            var last = list.LastOrDefault();
            var connected = links.ContainsKey(contact.Id);
            return (last?.CreatedAt ?? "", (object)new
            {
                id = contact.Id, name = ContactName(contact.Id), kind = "direct",
                last = last is null ? null : new { text = Preview(last) },
                unread = list.Count(message => message.Status == "received" && !message.Read),
                queued = list.Count(message => message.Status == "queued"), failed = list.Count(message => message.Status == "failed"),
                connection = connected ? new { code = "connected", label = "Connected", message = "Connected directly to " + string.Join(", ", contact.Addresses) }
                    : contact.Addresses.Count > 0 ? new { code = "offline", label = "Offline", message = "Messages wait here and go out when you both are online. Last known address: " + string.Join(", ", contact.Addresses) } : null,
                connectionMode = connected ? "direct" : ""
            });
        }));
        OnAsync("send", async parameters =>
        {
            var id = S(parameters, "conversationId");
            Message? message = null;
            lock (gate)
                if (store.Contacts.ContainsKey(id)) message = AddOwn(id, id, CheckText(S(parameters, "text"), true));
            if (message is null) return groupSend is null ? throw new IOException("This conversation is not available.") : await groupSend(id, parameters);
            // Delivery runs in the background, so the reply carries only the new id while the
            // message is still queued.
            _ = DeliverAsync(id, message);
            return new { id = message.Id };
        });
        On("history", parameters =>
        {
            // Without a before value, every message qualifies. With 120 earlier messages, the last
            // 50 in stored order come back and hasMore is true.
            var before = parameters.TryGetProperty("before", out var value) && value.TryGetInt64(out var order) ? order : long.MaxValue;
            var older = (store.Messages.GetValueOrDefault(S(parameters, "conversationId")) ?? []).Where(message => message.Order < before).ToList();
            return new { messages = older.TakeLast(50).ToList(), hasMore = older.Count > 50 };
        });
        On("markRead", parameters =>
        {
            // Only received messages are marked; own messages and unknown ids are skipped.
            var ids = Strings(parameters, "IDs").ToHashSet();
            foreach (var message in store.Messages.GetValueOrDefault(S(parameters, "conversationId")) ?? [])
                if (message.Status == "received" && ids.Contains(message.Id)) message.Read = true;
            Save();
            return true;
        });
        On("retry", parameters =>
        {
            var id = S(parameters, "conversationId");
            if (store.Contacts.ContainsKey(id)) _ = RetryAsync(id);
            else if (groupRetry is not null) groupRetry(id);
            else throw new IOException("This conversation is not available.");
            return true;
        });
        connectedHooks.Add(RetryAsync);
        OnPeer("chat", (link, envelope) =>
        {
            var message = envelope.GetProperty("message").Deserialize<Message>(Json) ?? throw new IOException("This message could not be read.");
            var conversation = message.Group ?? link.Id;
            // A direct message needs the sender to be a contact. A group message needs the group
            // area to confirm the sender may post there, and it is refused when no group area is
            // set.
            if (message.Group is null ? !store.Contacts.ContainsKey(link.Id) : groupReceives?.Invoke(link.Id, message.Group) != true)
                throw new IOException("You are not in this conversation.");
            var list = store.Messages.TryGetValue(conversation, out var known) ? known : store.Messages[conversation] = [];
            // A resent message with the same id from the same sender is acknowledged without being
            // stored twice.
            if (list.Any(item => item.Id == message.Id && item.From == link.Id)) return true;
            var picture = message.Image ?? message.File?.Preview;
            // The picture bytes travel beside the message and are saved here. The hash points to
            // them, or is empty when no picture data came.
            if (picture is not null) picture.Hash = S(envelope, "picture") is { Length: > 0 } data ? SavePicture(picture.Name, picture.Type, data).Hash : "";
            // Fields that only this side may set are overwritten, so a sender cannot claim another
            // author, a status, a read mark, receipts or a place in the order.
            message.From = link.Id;
            message.Status = "received";
            message.Read = false;
            message.Error = "";
            message.Receipts = null;
            message.Order = NextOrder();
            list.Add(message);
            foreach (var hook in receivedHooks) hook(conversation, message);
            Save();
            Emit("chat", new { message });
            return true;
        });
        On("chatImage", parameters =>
        {
            // The message is found by conversation, message id and sender together.
            var message = (store.Messages.GetValueOrDefault(S(parameters, "id")) ?? []).Find(item => item.Id == S(parameters, "messageId") && item.From == S(parameters, "sender"));
            var picture = message?.Image ?? message?.File?.Preview;
            return picture is not null && store.Pictures.TryGetValue(picture.Hash, out var data) ? new { data } : throw new IOException("This picture is not available.");
        });
        On("shareContacts", parameters =>
        {
            store.ShareContacts = B(parameters, "enabled");
            Save();
            return true;
        });
        OnPeer("sharedContacts", (link, _) =>
        {
            // Answers only contacts, and only while this peer has contact sharing turned on.
            if (!store.Contacts.ContainsKey(link.Id) || !store.ShareContacts) throw new IOException("This friend has not enabled contact sharing.");
            return new { people = store.Contacts.Values.Where(contact => contact.Id != link.Id).Select(contact => new { contact.Id, name = ContactName(contact.Id), contact.Addresses }).ToList() };
        });
        OnAsync("contactsShared", async parameters =>
        {
            var friend = S(parameters, "contact");
            lock (gate)
                if (!store.Contacts.ContainsKey(friend)) throw new IOException("Choose one of your contacts.");
            var answer = await AskAsync(friend, new { type = "sharedContacts" });
            // Clone keeps each element usable after the answer's document is gone.
            var people = answer.GetProperty("people").EnumerateArray().Select(person => person.Clone()).ToList();
            lock (gate)
                foreach (var person in people) Learn(S(person, "id"), Strings(person, "addresses"));
            return new { people };
        });
    }

    private static string Preview(Message message) =>
        message.Text.Length > 0 ? message.Text : message.File is not null ? "File · " + message.File.Name : message.Image is not null ? "Picture" : "";

    private static string CheckText(string text, bool required)
    {
        // Whitespace-only text counts as empty when text is required. For example, 6000 characters
        // of a three-byte script are 18000 bytes, which is over the limit.
        if (required && text.Trim().Length == 0) throw new IOException("Write a message before sending.");
        if (Encoding.UTF8.GetByteCount(text) > MessageBytes) throw new IOException("A message can be up to 16,384 bytes. Shorten it or send it in parts.");
        return text;
    }

    // Callers hold the lock. Adds this peer's own message to a conversation, queued until it is delivered.
    private Message AddOwn(string conversation, string to, string text, Action<Message>? fill = null)
    {
        var message = new Message { Id = Hex(8), From = store.Id, To = to, Text = text, CreatedAt = Now(), Order = NextOrder(), Status = "queued" };
        // fill lets a caller set extra fields before the message is stored and saved.
        fill?.Invoke(message);
        (store.Messages.TryGetValue(conversation, out var list) ? list : store.Messages[conversation] = []).Add(message);
        Save();
        return message;
    }

    private string? PictureData(Message message) =>
        (message.Image ?? message.File?.Preview) is { } picture ? store.Pictures.GetValueOrDefault(picture.Hash) : null;

    // Hands one message to a peer; answers the status it ends with: delivered, queued (unreachable) or failed (refused).
    private async Task<string> DeliverAsync(string to, Message message)
    {
        string status, error = "";
        try
        {
            string? picture;
            // The picture is read under the lock, but the peer is asked only after the lock is
            // released.
            lock (gate) picture = PictureData(message);
            await AskAsync(to, new { type = "chat", message, picture });
            status = "delivered";
        }
        catch (RefusedException refused) { (status, error) = ("failed", refused.Message); }
        catch (IOException) { status = "queued"; }
        // Group messages return the status without changing the message; the caller handles their
        // state.
        if (message.Group is not null) return status;
        bool failedNow;
        lock (gate)
        {
            // Emits delivery on every success, but on failure only the first time. A retry that
            // fails again raises no new event.
            failedNow = status == "failed" && message.Status != "failed";
            message.Status = status;
            message.Error = error;
            Save();
        }
        if (status == "delivered" || failedNow) Emit("delivery", new { message });
        return status;
    }

    private async Task RetryAsync(string contact)
    {
        List<Message> waiting;
        lock (gate)
            waiting = store.Contacts.ContainsKey(contact) ? (store.Messages.GetValueOrDefault(contact) ?? []).Where(message => message.From == store.Id && message.Status is "queued" or "failed").ToList() : [];
        foreach (var message in waiting)
            if (await DeliverAsync(contact, message) == "queued") return;
    }
}
