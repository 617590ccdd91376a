/*
 * Drives the RenlaZo adapter end to end against the loopback FIX, sign-in and candles servers. One
 * test starts an account, streams quotes and pages in a day of M1 history, including a sign-in
 * again after the token is revoked. The other checks that a wrong password ends the start as
 * FAILED_TO_START with a fatal log that explains why.
 */
using MELRORO;
using Venues;
using Xunit;

namespace HFTTrader.Tests.RenlaZo;

[Collection("RenlaZo venues")]
public class RenlaZoAdapterTests(RenlaZoVenues venues)
{
    /// <summary>
    /// Collects history progress reports; the lock guards the list in case Report is called from a
    /// thread other than the test's own.
    /// </summary>
    private sealed class Chunks : IProgress<TCOHLCVHistoryProgress>
    {
        public readonly List<TCOHLCVHistoryProgress> Items = [];
        public void Report(TCOHLCVHistoryProgress value) { lock (Items) Items.Add(value); }
    }

    /// <summary>
    /// Every account points at the shared venues' ports; each test passes its own ID so their logs
    /// and state stay apart.
    /// </summary>
    private TCAdapterRenlaZoSettings Settings(string id, string password = RenlaZoFixVenue.Password) => new()
    {
        ID = id, Email = RenlaZoFixVenue.Email, Password = password, Host = "127.0.0.1", Port = venues.Fix.Port,
        HistoryApiUrl = $"http://127.0.0.1:{venues.Candles.Port}",
    };

    [Fact]
    public async Task AdapterStreamsQuotesAndLoadsADayOfM1OverPagesSigningInAgainAfterA401()
    {
        var adapter = TCAPI.Create(Settings("7401"));
        try
        {
            adapter.Start(["1"]);
            Assert.True(Wait.Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.READY), adapter.ProgressStatus.ToString());
            Assert.Equal("EURUSD", adapter.GetSymbolInfo("1").Name);
            Assert.True(Wait.Until(() => adapter.GetQuote("1") is { Bid: > 0 } q && q.Ask > q.Bid));
            // The FIX Logon line is logged with the password field (FIX tag 554) masked as ***.
            Assert.Contains(adapter.GetCachedLogs(), l => l.Message.StartsWith("FIX Logon:") && l.Message.Contains("554=***|"));

            // A whole UTC day two days back, so the range day to day+1 holds 24 × 60 = 1440
            // one-minute bars.
            var day = DateTime.UtcNow.Date.AddDays(-2);
            var chunks = new Chunks();
            var m1 = await adapter.LoadOHLCVHistoryAsync("1", TCBarTimeframe.M1, day, day.AddDays(1), chunks);
            Assert.True(m1.Complete, m1.Error);
            Assert.Equal(1440, m1.Bars.Length);
            Assert.Equal(day, m1.Bars[0].Time);
            Assert.True(m1.Bars.All(b => b.Low <= b.Open && b.Open <= b.High && b.Volume > 0));
            // Two progress reports mean the day arrived over two pages.
            Assert.Equal(2, chunks.Items.Count);

            // A token revoked early: the next call gets 401 and signs in once more.
            RenlaZoSignInVenue.RevokeAll();
            var hour = await adapter.LoadOHLCVHistoryAsync("1", TCBarTimeframe.M1, day, day.AddHours(1));
            Assert.True(hour.Complete, hour.Error);
            Assert.Equal(60, hour.Bars.Length);
            // Two sign-in log lines: the first one and the single extra sign-in after the 401.
            Assert.Equal(2, adapter.GetCachedLogs().Count(l => l.Message.StartsWith("RenlaZo history signed in")));
        }
        finally
        {
            adapter.Stop();
        }
        // Checked after the finally, so Stop has run even when an assertion above failed.
        Assert.True(Wait.Until(() => adapter.ConnectionStatus == TCConnectionStatus.DISCONNECTED), adapter.ConnectionStatus.ToString());
    }

    [Fact]
    public void WrongPasswordFailsTheStartAndTheAdapterSaysWhy()
    {
        var adapter = TCAPI.Create(Settings("7402", "wrong"));
        adapter.Start();
        Assert.True(Wait.Until(() => adapter.ProgressStatus == TCConnectionProgressStatus.FAILED_TO_START), adapter.ProgressStatus.ToString());
        Assert.Contains(adapter.GetCachedLogs(), l => l.Level == TCLogLevel.FATAL
            && l.Message.Contains("RenlaZo rejected these credentials") && l.Message.Contains("INVALID_LOGIN_CREDENTIALS"));
    }
}
