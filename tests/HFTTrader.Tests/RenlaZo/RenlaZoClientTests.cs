/*
 * Tests RenlaZoClient directly: sign-in and FIX logon, the symbol list and tick streaming, refusal
 * of bad credentials at each stage, and how ConnectionPacer rations connection attempts. Start()
 * signs in first, while Start(userId) goes straight to the FIX logon, so each stage can fail
 * separately. The last test renders snapshot frames with SnapshotTemplate and feeds them through
 * DrainForTest on both decoding paths, then compares the ticks, errors and the next expected
 * sequence number.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using RenlaZo.Client;
using RenlaZo.Client.Internal;
using RenlaZo.Fix2.Codec;
using Venues;
using Xunit;

namespace HFTTrader.Tests.RenlaZo;

[Collection("RenlaZo venues")]
public class RenlaZoClientTests(RenlaZoVenues venues)
{
    /// <summary>
    /// A fresh ConnectionPacer per client unless one is passed in, so attempts made in one test
    /// never use up another test's window.
    /// </summary>
    private RenlaZoClient Client(string password = RenlaZoFixVenue.Password, ConnectionPacer pacer = null) =>
        new(RenlaZoFixVenue.Email, password, "127.0.0.1", venues.Fix.Port) { PacerOverride = pacer ?? new ConnectionPacer() };

    [Fact]
    public void SignsInLogsOnListsSymbolsAndStreamsTicks()
    {
        using var client = Client();
        var ticks = new BlockingCollection<Md>();
        client.OnNewTick = ticks.Add;
        client.Start();
        // After sign-in the client's ID is the user ID the sign-in server returned.
        Assert.Equal(RenlaZoFixVenue.UserId, client.ClientId);
        Assert.Equal(ConnectionStatus.CONNECTED, client.ConnectionStatus);
        var eurusd = Assert.Single(client.GetSymbols(), s => s.SymbolName == "EURUSD");
        Assert.Equal(("1", 5L, "1"), (eurusd.SymbolKey, eurusd.Digits, eurusd.ActiveSource));

        client.Subscribe("1");
        Assert.True(ticks.TryTake(out var md, 5000));
        Assert.Equal("1", md.Symbol);
        Assert.Equal(0.0001, md.Ask - md.Bid, 6);
        Assert.True(md.BidSize > 0 && md.AskSize > 0);
        Assert.Equal(1, md.SourceId);
        Assert.InRange(md.EntryTimeUtc, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);

        client.UnsubscribeAll();
        client.Stop();
        Assert.Equal(ConnectionStatus.DISCONNECTED, client.ConnectionStatus);
    }

    [Fact]
    public void WrongPasswordIsRefusedBySignInAndByLogon()
    {
        using var client = Client("wrong");
        // Start() fails at sign-in, before any FIX connection, with the server's error code in the
        // message.
        var signIn = Assert.Throws<RenlaZoAuthException>(() => client.Start());
        Assert.Contains("INVALID_LOGIN_CREDENTIALS", signIn.Message);

        // Given the user ID, Start skips sign-in, so the FIX logon itself rejects the password
        // with a Logout that carries the text.
        var logon = Assert.Throws<RenlaZoLogoutException>(() => client.Start(RenlaZoFixVenue.UserId));
        Assert.Equal("Invalid username or password", logon.Text);
        Assert.False(client.Connected);
    }

    [Fact]
    public void PacerMakesAttemptsBeyondTheWindowWaitAndGivesBackRefusedOnes()
    {
        // Two attempts per 60-second window: the refused connect below must not use one up, or the
        // second successful Start would be throttled.
        var pacer = new ConnectionPacer(maxAttempts: 2, windowMs: 60_000);
        int closedPort = Wait.FreePort();
        // A connect the host refused never reached a server, so its slot comes back.
        using (var refused = new RenlaZoClient(RenlaZoFixVenue.Email, RenlaZoFixVenue.Password, "127.0.0.1", closedPort) { PacerOverride = pacer })
            Assert.Throws<SocketException>(() => refused.Start(RenlaZoFixVenue.UserId));

        using var client = Client(pacer: pacer);
        client.Start(RenlaZoFixVenue.UserId);
        client.Stop();
        client.Start(RenlaZoFixVenue.UserId);
        client.Stop();

        // The peek refuses before signing in, the acquire before connecting; both name the wait.
        var peek = Assert.Throws<RenlaZoThrottledException>(() => client.Start());
        Assert.InRange(peek.RetryAfter, TimeSpan.FromSeconds(50), TimeSpan.FromSeconds(60));
        Assert.Throws<RenlaZoThrottledException>(() => client.Start(RenlaZoFixVenue.UserId));
        Assert.False(client.Connected);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RenderedSnapshotsDecodeBackExactlyOnFastAndSlowPath(bool fastPath)
    {
        // Renders raw snapshot frames without any server; the client below is never started and
        // gets the bytes only through DrainForTest.
        var template = new SnapshotTemplate("FixServer"u8, "rz-user-1"u8, "QUOTE"u8, "QUOTE"u8);
        var at = new DateTime(2025, 3, 14, 9, 26, 53, 589, DateTimeKind.Utc).AddTicks(1234);
        var bytes = new byte[1024];
        // Frame 1: symbol "7", bid 1.08512, ask 1.08519, sizes 1,500,000 and 250,000.5, source 3;
        // its entry time has sub-millisecond ticks.
        int n = template.Render(bytes, 1, at.Ticks, 7, "42"u8, 1.08512, 1.08519, 1_500_000, 250_000.5, 5, at.Ticks, 3);
        int bad = template.Render(bytes.AsSpan(n), 2, at.Ticks, 7, "42"u8, 1.1, 1.2, 1, 1, 5, at.Ticks, 3);
        bytes[n + bad - 2] ^= 1;    // spoils the checksum: neither path may take the frame
        // n now also covers the spoiled frame 2.
        n += bad;
        // No sizes, no entry time, no MDReqID: what the first frame set must not carry over.
        n += template.Render(bytes.AsSpan(n), 3, at.Ticks, 9, default, 151.123, 151.125, 0, 0, 3, 0, 65535);

        // The fast and slow snapshot paths must give the same ticks, error and sequence state.
        using var client = new RenlaZoClient("e", "p", "127.0.0.1", 1) { FastSnapshotPath = fastPath };
        var ticks = new List<Md>();
        var errors = new List<Exception>();
        client.OnNewTick = ticks.Add;
        client.OnError = errors.Add;
        client.DrainForTest(bytes.AsSpan(0, n));

        Assert.Equal(2, ticks.Count);
        var first = ticks[0];
        Assert.Equal(("7", 1.08512, 1.08519, 1_500_000.0, 250_000.5, (ushort)3),
            (first.Symbol, first.Bid, first.Ask, first.BidSize, first.AskSize, first.SourceId));
        // The entry time comes back cut to whole milliseconds; the extra 1234 ticks are lost.
        Assert.Equal(new DateTime(2025, 3, 14, 9, 26, 53, 589, DateTimeKind.Utc), first.EntryTimeUtc);
        var second = ticks[1];
        Assert.Equal(("9", 151.123, 151.125, 0.0, 0.0, (ushort)65535, default(DateTime)),
            (second.Symbol, second.Bid, second.Ask, second.BidSize, second.AskSize, second.SourceId, second.EntryTimeUtc));
        // The spoiled frame only raises OnError; it yields no tick.
        Assert.Equal("Garbled frame from server: BadChecksum", Assert.Single(errors).Message);
        // Three frames were drained (sequence numbers 1 to 3), so the next expected inbound number
        // is 4.
        Assert.Equal(4, client.InboundSeqExpectedForTest);
    }
}
