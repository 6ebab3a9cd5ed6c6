/*
 * Immutable value pairing a game session's identifier with its port number.
 */
namespace Calvovik.Core;

public sealed record GameSession(string Id, int Port);
