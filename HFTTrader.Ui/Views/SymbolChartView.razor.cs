using System.Globalization;
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.Customization;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.Customization.Series;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Models;
using LightweightCharts.Blazor.Series;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using HFTTrader.Core;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui.Views;

/// <summary>
/// The symbol's capture store as a chart.
/// <para>Two modes, one toolbar pill box:</para>
/// <list type="bullet">
/// <item><b>Tick</b> — every bid/ask quote as a point, a line series per side. The points are
/// sent as flat arrays (<c>[x0, y0, x1, y1, …]</c> via
/// <c>ISeriesApi.SetLineFlat/AppendLineFlat</c>).</item>
/// <item><b>OHLC</b> — bars on whichever timeframe is toggled, as a Candlestick series.</item>
/// </list>
/// <para><b>History.</b> Drag the chart past the oldest loaded point and <c>LoadOlderAsync</c>
/// pulls one older page. The page is prepended and the viewport shifted by the prepended count
/// so what the trader was looking at doesn't jump; an empty or exhausted page means the store
/// has nothing older.</para>
/// <para><b>Live.</b> One long-lived feed, polled on an adaptive cadence — the new tail is
/// appended and nothing else.</para>
/// </summary>
public partial class SymbolChartView : ComponentBase, IAsyncDisposable
{
    [Inject] IJSRuntime Js { get; set; } = default!;
    [Inject] AppState St { get; set; } = default!;
    [Inject] MarketDataStore Md { get; set; } = default!;
    [Inject] SymbolChartService Svc { get; set; } = default!;

    [Parameter] public long AccountId { get; set; }
    [Parameter] public string Symbol { get; set; } = "";

    private readonly List<ChartPoint> _bidData = [];
    private readonly List<ChartPoint> _askData = [];
    private readonly List<CandlestickData<long>> _barData = [];
    int _livePollMs = LivePollMinMs;   // backs off when a live read costs more than its dwell

    long _loadedAccountId = -1;
    string _loadedSymbol = "";

    string? _venueSrc;            // OHLC header: VENUE <TF> FROM <date> · CAPTURED FROM <time>
    int _digits = 5;
    int _seriesDigits = -1;       // digits the series was last created with — precision is fixed at series creation
    string _seriesKind = "", _seriesTf = "";
    bool _ready;

    ChartComponent? _chart;
    ITimeScaleApi<long>? _timeScale;
    ISeriesApi<long, LineStyleOptions>? _bidSeries, _askSeries;
    ISeriesApi<long, CandlestickStyleOptions>? _candleSeries;

    bool _live = true;
    /// Series length just before the last append — scrolling the right edge more than
    /// 3 bars left of it leaves live mode.
    int _countBeforeAppend = int.MaxValue;
    const int TickRingCap = 30_000;       // ticks kept per side before the oldest are trimmed
    const int LivePollMinMs = 100, LivePollMaxMs = 1_000;   // live tail cadence, adaptive
    TickChartService.LiveTicks? _feed;        // the one live reader — positioned once, polled relative
    long _lastLivePollTicks; // Environment.TickCount64 of the last poll, for the cadence dwell
    const double LoadThresholdBars = 60;   // prepend an older page with this many bars left to the left
    double _bid, _ask;                    // latest quote, for the header
    long _bufTicks;                   // points (or bars) currently loaded
    bool _loadingOlder, _exhausted, _pushing, _reloading;
    int _gen;                         // bumped per (re)load; stale loads no-op once superseded
    LogicalRange? _lastRange;
    ChartPalette _pal = ChartTheme.FromTokens(null);   // re-resolved by ApplyTheme when the theme changes (ChartThemeWatch)
    ChartThemeWatch? _themeWatch;

    protected override void OnInitialized()
    {
        // Every store change triggers a live push; the handler is removed in DisposeAsync.
        Svc.Changed += OnStoreChanged;
    }

    protected override async Task OnParametersSetAsync()
    {
        // The same component instance is reused across symbols, so reload on change.
        if (AccountId == _loadedAccountId && Symbol == _loadedSymbol)
        {
            return;
        }

        _loadedAccountId = AccountId;
        _loadedSymbol = Symbol;
        await Svc.EnsureSubscribedAsync(AccountId, Symbol);
        // Before the first render the chart doesn't exist yet; OnAfterRenderAsync performs the
        // first load.
        if (_ready)
        {
            await Reload();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _chart is null)
        {
            return;
        }

        _pal = await ChartTheme.ResolveAsync(Js);
        await _chart.InitializationCompleted;

        // Times are Unix milliseconds; the crosshair label and the tick marks are
        // rendered by the millisecond formatters as UTC wall clock.
        await _chart.ApplyOptions(new ChartOptions
        {
            TimeInMilliseconds = true,
            Localization = new LocalizationOptions
            {
                TimeFormatter =
                    new JsDelegate("lightweightChartsBlazor.msUtcTimeFormatter"),
            },
            AutoSize = true,
            TimeScale = new TimeScaleOptions
            {
                TimeVisible = true,
                SecondsVisible = true,
                TickMarkFormatter =
                    new JsDelegate("lightweightChartsBlazor.msTickMarkFormatter"),
                TickMarkMaxCharacterLength = 12,
                RightOffset = 4,
                MinBarSpacing = 0.05,
            }
        });
        await _chart.ApplyOptions(ChartTheme.Chrome(_pal));
        // Theme changes come from JS, so ApplyTheme is marshalled back onto the renderer's
        // context.
        _themeWatch = new ChartThemeWatch(Js, () => InvokeAsync(ApplyTheme));
        await _themeWatch.StartAsync();
        _timeScale = await _chart.TimeScale();
        _timeScale.VisibleLogicalRangeChanged += OnVisibleLogicalRangeChanged;

        _live = true;
        // Reload and ApplyTheme no-op until this is set, after the chart and time scale are ready.
        _ready = true;
        await Reload();
    }

    async Task ApplyTheme()
    {
        if (!_ready || _chart is null)
        {
            return;
        }

        _pal = await ChartTheme.ResolveAsync(Js);
        await _chart.ApplyOptions(ChartTheme.Chrome(_pal));
        if (_bidSeries is not null) await _bidSeries.ApplyOptions(new LineStyleOptions { Color = _pal.Bid });
        if (_askSeries is not null) await _askSeries.ApplyOptions(new LineStyleOptions { Color = _pal.Ask });
        if (_candleSeries is not null) await _candleSeries.ApplyOptions(new CandlestickStyleOptions
        {
            UpColor = _pal.Up, DownColor = _pal.Down,
            BorderUpColor = _pal.Up, BorderDownColor = _pal.Down,
            WickUpColor = _pal.Up, WickDownColor = _pal.Down,
        });
    }

    /// <summary>
    /// The mode's series, recreated only when the mode, its timeframe or the symbol's
    /// digits change; pan/zoom and the loaded history are left alone. Tick mode renders
    /// _bidData/_askData as the two line series, OHLC mode _barData as candles.
    /// </summary>
    async Task EnsureSeries()
    {
        if (_chart is null)
        {
            return;
        }

        string kind = St.TickChartMode, tf = St.TickChartTimeframe;
        // In tick mode a timeframe change alone keeps the series. Any change of mode or digits
        // rebuilds it, because precision can only be set at creation.
        if (kind == _seriesKind && _digits == _seriesDigits && (kind == "tick" || tf == _seriesTf))   // a tick line doesn't depend on the timeframe
        {
            return;
        }

        if (_bidSeries is not null) { await _chart.RemoveSeries(_bidSeries); _bidSeries = null; }
        if (_askSeries is not null) { await _chart.RemoveSeries(_askSeries); _askSeries = null; }
        if (_candleSeries is not null) { await _chart.RemoveSeries(_candleSeries); _candleSeries = null; }

        // Precision drives the last-value label and the crosshair tag.
        var priceFormat = new PriceFormatOptions
        {
            Type = PriceFormatType.Price,
            Precision = Math.Clamp(_digits, 0, 8),
            MinimumMove = Math.Pow(10, -Math.Clamp(_digits, 0, 8)),
        };

        if (kind == "tick")
        {
            _bidSeries = await _chart.AddSeries<LineStyleOptions>(
                SeriesType.Line,
                new LineStyleOptions
                {
                    Color = _pal.Bid,
                    LineWidth = 1,
                    PriceFormat = priceFormat,
                    PriceLineVisible = false,
                    CrosshairMarkerVisible = false,
                    LastValueVisible = true,
                });
            _askSeries = await _chart.AddSeries<LineStyleOptions>(
                SeriesType.Line,
                new LineStyleOptions
                {
                    Color = _pal.Ask,
                    LineWidth = 1,
                    PriceFormat = priceFormat,
                    PriceLineVisible = false,
                    CrosshairMarkerVisible = false,
                    LastValueVisible = true,
                });
        }
        else
        {
            _candleSeries = await _chart.AddSeries<CandlestickStyleOptions>(
                SeriesType.Candlestick,
                new CandlestickStyleOptions
                {
                    UpColor = _pal.Up,
                    DownColor = _pal.Down,
                    BorderUpColor = _pal.Up,
                    BorderDownColor = _pal.Down,
                    WickUpColor = _pal.Up,
                    WickDownColor = _pal.Down,
                    PriceFormat = priceFormat,
                    PriceLineVisible = false,
                });
        }

        _seriesKind = kind;
        _seriesTf = tf;
        _seriesDigits = _digits;
    }

    /// <summary>The mode toolbar: Tick, or OHLC on one of the timeframes. Toggling reloads the symbol.</summary>
    async Task SetMode(string mode, string? tf)
    {
        St.TickChartMode = mode;
        if (tf is not null)
        {
            St.TickChartTimeframe = tf;
        }
        St.Raise();
        await Reload();
    }

    async Task Reload()
    {
        if (!_ready || string.IsNullOrEmpty(Symbol) || _chart is null)
        {
            return;
        }
        // The live tail holds off (PushLiveTail) until the reload has re-seeded the series.
        _reloading = true;
        try { await ReloadCore(); } finally { _reloading = false; }
    }

    async Task ReloadCore()
    {
        _gen++;
        _digits = Svc.DigitsFor(AccountId, Symbol);
        _exhausted = false;
        await EnsureSeries();
        if (St.TickChartMode == "ohlc")
        {
            // OHLC mode keeps no live reader; its newest bar is driven from LiveTail on store
            // changes.
            CloseFeed();
            long acct = AccountId;
            string sym = Symbol;
            string tf = St.TickChartTimeframe;
            int gen = _gen;
            List<ChartBarRow> bars = await Task.Run(() => Svc.LoadRecentBars(acct, sym, tf));
            var (capturedFrom, venueTf, venueFrom) = await Task.Run(() => Svc.BarSources(acct, sym, tf));
            // Both reads ran off the render thread. If another reload started meanwhile, these
            // results belong to an older symbol or timeframe and must not touch the buffers.
            if (gen != _gen)
            {
                return;   // superseded
            }

            // The venue note shows only when the store reports both a venue timeframe and a start;
            // the capture date is appended when known.
            _venueSrc = venueTf is { } venueTimeframe && venueFrom is { } venueStart
                ? "VENUE " + venueTimeframe + " FROM " + HFTTrader.Ui.Fmt.Clock(venueStart.ToLocalTime(), "yyyy-MM-dd")
                  + (capturedFrom is { } captureStart ? " · CAPTURED FROM " + HFTTrader.Ui.Fmt.Clock(captureStart.ToLocalTime(), "yyyy-MM-dd HH:mm") : "")
                : null;
            FillBars(bars, reset: true);
            if (_candleSeries is not null)
            {
                await _candleSeries.SetData(_barData);
            }
        }
        else
        {
            _bidData.Clear();
            _askData.Clear();
            _countBeforeAppend = int.MaxValue;
            CloseFeed();
            // The live reader is opened before the initial page is read, so quotes arriving while
            // the page loads are picked up by the first live read instead of falling between the
            // page and the tail.
            var feed = _feed = Svc.OpenLive(AccountId, Symbol);   // the sole reader, before the page → no gap window
            _livePollMs = LivePollMinMs;               // adaptive cadence restarts per (re)load
            int gen = _gen;
            ChartTickPage page = await Task.Run(() => Svc.LoadInitial(feed));
            if (gen != _gen)
            {
                // The feed opened above may already be closed by the newer load, so nothing here
                // may reuse or close it.
                return;   // superseded; the CURRENT load owns its own feed
            }

            _bidData.AddRange(page.Bid);
            _askData.AddRange(page.Ask);
            _exhausted = page.Exhausted;
            await SeedTickSeries();
        }

        _bufTicks = Count;
        _live = true;
        if (_timeScale is not null)
        {
            await _timeScale.ScrollToRealTime();
        }

        StateHasChanged();            // the toolbar banner re-renders from _bufTicks
    }

    /// <summary>
    /// Bid and ask are appended, prepended and trimmed together, so the bid count stands for both
    /// sides.
    /// </summary>
    int Count => St.TickChartMode == "ohlc" ? _barData.Count : _bidData.Count;

    long OldestMs
    {
        get
        {
            if (St.TickChartMode == "ohlc")
            {
                return _barData.Count > 0 ? _barData[0].Time : 0;
            }
            return _bidData.Count > 0 ? _bidData[0].Ms : 0;
        }
    }

    /// Points from <paramref name="from"/> on as <c>[x0, y0, x1, y1, …]</c>.
    static double[] Flat(List<ChartPoint> pts, int from = 0)
    {
        // Two slots per point: 3 points from index 0 gives 6 doubles. When from equals Count the
        // array is empty.
        var flat = new double[(pts.Count - from) * 2];
        int k = 0;
        for (int i = from; i < pts.Count; i++)
        {
            flat[k++] = pts[i].Ms;
            flat[k++] = pts[i].Value;
        }
        return flat;
    }

    async Task SeedTickSeries()
    {
        if (_bidSeries is not null)
        {
            await _bidSeries.SetLineFlat(Flat(_bidData));
        }
        if (_askSeries is not null)
        {
            await _askSeries.SetLineFlat(Flat(_askData));
        }
    }

    void OnVisibleLogicalRangeChanged(object? sender, LogicalRange range)
    {
        if (range is null)
        {
            return;
        }

        _lastRange = range;
        int count = Count;
        // Scrolled away from the newest point: leave live mode.
        if (_live && count > 0 && range.To < Math.Min(count, _countBeforeAppend) - 3)
        {
            _live = false;
            CloseFeed();
            _ = InvokeAsync(StateHasChanged);
        }

        // An older page is requested once fewer than 60 bars remain left of the view.
        // _loadingOlder keeps range events during the load from queuing more.
        if (!_loadingOlder && !_exhausted && count > 0 && range.From < LoadThresholdBars)
        {
            _loadingOlder = true;
            _ = InvokeAsync(LoadOlderAsync);
        }
    }

    async Task LoadOlderAsync()
    {
        try
        {
            if (string.IsNullOrEmpty(Symbol) || OldestMs <= 0)
            {
                return;
            }

            // Pages are read strictly before the oldest loaded point, in UTC.
            DateTime before = DateTimeOffset.FromUnixTimeMilliseconds(OldestMs).UtcDateTime;
            int added;
            if (St.TickChartMode == "ohlc")
            {
                long acct = AccountId;
                string sym = Symbol;
                string tf = St.TickChartTimeframe;
                int gen = _gen;
                List<ChartBarRow> rows = await Task.Run(() => Svc.LoadOlderBars(acct, sym, tf, before));
                if (gen != _gen)
                {
                    return;   // superseded by a reload (another symbol or timeframe)
                }
                added = PrependBars(rows);
                if (added > 0 && _candleSeries is not null)
                {
                    await _candleSeries.SetData(_barData);
                }
            }
            else
            {
                long acct = AccountId;
                string sym = Symbol;
                long firstMs = OldestMs;
                int gen = _gen;
                ChartTickPage page = await Task.Run(() => Svc.LoadTickPage(acct, sym, before, firstMs));
                // Besides a newer reload, the buffer may have been trimmed or re-seeded while the
                // page loaded. In either case the page no longer joins onto the current oldest
                // point, so it is dropped.
                if (gen != _gen || OldestMs != firstMs)
                {
                    return;
                }

                added = page.Bid.Count;
                if (added > 0)
                {
                    _bidData.InsertRange(0, page.Bid);
                    _askData.InsertRange(0, page.Ask);
                    // After a prepend every index shifts by the added count, so the old pre-append
                    // length no longer marks the right edge. Resetting it to the full count keeps
                    // the live-exit test in OnVisibleLogicalRangeChanged comparing against the
                    // true end.
                    _countBeforeAppend = _bidData.Count;
                    await SeedTickSeries();
                }
                if (page.Exhausted)
                {
                    _exhausted = true;
                }
            }

            if (added == 0)
            {
                // An empty page, even from a non-exhausted read, stops further scroll-back until
                // the next reload or trim.
                _exhausted = true;   // nothing older in the store
            }
            else if (_timeScale is not null && _lastRange is not null)
            {
                // Shift the viewport by the prepended count so the view doesn't jump.
                await _timeScale.SetVisibleLogicalRange(new LogicalRange
                {
                    From = _lastRange.From + added,
                    To = _lastRange.To + added,
                });
            }

            _bufTicks = Count;
            StateHasChanged();
        }
        catch
        {
            // a failed page leaves the chart as it is; the next drag retries
        }
        finally
        {
            _loadingOlder = false;
        }
    }

    void OnStoreChanged()
    {
        _ = InvokeAsync(PushLiveTail);
    }

    async Task PushLiveTail()
    {
        // Store changes can fire faster than a push completes. _pushing drops overlapping pushes,
        // and a push during a reload would write into series being re-seeded.
        if (!_ready || _pushing || _reloading)
        {
            return;
        }

        _pushing = true;
        try
        {
            if (string.IsNullOrEmpty(Symbol))
            {
                return;
            }

            QuoteState? quote = Md.GetByName(AccountId, Symbol);
            if (quote is not null)
            {
                _bid = quote.Bid;
                _ask = quote.Ask;
            }

            if (St.TickChartMode == "tick" && _bidSeries is not null && _askSeries is not null)
            {
                long now = Environment.TickCount64;
                var feed = _feed;
                // Quotes in the header update on every change, but the live read runs at most once
                // per dwell.
                if (_live && feed is not null && now - _lastLivePollTicks >= _livePollMs)
                {
                    _lastLivePollTicks = now;
                    // With nothing loaded, long.MinValue asks the reader for everything it has.
                    long lastMs = _bidData.Count > 0 ? _bidData[^1].Ms : long.MinValue;
                    int gen = _gen;
                    ChartTickPage page = await Task.Run(() => Svc.ReadLive(feed, lastMs));
                    // Any of these means the feed or buffer this read was taken against has since
                    // been replaced or left live mode.
                    if (gen != _gen || _reloading || !_live || feed != _feed)
                    {
                        return;
                    }

                    // Only a page that starts strictly after the newest loaded point is appended.
                    // The line series needs ascending times, and an overlapping read would repeat
                    // points.
                    if (page.Bid.Count > 0 && (_bidData.Count == 0 || page.Bid[0].Ms > _bidData[^1].Ms))
                    {
                        long t0 = Environment.TickCount64;
                        await AppendTicks(page.Bid, page.Ask);
                        long elapsed = Environment.TickCount64 - t0;
                        // The cadence is five times what the append took, clamped to 100–1,000 ms.
                        // For example, a 10 ms append polls every 100 ms, 40 ms every 200 ms, and
                        // 300 ms or more every 1,000 ms.
                        _livePollMs = (int)Math.Clamp(elapsed * 5, LivePollMinMs, LivePollMaxMs);
                    }
                }
            }
            else if (St.TickChartMode == "ohlc" && _candleSeries is not null)
            {
                // The newest bar follows the latest captured tick's mid.
                ChartTickRow? tail = Svc.LiveTail(AccountId, Symbol);
                if (tail is { } row && _barData.Count > 0)
                {
                    var last = _barData[^1];
                    double mid = row.Mid;
                    // A tick past the newest bar's period opens the next bar. A tick before the
                    // newest bar's start leaves the bar untouched. One inside it stretches High or
                    // Low and becomes the Close.
                    long start = ToMs(ChartTimeframes.BarStart(St.TickChartTimeframe, row.Ts));
                    if (start > last.Time)
                    {
                        var next = new CandlestickData<long>
                        {
                            Time = start,
                            Open = mid,
                            High = mid,
                            Low = mid,
                            Close = mid,
                        };
                        _barData.Add(next);
                        await _candleSeries.Update(next);
                    }
                    else if (ToMs(row.Ts) >= last.Time)
                    {
                        var bar = new CandlestickData<long>
                        {
                            Time = last.Time,
                            Open = last.Open,
                            High = Math.Max(last.High, mid),
                            Low = Math.Min(last.Low, mid),
                            Close = mid,
                        };
                        _barData[^1] = bar;
                        await _candleSeries.Update(bar);
                    }
                }
            }

            StateHasChanged();
        }
        catch
        {
            // the next store change retries
        }
        finally
        {
            _pushing = false;
        }
    }

    async Task AppendTicks(List<ChartPoint> bid, List<ChartPoint> ask)
    {
        if (_bidSeries is null || _askSeries is null || bid.Count == 0)
        {
            return;
        }

        int from = _bidData.Count;
        _countBeforeAppend = from;
        _bidData.AddRange(bid);
        _askData.AddRange(ask);
        if (_bidData.Count > TickRingCap)
        {
            // Trim 6,000 more than needed so the next appends don't re-seed each time.
            int drop = _bidData.Count - TickRingCap + 6000;
            _bidData.RemoveRange(0, drop);
            _askData.RemoveRange(0, drop);
            // Trimmed ticks are still in the store, so scrolling back must be allowed to page them
            // in again.
            _exhausted = false;
            await SeedTickSeries();
        }
        else
        {
            await _bidSeries.AppendLineFlat(Flat(_bidData, from));
            await _askSeries.AppendLineFlat(Flat(_askData, from));
        }

        _bufTicks = Count;
    }

    async Task TogglePin()
    {
        if (!_ready)
        {
            return;
        }

        _live = !_live;
        if (_live)
        {
            if (St.TickChartMode == "tick")
            {
                // Leaving live mode closed the feed, so tick mode reloads to reopen it and close
                // any gap in the buffer.
                await Reload();
            }
            else if (_timeScale is not null)
            {
                await _timeScale.ScrollToRealTime();
            }
        }
        else
        {
            CloseFeed();
        }

        StateHasChanged();
    }

    void FillBars(List<ChartBarRow> rows, bool reset)
    {
        if (reset)
        {
            _barData.Clear();
        }

        foreach (var row in rows)
        {
            long ms = ToMs(row.Ts);
            if (_barData.Count > 0 && ms <= _barData[^1].Time)
            {
                // Same rule for a fill: rows at or before the last kept time are dropped.
                continue;   // keep times strictly ascending
            }

            _barData.Add(new CandlestickData<long>
            {
                Time = ms,
                Open = row.Open,
                High = row.High,
                Low = row.Low,
                Close = row.Close,
            });
        }
    }

    /// Prepends the rows older than the first loaded bar; returns how many were added.
    int PrependBars(List<ChartBarRow> rows)
    {
        if (rows.Count == 0)
        {
            return 0;
        }

        // With no bars loaded every row counts as older.
        long firstMs = _barData.Count > 0 ? _barData[0].Time : long.MaxValue;
        var older = new List<CandlestickData<long>>(rows.Count);
        foreach (var row in rows)
        {
            long ms = ToMs(row.Ts);
            if (ms >= firstMs)
            {
                continue;
            }
            // Rows must come oldest first; a row not strictly newer than the previous kept one is
            // skipped as a duplicate or out of order.
            if (older.Count > 0 && ms <= older[^1].Time)
            {
                continue;
            }

            older.Add(new CandlestickData<long>
            {
                Time = ms,
                Open = row.Open,
                High = row.High,
                Low = row.Low,
                Close = row.Close,
            });
        }

        if (older.Count == 0)
        {
            return 0;
        }

        _barData.InsertRange(0, older);
        return older.Count;
    }

    static long ToMs(DateTime ts) =>
        new DateTimeOffset(DateTime.SpecifyKind(ts, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    string Fmt(double v) =>
        v <= 0 ? "—" : v.ToString("F" + Math.Clamp(_digits, 0, 8), CultureInfo.InvariantCulture);

    string SpreadPips =>
        _bid > 0 && _ask > 0
            ? HFTTrader.Ui.Fmt.F((_ask - _bid) * Math.Pow(10, _digits), "0.0")
            : "—";

    void CloseFeed()
    {
        // Closing twice is harmless: the field is cleared, and later calls see null.
        _feed?.Dispose();
        _feed = null;
    }

    public async ValueTask DisposeAsync()
    {
        Svc.Changed -= OnStoreChanged;
        CloseFeed();
        // Clearing _ready turns pushes already queued by InvokeAsync into no-ops.
        _ready = false;
        if (_themeWatch is not null)
        {
            await _themeWatch.DisposeAsync();
        }

        try
        {
            if (_timeScale is not null)
            {
                _timeScale.VisibleLogicalRangeChanged -= OnVisibleLogicalRangeChanged;
                if (_timeScale is IAsyncDisposable disposable)
                {
                    await disposable.DisposeAsync();
                }
            }
        }
        catch
        {
            // the JS side may already be gone
        }
    }
}
