using System.Globalization;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.Customization;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.Customization.Series;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Series;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// A symbol's stored DuckDB data with a period picker. Each renders as a CHART OR a VIRTUALIZED
/// TABLE (the DOM holds only the rows in view). TICKS are venue ticks
/// (<c>venue_ticks</c>) — the chart shows BID and ASK lines, decimated to one point per time
/// slice: "bid and ask by time slice". Table: #, time (UTC ms), bid, ask, spread points. BARS are
/// venue M1 (<c>ohlcv_bars</c>) with native Lightweight Charts OHLC candles.
/// </summary>
public partial class StoredDataView : ComponentBase, IAsyncDisposable
{
    /// <summary>Most chart points a period is decimated to.</summary>
    private const int MaxChartPoints = 40000;

    [Parameter] public long AccountId { get; set; }
    [Parameter] public string SymbolKey { get; set; } = "";
    [Inject] private IJSRuntime Js { get; set; } = null!;
    [Inject] private AppState St { get; set; } = null!;
    [Inject] private MarketHistoryService History { get; set; } = null!;
    [Inject] private DuckDbSink Duck { get; set; } = null!;

    /// <summary>Accounts and their symbol books: names the symbol.</summary>
    [Inject] private TcAccountStore Tc { get; set; } = null!;

    private bool _ticks;
    private bool _chart = true;
    private HistoryPeriod _period = HistoryPeriod.Day(DateTime.UtcNow);

    private bool _loading, _exporting;
    private long _count;

    /// <summary>Chart bucket width (ms). 0 ⇒ no slices: venue M1 candles.</summary>
    private long _bucketMs;

    private DateTime? _first, _last;
    private OhlcvCoverage? _stored;
    private string? _error;
    private string? _exportNote;
    private int _gen;

    /// <summary>Symbol digits (from the venue symbol list) — price formatting and the
    /// spread's point figure.</summary>
    private int _digits = 5;

    private bool _seriesTicks;
    private int _seriesDigits = -1;
    private string _loadedKey = "";
    private ChartComponent? _lwc;
    private ISeriesApi<long, LineStyleOptions>? _bidSeries, _askSeries;
    private ISeriesApi<long, CandlestickStyleOptions>? _candles;
    private bool _ready;
    private ChartPalette _pal = ChartTheme.FromTokens(null);
    private ChartThemeWatch? _themeWatch;

    internal Task FirstLoad { get; private set; } = Task.CompletedTask;
    private DateTime _lastJobSeen = DateTime.UtcNow;

    private Virtualize<TickRow>? _tickRows;
    private Virtualize<BarRow>? _barRows;

    private readonly record struct TickRow(long N, TCQuote Q);
    private readonly record struct BarRow(long N, TCOHLCVPrice B);

    private string Kind => _ticks ? "ticks" : "M1 bars";

    /// <summary>The TC symbol name — the stored wire key alone is not a name.</summary>
    private string SymbolName(TCAccountRecord rec)
    {
        var n = Tc.SymbolBook(rec.Id).FirstOrDefault(r => r.SymbolKey == SymbolKey).Name;
        return string.IsNullOrEmpty(n) || n == SymbolKey ? SymbolKey : SymbolKey + " · " + n;
    }

    protected override void OnInitialized() => History.Changed += OnHistory;

    protected override async Task OnParametersSetAsync()
    {
        var key = $"{AccountId}:{SymbolKey}";
        // Parameters are set again on every parent render. The account:symbol key limits reloading
        // to when the account or symbol actually changes, for example "12:EURUSD".
        if (key == _loadedKey) return;
        _loadedKey = key;
        // A tick period can never be a month. When the saved period is a month and ticks are
        // selected, it falls back to today's UTC day.
        _ticks = St.StoredDataTicks;
        _period = _ticks && St.StoredDataPeriod.IsMonth ? HistoryPeriod.Day(DateTime.UtcNow)
            : St.StoredDataPeriod;
        if (Tc.ByItaid(AccountId) is { } rec)
        {
            var row = Tc.SymbolBook(rec.Id).FirstOrDefault(r => r.SymbolKey == SymbolKey);
            // Missing or non-positive digits fall back to 5, which is used for price text and the
            // spread in points.
            _digits = row.Digits > 0 ? row.Digits : 5;
        }
        FirstLoad = Reload();
        await FirstLoad;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The chart is set up once, after the first render, because _lwc is only bound by @ref at
        // that point.
        if (!firstRender || _lwc == null) return;
        try
        {
            await InitChart();
        }
        catch (Exception ex) // interop failure: keep the table view usable rather than a blank plot
        {
            ChartFailed(ex);
        }
    }

    private void ChartFailed(Exception ex)
    {
        _ready = false;
        _bidSeries = _askSeries = null;
        _candles = null;
        _error = $"chart unavailable: {ex.Message} — the Table view still works";
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task InitChart()
    {
        _pal = await ChartTheme.ResolveAsync(Js);
        await _lwc!.InitializationCompleted;
        await _lwc.ApplyOptions(new ChartOptions
        {
            TimeInMilliseconds = true,
            Localization = new LocalizationOptions { TimeFormatter = new JsDelegate("lightweightChartsBlazor.msUtcTimeFormatter") },
            AutoSize = true,
            TimeScale = new TimeScaleOptions
            {
                TimeVisible = true,
                SecondsVisible = true,
                TickMarkFormatter = new JsDelegate("lightweightChartsBlazor.msTickMarkFormatter"),
                TickMarkMaxCharacterLength = 12, // "yyyy-MM-dd" — month bars keep the full date
                RightOffset = 2,
                MinBarSpacing = 0.001, // zoom in freely — venue M1 candles are narrow
            }
        });
        await _lwc.ApplyOptions(ChartTheme.Chrome(_pal));
        _themeWatch = new ChartThemeWatch(Js, () => InvokeAsync(ApplyTheme));
        await _themeWatch.StartAsync();
        _ready = true;
        await Draw();
    }
    /// <summary>DrawCore, safe for fire-and-forget callers (book reloads, history completions): a
    /// failed re-draw keeps the last frame and reports in the banner instead of unobserved throw.</summary>
    private async Task Draw()
    {
        try { await DrawCore(); }
        catch (Exception ex) { ChartFailed(ex); }
    }

    private async Task ApplyTheme()
    {
        if (!_ready || _lwc == null) return;
        _pal = await ChartTheme.ResolveAsync(Js);
        await _lwc.ApplyOptions(ChartTheme.Chrome(_pal));
        if (_bidSeries != null) await _bidSeries.ApplyOptions(new LineStyleOptions { Color = _pal.Bid });
        if (_askSeries != null) await _askSeries.ApplyOptions(new LineStyleOptions { Color = _pal.Ask });
        if (_candles != null) await _candles.ApplyOptions(new CandlestickStyleOptions
        {
            UpColor = _pal.Up, DownColor = _pal.Down, BorderUpColor = _pal.Up,
            BorderDownColor = _pal.Down, WickUpColor = _pal.Up, WickDownColor = _pal.Down,
        });
    }

    private async Task SetKind(bool ticks)
    {
        if (ticks == _ticks) return;
        _ticks = ticks;
        // ticks do not exist as months — coming from a month, fall back to its last day
        if (ticks && _period.IsMonth)
        {
            // The last day of the month, e.g. a March period → 31 March. It is capped at today so
            // a current month does not jump to a future day.
            var last = _period.FromUtc.AddMonths(1).AddDays(-1);
            _period = HistoryPeriod.Day(last > DateTime.UtcNow ? DateTime.UtcNow : last);
        }
        await Reload();
    }

    private async Task SetView(bool chart)
    {
        _chart = chart;
        await Reload(); // the chart needs series data; the table just re-fetches its page
    }

    private async Task SetPeriod(HistoryPeriod p)
    {
        _period = p;
        await Reload();
    }

    private async Task Reload()
    {
        // Each reload takes a new generation number. Any load or draw still in flight checks it
        // after its await and drops its result when a newer request has started, so a slow query
        // can never overwrite a newer period or kind.
        var g = ++_gen;
        _loading = true;
        // A "chart unavailable" error survives reloads. The chart stays broken after an interop
        // failure, and only the Table view can still show data.
        if (_error != null && !_error.StartsWith("chart unavailable", StringComparison.Ordinal))
            _error = null;
        _exportNote = null;
        StateHasChanged();
        var ticks = _ticks;
        var p = _period;
        var key = SymbolKey;
        var itaid = AccountId;
        // The count, first/last and coverage queries run off the render thread. Only the tuple
        // comes back, and it is applied after the generation check.
        var (count, first, last, stored) = await Task.Run(() =>
        {
            var c = Duck.CountStored(ticks, itaid, key, p.FromUtc, p.ToUtc);
            // ONE row per aggregate: the raw table is unbounded and a column scan per request froze the view
            var fl = ticks
                ? Duck.VenueTickSpan(itaid, key, p.FromUtc, p.ToUtc)
                : FirstLast(Duck.ReadM1Page(itaid, key, p.FromUtc, p.ToUtc, 0, 1),
                    c > 0 ? Duck.ReadM1Page(itaid, key, p.FromUtc, p.ToUtc, c - 1, 1) : []);
            // Coverage lists every symbol of the account, and this symbol's row is picked by wire
            // id. A default row with Bars == 0 means nothing is stored and becomes null, which
            // hides the ALL STORED line.
            var st = (ticks ? Duck.ReadVenueTickCoverage(itaid) : Duck.ReadOhlcvCoverage(itaid, TCBarTimeframe.M1))
                        .FirstOrDefault(co => co.WireId == key);
            return (Count: c,
                    First: fl.Item1,
                    Last: fl.Item2,
                    Stored: st.Bars > 0 ? st : (OhlcvCoverage?)null);
        });
        if (g != _gen) return; // superseded by a newer request
        (_count, _first, _last, _stored) = (count, first, last, stored);
        _loading = false;
        StateHasChanged();
        if (_chart)
        {
            await Draw();
            return;
        }
        // Table view: the cache is keyed by period, so refresh the open pager in place (no
        // flicker) instead of waiting for a scroll that never comes for a few rows in view.
        if (_ticks && _tickRows != null) await _tickRows.RefreshDataAsync();
        if (!_ticks && _barRows != null) await _barRows.RefreshDataAsync();
    }

    private static (DateTime? first, DateTime? last, long count) FirstLast(
        List<TCOHLCVPrice> first, List<TCOHLCVPrice> last)
        => (first.Count > 0 ? first[0].Time : null, last.Count > 0 ? last[0].Time : null, 0);

    private async Task DrawCore()
    {
        // With no rows there is nothing to draw, and the plot is hidden by the sd-off class. A
        // hidden table view also skips drawing.
        if (!_ready || _lwc == null || !_chart || _count == 0) return;
        var g = _gen;
        var ticks = _ticks;
        var p = _period;
        var key = SymbolKey;
        var itaid = AccountId;
        var total = _count;
        // Series depend on the kind and the digits. Reusing line series for candles, or an old
        // price precision, would show the wrong data format.
        await EnsureSeries();
        if (ticks)
        {
            // Ticks are decimated to at most MaxChartPoints points, and the store reports the
            // slice width it used. That width drives the "CHART 1 PT / …" label.
            var (pts, bucket) = await Task.Run(() => Duck.ReadTickChart(itaid, key, p.FromUtc, p.ToUtc, total, MaxChartPoints));
            if (g != _gen) return;
            _bucketMs = bucket;
            // The bid and ask series each take an interleaved [time, value, time, value…] array. A
            // slice of 3 points gives 6 doubles per series.
            var bidFlat = new double[pts.Count * 2];
            var askFlat = new double[pts.Count * 2];
            for (int i = 0, k = 0; i < pts.Count; i++, k += 2)
            {
                bidFlat[k] = pts[i].Item1; bidFlat[k + 1] = pts[i].Item2;
                askFlat[k] = pts[i].Item1; askFlat[k + 1] = pts[i].Item3;
            }
            if (_bidSeries != null) await _bidSeries.SetLineFlat(bidFlat);
            if (_askSeries != null) await _askSeries.SetLineFlat(askFlat);
        }
        else
        {
            // all venue M1 candles of the period — no padding bars, so nothing during a market closure
            var bars = await Task.Run(() => Duck.ReadOhlcvBars(itaid, key, TCBarTimeframe.M1, p.FromUtc, p.ToUtc, 100000));
            if (g != _gen) return;
            // A width of 0 marks candle mode and hides the slice label.
            _bucketMs = 0;
            var data = bars.Select(b => new CandlestickData<long>
            {
                Time = new DateTimeOffset(DateTime.SpecifyKind(b.Ts, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
                Open = b.Open, High = b.High, Low = b.Low, Close = b.Close,
            }).ToList();
            if (_candles != null) await _candles.SetData(data);
        }
        var ts = await _lwc.TimeScale();
        if (ts != null) await ts.FitContent();
        StateHasChanged();
    }

    private async Task EnsureSeries()
    {
        if (_lwc == null) return;
        if (_seriesTicks == _ticks && _seriesDigits == _digits && (_bidSeries != null || _candles != null))
            return;
        if (_bidSeries != null) { await _lwc.RemoveSeries(_bidSeries); _bidSeries = null; }
        if (_askSeries != null) { await _lwc.RemoveSeries(_askSeries); _askSeries = null; }
        if (_candles != null) { await _lwc.RemoveSeries(_candles); _candles = null; }
        // Precision is clamped to 0–8. With 5 digits the minimum move is 0.00001.
        var pf = new PriceFormatOptions { Type = PriceFormatType.Price, Precision = Math.Clamp(_digits, 0, 8), MinimumMove = Math.Pow(10, -Math.Clamp(_digits, 0, 8)) };
        if (_ticks)
        {
            _bidSeries = await _lwc.AddSeries(SeriesType.Line, new LineStyleOptions { Color = _pal.Bid, LineWidth = 1, PriceFormat = pf, PriceLineVisible = false, CrosshairMarkerVisible = false, LastValueVisible = true });
            _askSeries = await _lwc.AddSeries(SeriesType.Line, new LineStyleOptions { Color = _pal.Ask, LineWidth = 1, PriceFormat = pf, PriceLineVisible = false, CrosshairMarkerVisible = false, LastValueVisible = true });
        }
        else
        {
            _candles = await _lwc.AddSeries(SeriesType.Candlestick, new CandlestickStyleOptions
            {
                UpColor = _pal.Up, DownColor = _pal.Down, BorderUpColor = _pal.Up,
                BorderDownColor = _pal.Down, WickUpColor = _pal.Up, WickDownColor = _pal.Down, PriceFormat = pf, PriceLineVisible = false,
            });
        }
        _seriesTicks = _ticks;
        _seriesDigits = _digits;
    }

    // ---------------- Table view: pages are fetched on demand by scrolling ----------------

    private async ValueTask<ItemsProviderResult<TickRow>> TickRows(ItemsProviderRequest r)
    {
        var p = _period;
        var key = SymbolKey;
        var itaid = AccountId;
        var total = _count;
        // The total and period are captured before the await, so one page is read against a single
        // snapshot even if a reload starts meanwhile.
        var page = await Task.Run(() => Duck.ReadTickPage(itaid, key, p.FromUtc, p.ToUtc, r.StartIndex, r.Count), r.CancellationToken);
        return new ItemsProviderResult<TickRow>(page.Select((q, i) => new TickRow(r.StartIndex + i, q)),
            (int)Math.Min(total, int.MaxValue));
    }

    private async ValueTask<ItemsProviderResult<BarRow>> BarRows(ItemsProviderRequest r)
    {
        var p = _period;
        var key = SymbolKey;
        var itaid = AccountId;
        var total = _count;
        var page = await Task.Run(() => Duck.ReadM1Page(itaid, key, p.FromUtc, p.ToUtc, r.StartIndex, r.Count), r.CancellationToken);
        return new ItemsProviderResult<BarRow>(page.Select((b, i) => new BarRow(r.StartIndex + i, b)),
            (int)Math.Min(total, int.MaxValue));
    }

    private void Download(TCAccountRecord rec)
    {
        _error = null;
        try
        {
            // The service rejects a job it cannot queue with InvalidOperationException. That
            // message is shown in the banner instead of propagating.
            if (_ticks)
                History.EnqueueTicks(rec.Id, new[] { SymbolKey }, _period.FromUtc, _period.ToUtc);
            else
                History.Enqueue(rec.Id, new[] { SymbolKey }, TCBarTimeframe.M1, _period.FromUtc, _period.ToUtc);
        }
        catch (InvalidOperationException ex)
        {
            _error = ex.Message;
        }
    }

    private async Task Export(TCAccountRecord rec)
    {
        _exporting = true;
        _exportNote = null;
        var ticks = _ticks;
        var p = _period;
        var key = SymbolKey;
        try
        {
            // The export runs off the render thread. The period and kind are captured first, so a
            // switch mid-export does not change what is written.
            var res = await Task.Run(() => ticks
                ? History.ExportTicksCsv(rec.Id, key, true, p.FromUtc, p.ToUtc)
                : History.ExportBarsCsv(rec.Id, key, p.FromUtc, p.ToUtc));
            _exportNote = $"✓ exported {Fmt.N0(res.Rows)} rows → {res.Path}";
        }
        catch (InvalidOperationException ex)
        {
            _exportNote = $"✕ {ex.Message}";
        }
        _exporting = false;
    }

    private void OnHistory()
    {
        // Changed may fire from a non-UI thread, so the work is marshalled onto the renderer's
        // context.
        _ = InvokeAsync(async () =>
        {
            // refresh only once this symbol's own download has FINISHED (terminal state + end time)
            if (Tc.ByItaid(AccountId) is { } rec && History.Jobs(rec.Id).FirstOrDefault(j => j.SymbolKey == SymbolKey)
                    is { IsFinal: true, FinishedUtc: { } fin } && fin > _lastJobSeen)
            {
                _lastJobSeen = fin;
                await Reload();
            }
            else
            {
                StateHasChanged();
            }
        });
    }

    private string Px(double v) => v.ToString("F" + Math.Clamp(_digits, 0, 8), CultureInfo.InvariantCulture);

    /// <summary>
    /// Spread in points is spread × 10^digits, rounded. With 5 digits, 0.00012 → 12.
    /// </summary>
    private string Points(double spread) => Fmt.N0(Math.Round(spread * Math.Pow(10, _digits)));

    /// <summary>Chart bucket width as a short duration: "500 ms" / "1.5 s" / "1 min".</summary>
    private static string Slice(long ms) => ms >= 60000
        ? (ms / 60000.0).ToString("0.#", CultureInfo.InvariantCulture) + " min"
        : ms >= 1000 ? (ms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s" : $"{ms} ms";

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing stops the singleton history service from keeping this view alive and
        // invoking it after disposal.
        History.Changed -= OnHistory;
        if (_themeWatch != null) await _themeWatch.DisposeAsync();
    }
}
