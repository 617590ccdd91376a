/*
 * Starts the FIX, sign-in and candles servers on ports the OS picks, and shares them across the
 * "RenlaZo venues" collection.
 */
using Venues;
using Xunit;

namespace HFTTrader.Tests.RenlaZo;

/// <summary>The RenlaZo stand-ins on free loopback ports, with the sign-in redirected to them.</summary>
public sealed class RenlaZoVenues : IDisposable
{
    public RenlaZoFixVenue Fix { get; } = new(0);
    public RenlaZoSignInVenue SignIn { get; } = new(0);
    public RenlaZoCandlesVenue Candles { get; } = new(0);

    public RenlaZoVenues()
    {
        Fix.Start();
        SignIn.Start();
        Candles.Start();
        // FIREBASE_AUTH_EMULATOR_HOST sends sign-in requests to the local sign-in server instead
        // of the public service.
        Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", $"127.0.0.1:{SignIn.Port}");
    }

    public void Dispose()
    {
        Fix.Dispose();
        SignIn.Dispose();
        Candles.Dispose();
    }
}

[CollectionDefinition("RenlaZo venues")]
public sealed class RenlaZoVenuesCollection : ICollectionFixture<RenlaZoVenues> { }
