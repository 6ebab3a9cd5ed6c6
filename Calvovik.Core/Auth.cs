/*
 * Immutable records that carry a login token with basic account identity, plus fuller account
 * details.
 */
namespace Calvovik.Core;

public sealed record AccountInfo(string Id, string Name);
public sealed record AuthResult(string Token, AccountInfo Account);
public sealed record LinkedAccount(string Id, string Name);
/// <summary>
/// Steam and Discord may be null; CreatedAt is kept as plain text.
/// </summary>
public sealed record AccountDetails(
    string Id,
    string Name,
    string Email,
    bool HasPassword,
    LinkedAccount? Steam,
    LinkedAccount? Discord,
    string CreatedAt);
public sealed record Me(AccountInfo Account, AccountDetails Details);
