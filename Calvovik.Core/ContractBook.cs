using System.Text.Json;

namespace Calvovik.Core;

/// <summary>
/// The open-contract board the server pushes: the offers of the last <c>contracts</c>
/// frame, each kept whole as JSON.
/// </summary>
public sealed class ContractBook
{
    /// <summary>Whether a <c>contracts</c> frame has arrived since the last reset.</summary>
    public bool Available { get; private set; }

    public IReadOnlyList<JsonElement> Contracts => list;
    private List<JsonElement> list = [];

    /// <summary>From <c>contract.error reason</c>; <see cref="ErrorCount"/> lets the
    /// same reason redraw again even when nothing else changed.</summary>
    public string? Error { get; private set; }
    public int ErrorCount { get; private set; }

    /// <returns>Whether the pane should be redrawn.</returns>
    public bool Handle(string? json)
    {
        // A null frame empties the board but keeps Error and ErrorCount. It reports true only if
        // something had been showing.
        if (json is null)
        {
            var changed = Available || list.Count > 0;
            Available = false;
            // A new list is assigned rather than clearing the old one, so a Contracts reference
            // taken earlier keeps its rows.
            list = [];
            return changed;
        }

        JsonElement root;
        // Clone so the kept elements outlive the disposed document.
        try { using var doc = JsonDocument.Parse(json); root = doc.RootElement.Clone(); }
        catch (JsonException) { return false; }
        if (root.ValueKind != JsonValueKind.Object) return false;

        switch (Str(root, "t"))
        {
            case "contracts":
                // A frame without a contracts array leaves the previous board untouched.
                if (!root.TryGetProperty("contracts", out var c) || c.ValueKind != JsonValueKind.Array) return false;
                // A row without an id or a title is dropped; the rest are kept.
                list = c.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object
                    && Str(e, "id") is { Length: > 0 } && Str(e, "title") is not null).ToList();
                Available = true;
                return true;

            case "contract.error":
                Error = Str(root, "reason") ?? "other";
                // The count rises on every error, so a repeated reason still triggers a redraw.
                ErrorCount++;
                return true;
        }
        return false;
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
}
