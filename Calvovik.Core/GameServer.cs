namespace Calvovik.Core;

public sealed partial record GameServer
{
    /// <summary>Running and joinable: exactly when the lobby disclosed a port.</summary>
    public bool Online => Port is not null;
}
