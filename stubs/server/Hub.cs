// Stand-in for the network's server: the driver sockets. Not the real server.
namespace Calvovik.StubServer;

public static class Hub
{
    /// <summary>Driver sockets connected now.</summary>
    public static int Online => 0;
}
