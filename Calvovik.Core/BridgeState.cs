namespace Calvovik.Core;

/// Stav bridge pro GUI.
public enum BridgeState { Stopped, Connecting, Connected, Waiting, Rejected }
