/*
 * Keeps the client's copy of the ride list, built from JSON messages the server sends. Handle
 * parses one message: a "convoys" message rebuilds the whole list through Read, a "convoy.error"
 * message records a reason and bumps a counter, and null clears everything. Read drops rows that
 * lack an id, a title or parseable start and end times. NextMine then picks the user's
 * earliest-starting ride that is planned or running and has not yet ended.
 */
using System.Globalization;
using System.Text.Json;

namespace Calvovik.Core;

/// One ride, as the server sends it. <c>CanManage</c> is the server's say-so.
public sealed record Convoy(string Id, string Title, string Description, string Start, string Destination,
    string StartsAt, string EndsAt, string? Game, ChatVtc? Vtc, string Organiser, string State,
    IReadOnlyList<ConvoyMember> Members, bool Mine, bool Organising, bool CanManage);

/// The rides the server last listed: {t:"convoys"} replaces the whole list.
public sealed class ConvoyBook
{
    /// <summary>
    /// Reassigned rather than mutated, so a list a caller got earlier from Convoys keeps its old
    /// contents.
    /// </summary>
    private List<Convoy> list = [];

    /// True once the server has said its word; {t:"convoy.error"} forgets nothing.
    public bool Available { get; private set; }

    public IReadOnlyList<Convoy> Convoys => list;

    /// The reason of the last failed request.
    public string? Error { get; private set; }

    /// Ever-incrementing, so each failure can be noticed even when the reason repeats.
    public int ErrorCount { get; private set; }

    /// <summary>
    /// Gives null when nothing qualifies; e.g. at 12:00 a running ride that ended at 11:00 is
    /// skipped.
    /// </summary>
    public Convoy? NextMine(DateTimeOffset now) => list
        .Where(c => c.Mine && (c.State is "planned" or "running") && When(c.EndsAt) > now)
        .MinBy(c => When(c.StartsAt));

    /// Takes one utterance. <c>null</c> is the server going away.
    public bool Handle(string? json)
    {
        // Reports a change only if something was there, so a second disconnect in a row returns
        // false.
        if (json == null) { bool had = Available || list.Count > 0; Available = false; list = []; return had; }
        JsonElement e;
        // Clone so the element outlives the disposed document.
        try { using var doc = JsonDocument.Parse(json); e = doc.RootElement.Clone(); }
        catch (JsonException) { return false; }
        if (e.ValueKind != JsonValueKind.Object) return false;
        switch (Str(e, "t"))
        {
            case "convoys":
                if (!e.TryGetProperty("convoys", out var arr) || arr.ValueKind != JsonValueKind.Array) return false;
                // Bad rows vanish silently; an empty array still counts as an answer and sets
                // Available.
                list = arr.EnumerateArray().Select(Read).OfType<Convoy>().ToList();
                Available = true;
                return true;
            case "convoy.error":
                // A later "convoys" message does not clear Error.
                Error = Str(e, "reason") ?? "other";
                ErrorCount++;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A time without an offset is read as UTC; a failed parse gives MinValue, which Read rejects.
    /// </summary>
    private static DateTimeOffset When(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.MinValue;

    private static Convoy? Read(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // An empty id is refused, but an empty title is accepted.
        if (Str(e, "id") is not { Length: > 0 } id || Str(e, "title") is not { } title) return null;
        if (Str(e, "startsAt") is not { } from || Str(e, "endsAt") is not { } to) return null;
        if (When(from) == DateTimeOffset.MinValue || When(to) == DateTimeOffset.MinValue) return null;
        var members = new List<ConvoyMember>();
        if (e.TryGetProperty("members", out var m) && m.ValueKind == JsonValueKind.Array)
            members.AddRange(m.EnumerateArray()
                .Where(x => x.ValueKind == JsonValueKind.Object && Str(x, "name") is not null)
                .Select(x => new ConvoyMember(Str(x, "name")!, x.TryGetProperty("vtc", out var v) ? ReadVtc(v) : null)));
        return new Convoy(id, title, Str(e, "description") ?? "",
            Str(e, "start") ?? "", Str(e, "destination") ?? "", from, to, Str(e, "game"),
            e.TryGetProperty("vtc", out var vtc) ? ReadVtc(vtc) : null,
            Str(e, "organiser") ?? "", Str(e, "state") ?? "planned", members,
            Bool(e, "mine"), Bool(e, "organising"), Bool(e, "canManage"));
    }

    /// <summary>
    /// The name falls back to the tag.
    /// </summary>
    private static ChatVtc? ReadVtc(JsonElement e) => e.ValueKind == JsonValueKind.Object && Str(e, "tag") is { Length: > 0 } tag
        ? new ChatVtc(tag, Str(e, "name") ?? tag, Str(e, "color"))
        : null;

    /// <summary>
    /// Only a JSON true counts; a missing value or the string "true" gives false.
    /// </summary>
    private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
