/*
 * Drives the raw cTrader FIX adapter against a local FIX venue, and its QUOTE session directly
 * against hand-scripted TcpListener acceptors. Adapters built by Create point both their
 * market-data and trading sessions at the venue and wait for READY before trading or reading
 * quotes. The raw-session tests write frames built by Fix and poll the session's SecurityList
 * snapshot.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.Ctrader;

/// <summary>TCAdapterCtraderRaw through TCAPI against the cTrader FIX stand-in on loopback.</summary>
public sealed class CtraderRawTests : IDisposable
{
    private readonly CtraderFixVenue _venue = new(0, 0);

    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own started venue,
    /// and Dispose tears it down after that test.
    /// </summary>
    public CtraderRawTests() => _venue.Start();

    public void Dispose() => _venue.Dispose();

    /// <summary>
    /// Both sessions take the same password so one test can make every logon fail; the Guid keeps
    /// adapter IDs distinct between tests.
    /// </summary>
    private ITCAdapter Create(string password) => TCAPI.Create(new TCAdapterCtraderRawSettings
    {
        ID = "ctrader-" + Guid.NewGuid().ToString("N"),
        MdHost = "127.0.0.1", MdPort = _venue.Port, MdUseSSL = false,
        MdUsername = CtraderFixVenue.Username, MdPassword = password, MdSenderID = "demo.1001", MdTargetID = "cServer",
        TdHost = "127.0.0.1", TdPort = _venue.TdPort, TdUseSSL = false,
        TdUsername = CtraderFixVenue.Username, TdPassword = password, TdSenderID = "demo.1001", TdTargetID = "cServer",
    });

    [Fact]
    public async Task BothSessionsLogOnSymbolListLoadsAndSubscribedQuotesTick()
    {
        var adapter = Create(CtraderFixVenue.Password);
        // Only symbol 1 is subscribed, which is why no quote for 2 may appear below.
        adapter.Start(["1"]);
        try
        {
            await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY);
            Assert.Equal(TCConnectionStatus.CONNECTED, adapter.ConnectionStatus);
            Assert.Equal(3, adapter.Symbols.Count);
            Assert.Equal(("EURUSD", 5), (adapter.Symbols["1"].Name, adapter.Symbols["1"].Digits));
            Assert.Equal(3, adapter.Symbols["4"].Digits);

            await Wait.UntilAsync(() => adapter.Quotes["1"].Bid > 0);
            var first = adapter.Quotes["1"].Bid;
            // A second, different bid shows quotes keep streaming rather than arriving once.
            await Wait.UntilAsync(() => adapter.Quotes["1"].Bid != first);
            Assert.True(adapter.Quotes["1"].Ask > adapter.Quotes["1"].Bid);
            Assert.False(adapter.Quotes.ContainsKey("2"));
            // The trading session's logon is confirmed through the cached logs rather than through
            // ProgressStatus.
            await Wait.UntilAsync(() => adapter.GetCachedLogs().Any(l => l.Message.StartsWith("CTRADER RAW TD: Logon accepted")));
        }
        finally
        {
            adapter.Stop();
        }
    }

    [Fact]
    public async Task MarketBuyOpensAndClosesWithTheFillOfTheExecutionReport()
    {
        var adapter = Create(CtraderFixVenue.Password);
        adapter.Start(["1"]);
        try
        {
            await Wait.UntilAsync(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY);

            var open = adapter.OpenTrade("1", 0.1, 0, TCTradeDirection.BUY);
            Assert.True(open.IsSuccess, open.ErrorMessage);
            Assert.Equal(0.1, open.ResponseLotSize);
            Assert.InRange(open.ResponsePrice, 1.0, 1.2);
            var trade = Assert.Single(adapter.Trades.Values);
            // The trade is keyed by the opening order's ID and carries the reported fill as its
            // open price.
            Assert.Equal((open.OrderID, open.ResponsePrice), (trade.TradeID, trade.OpenPrice));

            var close = adapter.CloseTrade(trade.TradeID, 0);
            Assert.True(close.IsSuccess, close.ErrorMessage);
            // Closing sends a new order with its own ID, and the trade leaves Trades once it
            // fills.
            Assert.NotEqual(open.OrderID, close.OrderID);
            Assert.InRange(close.ResponsePrice, 1.0, 1.2);
            Assert.Empty(adapter.Trades);

            var unknown = adapter.OpenTrade("999", 0.1, 0, TCTradeDirection.BUY);
            Assert.False(unknown.IsSuccess);
            Assert.Contains("Unknown symbol", unknown.ErrorMessage);
        }
        finally
        {
            adapter.Stop();
        }
    }

    /// <summary>Connect only sends the logon, so the venue's refusal shows as an empty symbol list (after the
    /// adapter's 8 s SecurityList wait) and the Logout reason in the validation logs.</summary>
    [Fact]
    public async Task ValidationWithAWrongPasswordFindsNoSymbolsAndLogsTheVenuesReason()
    {
        var adapter = Create("wrong-password");
        // Twenty seconds leaves room for the eight-second SecurityList wait before validation
        // gives up.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var result = await adapter.ValidateConnectionAsync(cts.Token);

        Assert.Empty(result.Symbols);
        Assert.Contains(result.Logs, l => l.Message.Contains("Logout received: Logon rejected: invalid username or password"));
    }

    /// <summary>A Logon reply read while the logon is still being written (here the acceptor answers first and
    /// the logon write waits for it) leaves the QUOTE session Established, so the SecurityList after it is kept.</summary>
    [Fact]
    public async Task ALogonReplyReadBeforeTheLogonIsWrittenLeavesTheSessionEstablished()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // This acceptor sends its Logon 200 ms after accepting, before reading anything, then
        // reads the client's logon and answers with a one-entry SecurityList; the last delay keeps
        // the socket open while the test polls.
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            await Task.Delay(200);
            stream.Write(Fix("35=A|34=1|49=cServer|56=demo|98=0|108=30|"));
            await stream.ReadAsync(new byte[4096]);
            stream.Write(Fix("35=y|34=2|49=cServer|56=demo|320=1|146=1|55=1|1007=EURUSD|1008=5|"));
            await Task.Delay(3000);
        });
        using var established = new ManualResetEventSlim();
        // When the outgoing Logon is logged, the hook blocks for up to 2 s until the state turns
        // Established, so the reply is handled while the logon write is still pending and that
        // order is forced on every run.
        var session = new MDSessionCtraderRaw
        {
            OnLogDebug = line => { if (line.Contains("FIX OUT: 8=FIX.4.4|9=") && line.Contains("|35=A|")) established.Wait(2000); },
            OnStateChanged = state => { if (state == FixRawSessionState.Established) established.Set(); },
        };
        // FIX logging is turned on here so the outgoing Logon line reaches OnLogDebug.
        session.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, 30, "1001", "pw", "demo", "cServer",
            isFixLogEnabled: _ => true);
        try
        {
            // One kept SecurityList entry shows the session stayed Established despite the early
            // reply.
            await Wait.UntilAsync(() => session.GetSecurityListSnapshot().Count == 1, 5);
            Assert.True(session.IsConnected);
        }
        finally
        {
            session.Disconnect();
            listener.Stop();
        }
    }

    /// <summary>A field whose tag ends in 10 (MinQty, 110) is no checksum: the SecurityList is read whole.</summary>
    [Fact]
    public async Task AFieldWhoseTagEndsIn10DoesNotEndTheMessage()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Unlike the acceptor above, this one waits for the client's logon before answering.
            await stream.ReadAsync(new byte[4096]);
            stream.Write(Fix("35=A|34=1|49=cServer|56=demo|98=0|108=30|"));
            await stream.ReadAsync(new byte[4096]);
            // Tag 110 sits between the two entries, so its trailing 10= must not be read as the
            // checksum field, or GBPUSD would be lost.
            stream.Write(Fix("35=y|34=2|49=cServer|56=demo|320=1|146=2|55=1|1007=EURUSD|1008=5|110=1000|55=2|1007=GBPUSD|1008=5|"));
            await Task.Delay(3000);
        });
        var session = new MDSessionCtraderRaw();
        session.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, false, 30, "1001", "pw", "demo", "cServer");
        try
        {
            await Wait.UntilAsync(() => session.GetSecurityListSnapshot().Count == 2, 5);
        }
        finally
        {
            session.Disconnect();
            listener.Stop();
        }
    }

    /// <summary>
    /// Pipes become SOH; BodyLength counts the body's characters, e.g. 10 for 35=A|34=1|, and
    /// CheckSum is the sum of all header and body characters mod 256, padded so 7 is written as
    /// 007.
    /// </summary>
    private static byte[] Fix(string body)
    {
        body = body.Replace('|', '\x01');
        var head = $"8=FIX.4.4\u00019={body.Length}\u0001";
        return Encoding.ASCII.GetBytes($"{head}{body}10={(head + body).Sum(c => c) % 256:000}\u0001");
    }
}
