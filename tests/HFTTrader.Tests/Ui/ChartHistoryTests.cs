/*
 * Covers the symbol chart, Market History and Stored Data views over a CoreHost with a running
 * Simulation account. Chart calls go through bUnit's JS interop, and the tests read back what was
 * sent: setLineFlat arrays for tick lines and setData JSON for candles. The tests check that
 * candles appear and older bars load on scroll, that a later quote opens a new candle, and that a
 * downloaded day can be exported and opened as a table and a chart.
 */
using AngleSharp.Dom;
using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using HFTTrader.Ui.Views;
using LightweightCharts.Blazor.Charts;
using MELRORO;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The symbol chart, Market History and the stored data it opens. The chart stand-in's
/// calls land in bUnit's JS interop, where the series data they carry can be read back.</summary>
[Collection("Core")]
public class ChartHistoryTests
{
    /// <summary>
    /// Simulation feeds and downloads run in the background, so every wait allows up to 15 seconds.
    /// </summary>
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Matches on the trimmed start of the text, so labels that carry counts, such as "Download
    /// (1)", can be found.
    /// </summary>
    static IElement Button(IRenderedComponent<MarketHistoryView> cut, string start) =>
        cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith(start));

    /// <summary>The [ms, value, ms, value, …] arrays handed to the tick lines, in order.</summary>
    static List<double[]> Lines(BunitContext ctx) => ctx.JSInterop.Invocations
        .Where(i => i.Identifier == "lightweightChartsBlazor.setLineFlat").Select(i => (double[])i.Arguments[2]!).ToList();

    /// <summary>
    /// Each setData call passes its series data as a JSON string in argument 2.
    /// </summary>
    static List<string> Candles(BunitContext ctx) => ctx.JSInterop.Invocations
        .Where(i => i.Identifier == "lightweightChartsBlazor.setData").Select(i => (string)i.Arguments[2]!).ToList();

    [Fact]
    public void TickLinesThenM1CandlesAndScrollingBackLoadsOlderBars()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        var day = DateTime.UtcNow.Date;
        // Two days of EURUSD M1 bars are stored before the chart opens, so candles can come from
        // storage.
        Assert.True(h.History.WaitAsync(h.History.Enqueue(rec.Id, ["EURUSD"], TCBarTimeframe.M1, day.AddDays(-2), day), Patience).Result);
        // The symbol is given by display name, not key; the chart must resolve it.
        var cut = ctx.Render<SymbolChartView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId).Add(v => v.Symbol, "Euro vs US Dollar"));
        cut.WaitForAssertion(() => Assert.NotEmpty(Lines(ctx)), Patience);

        cut.Do(() => cut.FindAll(".mpill").Single(m => m.TextContent == "M1").Click());
        cut.Do(() => Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "lightweightChartsBlazor.addSeries" && (string)i.Arguments[1]! == "Candlestick"));
        cut.WaitForAssertion(() => Assert.Contains("\"open\"", Candles(ctx).LastOrDefault()), Patience);
        // Splitting on "open" gives one piece more than the bar count, which is enough to compare
        // before and after.
        var shown = Candles(ctx)[^1].Split("\"open\"").Length;
        // A visible range that begins at logical index 0 means the left edge is showing, which
        // should trigger loading older bars.
        cut.Do(() => cut.FindComponent<ChartComponent>().Instance.OnVisibleLogicalRangeChanged(0, 100));
        cut.WaitForAssertion(() => Assert.True(Candles(ctx)[^1].Split("\"open\"").Length > shown, "older bars are prepended"), Patience);
    }

    [Fact]
    public void AQuoteAfterTheNewestCandlesMinuteOpensTheNextCandle()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var old = DateTime.UtcNow.Date.AddDays(-1).AddHours(10);
        // Stores one M1 bar directly for account 77, at 10:00 yesterday, with no account running.
        h.Sink.SaveOhlcvBars(77, "EURUSD", "EURUSD", TCBarTimeframe.M1, old, old.AddMinutes(1), [new TCOHLCVPrice(old, 1.1, 1.2, 1.0, 1.15, 5)], "venue");
        var cut = ctx.Render<SymbolChartView>(p => p.Add(v => v.AccountId, 77L).Add(v => v.Symbol, "EURUSD"));
        cut.Do(() => cut.FindAll(".mpill").Single(m => m.TextContent == "M1").Click());
        cut.WaitForAssertion(() => Assert.Contains("\"open\"", Candles(ctx).LastOrDefault()), Patience);

        // A tick at the current time falls in a later minute than the stored bar.
        h.Md.OnTick(77, new HFTTrader.Core.SymbolInfo("EURUSD", "EURUSD", 5), 1.3, 1.3002);
        var oldMs = new DateTimeOffset(old).ToUnixTimeMilliseconds();
        // A chart update whose time is later than the stored bar's minute shows that a new candle
        // was opened, not the old one changed.
        cut.WaitForAssertion(() => Assert.Contains(ctx.JSInterop.Invocations, i => i.Identifier == "lightweightChartsBlazor.update"
            && long.Parse(System.Text.RegularExpressions.Regex.Match((string)i.Arguments[2]!, "\"time\":(\\d+)").Groups[1].Value) > oldMs), Patience);
    }

    [Fact]
    public void DownloadedDayShowsCoverageExportsAndOpensAsTableAndChart()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.StartSimulation();
        var cut = ctx.Render<MarketHistoryView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId));
        var row = () => cut.FindAll(".tk-r").Single(r => r.QuerySelector(".p-sym")?.TextContent.StartsWith("EURUSD") == true);

        cut.Do(() => cut.Find("button[aria-label='Previous day']").Click());
        cut.Do(() => row().QuerySelector("input[type=checkbox]")!.Change(true));
        cut.Do(() => Button(cut, "Download (1)").Click());
        // One day of M1 is 24 × 60 = 1,440 rows.
        cut.WaitForAssertion(() => Assert.Contains("1,440", row().TextContent), Patience);
        cut.Do(() => Button(cut, "TICK").Click());
        cut.Do(() => Button(cut, "Download (1)").Click());
        // Switching to TICK and downloading again gives 86,400 rows for the day, as many as it has
        // seconds.
        cut.WaitForAssertion(() => Assert.Contains("86,400", row().TextContent), Patience);

        cut.Do(() => Button(cut, "Export CSV (1)").Click());
        cut.WaitForAssertion(() => Assert.Contains("exported 1 file(s) · 86,400 rows", cut.Markup), Patience);
        Assert.Single(Directory.GetFiles(Path.Combine(h.Dir, "exports"), "EURUSD_TICKS_*.csv", SearchOption.AllDirectories));

        cut.Do(() => row().QuerySelector("button[aria-label='View EURUSD']")!.Click());
        // View switches the active tab to that account's stored data; the Stored Data view is then
        // rendered separately with the same keys.
        Assert.Equal($"sd:{rec.InternalTradingAccountId}:EURUSD", ctx.Services.GetRequiredService<AppState>().ActiveTabKey);
        var sd = ctx.Render<StoredDataView>(p => p.Add(v => v.AccountId, rec.InternalTradingAccountId).Add(v => v.SymbolKey, "EURUSD"));
        sd.WaitForAssertion(() => Assert.Contains("86,400", sd.Find(".tk-meta").TextContent), Patience);
        sd.WaitForAssertion(() => Assert.NotEmpty(Lines(ctx)), Patience);
        sd.Do(() => sd.FindAll("button").Single(b => b.TextContent == "Table").Click());
        // The table's first row is at midnight, the start of the downloaded day.
        sd.WaitForAssertion(() => Assert.Contains("00:00:00.000", sd.Find(".sd-table").TextContent), Patience);
    }
}
