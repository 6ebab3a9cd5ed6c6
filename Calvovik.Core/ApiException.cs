using System.Net;

namespace Calvovik.Core;

/// <summary>Any server-side failure: bad login, taken name, unreachable, timed out, malformed reply.</summary>
public sealed class ApiException(
    string code,
    HttpStatusCode? status = null,
    Exception? inner = null,
    string? challenge = null) : Exception(code, inner), ILocalizedError
{
    /// <summary>Server code: "wrong name or password", "too many attempts", "unreachable", ...</summary>
    public string Code { get; } = code;

    /// <summary>HTTP status, when a response arrived.</summary>
    public HttpStatusCode? Status { get; } = status;

    /// <summary>Second login factor asked for: "email" or "totp". Null otherwise.</summary>
    public string? Challenge { get; } = challenge;

    /// <summary>Localized text for this error. Catalog: <c>core.api.*</c> (one key per known code).</summary>
    public Text Text => KnownCodes.Contains(Code)
        ? Text.Of("core.api." + Code)
        : Text.Of("core.api.other", ("code", Code));

    /// <summary>
    /// Codes match exactly and case-sensitively: "timeout" reads core.api.timeout, but "Timeout"
    /// falls to core.api.other with the code as argument. Every entry here needs its own catalog
    /// key, spaces included.
    /// </summary>
    private static readonly HashSet<string> KnownCodes =
    [
        "wrong name or password", "name taken", "invalid name", "weak password", "invalid invite",
        "too many attempts", "not logged in", "no plugin published", "unreachable", "timeout",
        "invalid response", "invalid code", "two factor required", "wrong code",
    ];
}
