// Stand-in venues: each file in this folder stands in for one venue's server, on its own loopback port.
namespace Venues;

/// <summary>One stand-in venue server. A parameterless constructor listens on the venue's default port;
/// a test passes port 0 and reads <see cref="Port"/> after <see cref="Start"/>.</summary>
public interface IVenue : IDisposable
{
    string Name { get; }
    int Port { get; }
    void Start();
}
