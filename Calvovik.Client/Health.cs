namespace Calvovik.Client;

/// <summary>The tone of a dashboard row; the page gets the name in lower case.</summary>
public enum Health { Idle, Good, Warn, Bad }
