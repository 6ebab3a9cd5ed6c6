/*
 * A record grouping an id, a port, a state and a reason.
 */
namespace Calvovik.Core;

public sealed record JoinStatus(string Id, int Port, string State, string Reason);
