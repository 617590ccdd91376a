/*
 * Contract for a streaming connection that delivers logs, quotes, downloaded positions and fills
 * through settable callbacks and sends raw byte payloads.
 */
using MELRORO.Modules.Lighter.Models;

namespace MELRORO.Modules.Lighter.Services;

public interface ILighterWebsocketClient
{
    Action<LogEventArgs>? OnLog { get; set; }

    Action<string, double, double>? OnQuote { get; set; }

    Action<IReadOnlyList<LighterPosition>>? OnDownloadedPositions { get; set; }

    Action<long, double>? OnFill { get; set; }

    Task ConnectAsync();

    Task DisconnectAsync();

    Task SendAsync(byte[] payload, CancellationToken ct);

    bool IsConnected();
}
