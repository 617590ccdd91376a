using System.Runtime.InteropServices;
using Venues;
using Xunit;

namespace HFTTrader.Tests.Lighter;

/// <summary>The Lighter stand-in on a free loopback port, its certificate trusted by this process through SSL_CERT_FILE.</summary>
public sealed class LighterVenueFixture : IDisposable
{
    public LighterVenue Venue { get; } = new(0, Path.Combine(Path.GetTempPath(), $"lighter-venue-{Environment.ProcessId}.pem"));

    public LighterVenueFixture()
    {
        // .NET on Linux reads SSL_CERT_FILE through the C library (Environment.SetEnvironmentVariable does not reach
        // it) once, when it first loads the trusted roots: the venue's own Kestrel does that in Start, after writing
        // the certificate file.
        setenv("SSL_CERT_FILE", Venue.CertificateFile, 1);
        Venue.Start();
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public void Dispose()
    {
        Venue.Dispose();
        File.Delete(Venue.CertificateFile);
    }
}

[CollectionDefinition("Lighter venue")]
public sealed class LighterVenueCollection : ICollectionFixture<LighterVenueFixture> { }
