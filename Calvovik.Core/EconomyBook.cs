using System.Text.Json;

namespace Calvovik.Core;

/// <summary>One ledger entry as the server says it. <see cref="Kind"/> is free text from the server's side;
/// an unknown kind is kept as it is.</summary>
public sealed record LedgerEntry(long Id, string At, string Kind, long Amount, JsonElement? Data);

/// <summary>The economy half of the wire: the echoed balance and a newest-first list of at most
/// <see cref="MaxShown"/> entries. <c>Handle</c> takes one utterance and answers whether anything shown
/// changed.</summary>
public sealed class EconomyBook
{
    /// <summary>At most this many entries are kept.</summary>
    public const int MaxShown = 50;

    private readonly List<LedgerEntry> entries = [];

    /// <summary>True once a snapshot has arrived on this connection.</summary>
    public bool Available { get; private set; }

    public long Balance { get; private set; }

    /// <summary>Newest first, at most <see cref="MaxShown"/>.</summary>
    public IReadOnlyList<LedgerEntry> Entries => entries;

    /// <summary>
    /// Takes one utterance from the backend and answers whether anything shown changed. A snapshot replaces
    /// the list; a pushed entry goes on top unless its id is already there. <c>null</c> is the backend going
    /// away. Anything without a balance is ignored.
    /// </summary>
    public bool Handle(string? json)
    {
        if (json == null)
        {
            // Reports a change only if a snapshot or entries were there, so repeated disconnects
            // answer false.
            var changed = Available || entries.Count > 0;
            Available = false;
            Balance = 0;
            entries.Clear();
            return changed;
        }

        JsonElement e;
        try { using var doc = JsonDocument.Parse(json); e = doc.RootElement.Clone(); }
        catch (JsonException) { return false; }
        if (e.ValueKind != JsonValueKind.Object) return false;
        // Every utterance must carry an integral balance, checked before its type; a push without
        // one is dropped too.
        if (!e.TryGetProperty("balance", out var bal) || !bal.TryGetInt64(out var balance)) return false;
        switch (Str(e, "t"))
        {
            case "economy":
                // Cleared first, so a snapshot without an entries array leaves the list empty.
                entries.Clear();
                if (e.TryGetProperty("entries", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    // Server's order, newest first; the cap takes the head.
                    entries.AddRange(list.EnumerateArray().Select(Read).OfType<LedgerEntry>().Take(MaxShown));
                }
                Balance = balance;
                Available = true;
                return true;
            case "economy.entry":
            {
                // A push before any snapshot has nothing to merge into.
                if (!Available || !e.TryGetProperty("entry", out var be) || Read(be) is not { } entry) return false;
                // A repeated id is ignored whole, its balance included, and reports no change.
                if (entries.Any(x => x.Id == entry.Id)) return false;
                entries.Insert(0, entry);
                // Trims the oldest tail: with 50 kept, a new push makes 51 and the last one goes.
                if (entries.Count > MaxShown) entries.RemoveRange(MaxShown, entries.Count - MaxShown);
                Balance = balance;
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>A row is if it has the parts: id, signed amount, a kind. The rest has defaults.</summary>
    private static LedgerEntry? Read(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        // TryGetInt64 fails on fractions, strings and values outside the long range, so such rows
        // are skipped.
        if (!e.TryGetProperty("id", out var i) || !i.TryGetInt64(out var id)) return null;
        if (!e.TryGetProperty("amount", out var a) || !a.TryGetInt64(out var amount)) return null;
        if (Str(e, "kind") is not { Length: > 0 } kind) return null;
        // Data is cloned so it outlives the parsed document; a non-object data becomes null.
        return new LedgerEntry(id, Str(e, "at") ?? "", kind, amount,
            e.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d.Clone() : null);
    }

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
