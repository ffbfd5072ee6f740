// Stand-in for the networking library: only whether this machine runs the server.
namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }
}
