/*
 * Resolves a target host and times one TCP connect to it, returning the host, the resolved
 * address, the connect time and when it was measured. The adapter overload takes host and port
 * from the adapter and cannot be cancelled. The other overload returns early, with fewer facts
 * filled, at each missing piece.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MELRORO;

/// <summary>
/// Network facts about an adapter's connection target: the host resolved through DNS and the
/// time of one TCP connect to its port. A null host skips everything; port 0 skips the ping.
/// </summary>
public static class TCConnectionTargetProbe
{
    public sealed class Result
    {
        public string? HostOrIp { get; init; }
        public string? ResolvedIp { get; init; }
        public long? PingMs { get; init; }
        public DateTime? PingQueriedAtUtc { get; init; }
    }

    public static Task<Result> ProbeAsync(ITCAdapter adapter)
        => ProbeAsync(adapter.GetIpOrHostForGeoLocationCheck(), adapter.GetPortForPing(), CancellationToken.None);

    public static async Task<Result> ProbeAsync(string? hostOrIp, int port, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(hostOrIp))
            return new Result();

        string? resolvedIp = null;
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(hostOrIp, ct).ConfigureAwait(false);
            // An IPv4 address wins over the first address of any family. A DNS failure leaves the
            // address null, so the ping is skipped.
            resolvedIp = (addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                          ?? addresses.FirstOrDefault())?.ToString();
        }
        catch (SocketException) { }

        if (port <= 0 || resolvedIp == null)
            return new Result { HostOrIp = hostOrIp, ResolvedIp = resolvedIp };

        long? pingMs = null;
        var queriedAt = DateTime.UtcNow;
        // A refused connect or the 3-second timeout leaves PingMs null but still sets the query
        // time; a cancellation by the caller's token is rethrown.
        try
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect is given up after 3 seconds, or earlier when the caller cancels.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            var sw = Stopwatch.StartNew();
            await client.ConnectAsync(IPAddress.Parse(resolvedIp), port, timeout.Token).ConfigureAwait(false);
            pingMs = sw.ElapsedMilliseconds;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException && !ct.IsCancellationRequested) { }

        return new Result { HostOrIp = hostOrIp, ResolvedIp = resolvedIp, PingMs = pingMs, PingQueriedAtUtc = queriedAt };
    }
}
