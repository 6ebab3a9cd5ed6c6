using System.Text.Json;

namespace Calvovik.Core;

/// <summary>
/// One chat message as the server sent it. <c>vtc</c> carries the sender's VTC tag
/// together with the VTC's own name and colour.
/// </summary>
public sealed record ChatMessage(
    long Id,
    string Channel,
    string At,
    string Name,
    string Text,
    ChatVtc? Vtc,
    string? Kind = null,
    JsonElement? Data = null);

/// <summary>
/// The client's chat state: both channels in memory.
///
/// Nothing is written to disk. Both lists are capped at <see cref="MaxShown"/>.
/// A <c>chat.error</c> is kept in <see cref="Error"/> together with a running count, so
/// the window can tell the member about a repeated rejection too.
/// </summary>
public sealed class ChatBook
{
    /// <summary>What the client keeps and shows per channel.</summary>
    public const int MaxShown = 200;

    /// <summary>From <c>chat.state</c>'s <c>max</c>; 300 until one arrives with a positive value.</summary>
    public int MaxLength { get; private set; } = 300;

    public bool Available { get; private set; }
    public ChatVtc? Vtc { get; private set; } // from chat.state; the vtc channel depends on it, so a window needs both

    /// <summary>Display state. <c>Muted</c>/<c>MutedReason</c> are the whole <c>muted</c> object flattened - only <c>chat.state</c> carries one, so a server that omits it means the member is not muted.</summary>
    public bool Muted { get; private set; }
    public string? MutedReason { get; private set; }

    /// <summary>
    /// These two keys are the only channels; frames naming any other channel are dropped.
    /// </summary>
    private readonly Dictionary<string, List<ChatMessage>> lists = new()
    {
        ["global"] = new List<ChatMessage>(),
        ["vtc"] = new List<ChatMessage>(),
    };
    public IReadOnlyList<ChatMessage> Global => lists["global"];
    public IReadOnlyList<ChatMessage> VtcMessages => lists["vtc"];

    public string? Error { get; private set; }
    public int ErrorCount { get; private set; }

    /// <summary>
    /// Set by a <c>chat.error</c> with reason <c>not in vtc</c> and cleared by the next
    /// <c>chat.state</c>. This object has no connection, so it cannot ask for the state
    /// itself - the caller polls this flag and asks.
    /// </summary>
    public bool NeedsState { get; private set; }

    /// <returns>whether anything the window shows changed</returns>
    public bool Handle(string? json)
    {
        // A null frame drops all chat state and reports whether anything had been shown.
        if (json is null) return Reset();
        JsonElement n;
        // Clone because the document is disposed when the using ends, and the root would be
        // unusable after that. Malformed JSON changes nothing.
        try { using var doc = JsonDocument.Parse(json); n = doc.RootElement.Clone(); }
        catch (JsonException) { return false; }
        if (n.ValueKind != JsonValueKind.Object) return false;

        var t = Str(n, "t");
        if (!Available && t != "chat.state") return false; // nothing counts before the first chat.state

        switch (t)
        {
            case "chat.state":
                Available = true;
                NeedsState = false;
                // A state without a usable vtc sets Vtc to null, which also empties the vtc list
                // below.
                Vtc = n.TryGetProperty("vtc", out var v) ? ReadVtc(v) : null;
                Muted = n.TryGetProperty("muted", out var mu) && mu.ValueKind == JsonValueKind.Object;
                // mu is only read when Muted is true, which proves it was found and is an object.
                // A missing reason becomes "", so MutedReason is non-null exactly while muted.
                MutedReason = Muted ? Str(mu, "reason") ?? "" : null;
                // An absent, non-integer, zero or negative max keeps the previous value rather
                // than going back to 300.
                if (n.TryGetProperty("max", out var mx) && mx.TryGetInt32(out var maxLen) && maxLen > 0)
                    MaxLength = maxLen;
                if (Vtc is null) lists["vtc"].Clear();
                return true;

            case "chat.history":
                var ch = Str(n, "channel");
                // History replaces the channel's list wholesale instead of merging into it.
                if (ch is null || !lists.TryGetValue(ch, out var hml)) return false;
                hml.Clear();
                if (n.TryGetProperty("messages", out var ms) && ms.ValueKind == JsonValueKind.Array)
                    foreach (var item in ms.EnumerateArray())
                        if (ReadMessage(item) is { } m && m.Channel == ch) hml.Add(m);
                // Trim drops from the front, so 250 history entries keep the last 200.
                Trim(hml);
                return true;

            case "chat":
                if (ReadMessage(n) is not { } msg || !lists.TryGetValue(msg.Channel, out var ml)) return false;
                // Delivery is idempotent by Id, so a repeated frame reports no change.
                if (ml.Any(x => x.Id == msg.Id)) return false; // already shown
                ml.Add(msg);
                Trim(ml);
                return true;

            case "chat.removed":
                if (!n.TryGetProperty("id", out var rid) || !rid.TryGetInt64(out var id)) return false;
                var removed = 0;
                // The frame names no channel, so both lists are searched. Nothing matched means no
                // redraw.
                foreach (var list in lists.Values) removed += list.RemoveAll(x => x.Id == id);
                return removed > 0;

            case "chat.error":
                var reason = Str(n, "reason") ?? "other";
                // Losing the login clears all chat state instead of recording an error.
                if (reason == "not logged in") return Reset();
                Error = reason;
                // The count rises even for a repeated reason, so the window still sees a change.
                ErrorCount++;
                if (reason == "not in vtc")
                {
                    NeedsState = true;
                }
                return true;
        }
        return false;
    }

    /// <summary>Drops everything; chat frames are ignored again until a new <c>chat.state</c> arrives.</summary>
    private bool Reset()
    {
        // Computed before clearing; afterwards everything would read as empty.
        var changed = Available || Global.Count > 0 || VtcMessages.Count > 0;
        Available = false;
        Vtc = null;
        Muted = false;
        MutedReason = null;
        NeedsState = false;
        foreach (var list in lists.Values) list.Clear();
        return changed;
    }

    /// <summary>Keeps only the newest <see cref="MaxShown"/> messages.</summary>
    private static void Trim(List<ChatMessage> list)
    {
        // With 203 messages, indices 0 to 2, the oldest, are removed.
        if (list.Count > MaxShown)
            list.RemoveRange(0, list.Count - MaxShown);
    }

    private static ChatVtc? ReadVtc(JsonElement e)
    {
        // A missing or empty tag means no VTC. A missing name falls back to the tag.
        if (e.ValueKind != JsonValueKind.Object || Str(e, "tag") is not { Length: > 0 } tag) return null;
        return new ChatVtc(tag, Str(e, "name") ?? tag, Str(e, "color"));
    }

    private static ChatMessage? ReadMessage(JsonElement e)
    {
        // The id must fit in a long, and the channel must be global or vtc. A missing name or text
        // rejects the message.
        if (e.ValueKind != JsonValueKind.Object
            || !e.TryGetProperty("id", out var id) || !id.TryGetInt64(out var i)
            || Str(e, "channel") is not ("global" or "vtc")
            || Str(e, "name") is not { } name || Str(e, "text") is not { } text)
            return null;

        JsonElement? data = e.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object
            ? d.Clone() : null;
        return new ChatMessage(i, Str(e, "channel")!, Str(e, "at") ?? "", name, text,
            e.TryGetProperty("vtc", out var v) ? ReadVtc(v) : null,
            Str(e, "kind"), data);
    }

    /// <summary>
    /// A present but non-string value counts as absent.
    /// </summary>
    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
