// The web host the HTTP stand-in venues share: Kestrel on loopback, owned by the venues program.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Venues;

internal static class WebVenue
{
    /// <summary>A loopback web server on <paramref name="port"/> (0 = any free one), HTTPS when a certificate is
    /// given, with the routes <paramref name="map"/> adds.</summary>
    internal static WebApplication Start(int port, Action<WebApplication> map, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => { if (certificate != null) l.UseHttps(certificate); }));
        builder.Logging.ClearProviders();
        // The venues program handles Ctrl+C itself; the host's console lifetime would swallow SIGTERM.
        builder.Services.AddSingleton<IHostLifetime, ProgramLifetime>();
        var app = builder.Build();
        map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    internal static int PortOf(WebApplication app) =>
        new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;

    private sealed class ProgramLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
