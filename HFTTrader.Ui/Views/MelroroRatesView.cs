/*
 * Plots MELRORO tick-rate history from the capture store as chart line series: one line per
 * account (up to ten venue-wide, or the given account) or one per symbol of one account. A change
 * of account, resolution or scope runs a full load through the view's query: LoadStart snapshots
 * inputs, reads rows into new Line objects, and returns a step that swaps them into _lines and
 * rebuilds every series. After the first render a one-second timer drives refreshes that append
 * only rows newer than each line's LastTs, breaking lines across gaps. The legend overlay, symbol
 * picker and SQL export all read _lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HFTTrader.Core.Services;
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.Customization;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.Customization.Series;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Models;
using LightweightCharts.Blazor.Models.Events;
using LightweightCharts.Blazor.Series;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui.Views;

// Tick-rate chart read from the capture store: one line per account, or one
// line per MELRORO symbol of a single account.
public class MelroroRatesView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Zero or less means the whole-venue chart; a positive id charts that account, and a change of
    /// it resets the view in OnParametersSet.
    /// </summary>
    [Parameter] public long AccountId { get; set; }

    // -- the readout window -------------------------------------------------
    // Buckets of history read per line, counted back from now.
    private const int WindowRows = 900;

    // The whole-venue chart plots at most this many account lines.
    private const int MaxAccountLines = 10;
    /// <summary>
    /// Every distinct time plotted on any series, gap blanks included; FollowLiveEdge uses its
    /// count as the index of the last bar, and AttachAll clears it before re-adding series.
    /// </summary>
    private readonly SortedSet<long> _times = new();
    /// <summary>
    /// Bucket length in seconds, one of the Resolutions; it picks the table, the unit text, the
    /// read window and the gap threshold.
    /// </summary>
    private int _bucket = 1;
    /// <summary>
    /// The resolution buttons in display order; each seconds value is what TableFor and UnitFor
    /// receive.
    /// </summary>
    private static readonly (int Seconds, string Label)[] Resolutions =
    {
        (1, "1s"), (5, "5s"), (60, "1m")
    };
    // The account the lines were loaded for; -1 is never a real account, so
    // the first parameter set always loads.
    private long _loadedAccount = -1;

    // -- the chart ----------------------------------------------------------
    internal sealed class Line
    {
        /// <summary>
        /// Per-symbol lines all carry the viewed account.
        /// </summary>
        public long AccountId;
        /// <summary>
        /// A hidden line keeps its series on the chart with Visible off, and is left out of NOW,
        /// the legend and the SQL symbol filter.
        /// </summary>
        public bool Hidden;
        /// <summary>
        /// Symbol key for per-symbol lines; stays empty on account lines, matching the account row
        /// read with symbol ''.
        /// </summary>
        public string Symbol = "";
        public string Label = "";
        /// <summary>
        /// CSS colour for the legend and picker swatches.
        /// </summary>
        public string Css = "";
        // Index into the series palette; -1 for whole-account lines.
        public int Slot = -1;
        /// <summary>
        /// Null until Attach adds the series; a line loaded before the chart is ready has none
        /// until AttachAll runs.
        /// </summary>
        public ISeriesApi<long, LineStyleOptions>? Api;
        /// <summary>
        /// Points in strictly increasing time and without gap blanks; blanks are added only when
        /// sending to the chart.
        /// </summary>
        public readonly List<LineData<long>> Data = [];
        /// <summary>
        /// Time of the newest row taken for this line; MinValue means none yet, and refreshes read
        /// onward from here.
        /// </summary>
        public DateTime LastTs = DateTime.MinValue;
    }
    /// <summary>
    /// Lines in display order; per-symbol lines are kept sorted by symbol, ignoring case.
    /// </summary>
    private readonly List<Line> _lines = [];
    /// <summary>
    /// Captured from the rendered ChartComponent; null until the first render.
    /// </summary>
    private ChartComponent? _chart;
    private ITimeScaleApi<long>? _timeScale;
    /// <summary>
    /// Series currently on the chart, so the next AttachAll can remove them before adding new ones.
    /// </summary>
    private readonly List<ISeriesApi<long, LineStyleOptions>> _attached = [];
    /// <summary>
    /// No empty bars to the right of the newest point.
    /// </summary>
    private const int RightOffsetBars = 0;
    /// <summary>
    /// Palette from default tokens until OnAfterRenderAsync or ApplyTheme resolves the live one
    /// through script.
    /// </summary>
    private ChartPalette _pal = ChartTheme.FromTokens(null);
    /// <summary>
    /// Set once the chart is configured; until then AttachAll only rerenders and new symbol lines
    /// get no series.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set when a full load has been applied; refreshes and the empty-state message wait for it.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set first in DisposeAsync so script callbacks, crosshair events and the timer start stop
    /// touching the component.
    /// </summary>
    private bool _disposed;
    // Runs the view's reads: the load and the periodic refreshes.
    private ViewQuery? _q;
    /// <summary>
    /// Resolved on first use by Reads and kept.
    /// </summary>
    private ICaptureReads? _reads;
    // Per-symbol scope: one line per MELRORO symbol of the account; off, one
    // line per account.
    private bool _perSymbol;

    // -- the overlay and the symbol picker ------------------------------------
    // Values at the crosshair, by line; null shows each line's latest value.
    private Dictionary<Line, double>? _atCrosshair;

    // The most rows the overlay lists.
    internal const int MaxOverlayRows = 12;
    /// <summary>
    /// The plot element handed to hftFit so script can report its size through PlotResized.
    /// </summary>
    private ElementReference _plotEl;
    /// <summary>
    /// Measured plot height, legend row pitch and caption height in pixels; zero until script
    /// reports, which FitRows treats as unmeasured.
    /// </summary>
    private int _plotH;
    private int _rowPitch;
    private int _capH;
    /// <summary>
    /// The picker button, handed to hftPop.anchor to place the popup.
    /// </summary>
    private ElementReference _pickBtn;
    /// <summary>
    /// The NOW figure, recomputed by ReadNow.
    /// </summary>
    private long _now;
    /// <summary>
    /// Fires Beat once a second on a thread-pool thread; started after the first render.
    /// </summary>
    private Timer? _refresh;
    /// <summary>
    /// Whether the picker popup is rendered.
    /// </summary>
    private bool _pickOpen;
    /// <summary>
    /// Inline style from hftPop.anchor that positions the popup; empty when placement failed.
    /// </summary>
    private string _pickPos = "";
    /// <summary>
    /// Picker filter text; empty lists every line.
    /// </summary>
    private string _pickQuery = "";
    /// <summary>
    /// One reference shared by hftFit and hftPop so script can call PlotResized and ClosePopover;
    /// disposed with the component.
    /// </summary>
    private DotNetObjectReference<MelroroRatesView>? _self;
    /// <summary>
    /// Popup size passed to hftPop.anchor.
    /// </summary>
    private const int PickWidth = 288, PickHeight = 400;
    /// <summary>
    /// Runs ApplyTheme on the component's dispatcher when script reports a theme change.
    /// </summary>
    private ChartThemeWatch? _themeWatch;
    // Itasid and label per symbol, kept for symbols that appear on later refreshes.
    private Dictionary<string, (int Itasid, string Label)>? _facts;

    /// <summary>
    /// Used only to look up an ICaptureReads; when none is registered, reads go through the DuckDB
    /// sink.
    /// </summary>
    [Inject] private IServiceProvider Sp { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;
    /// <summary>
    /// Holds the saved resolution, the per-account hidden-symbol sets and the SQL console text.
    /// </summary>
    [Inject] private AppState St { get; set; } = default!;
    /// <summary>
    /// Account names, colours, running adapters and symbol books.
    /// </summary>
    [Inject] private TcAccountStore Tc { get; set; } = default!;
    /// <summary>
    /// Capture sink: its Enabled flag and failed-write count drive the status messages and banner.
    /// </summary>
    [Inject] private DuckDbSink Duck { get; set; } = default!;

    // -- render ---------------------------------------------------------------
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Layout: a header with title, NOW, resolution and scope toggles, picker button and
        // console action; then the plot with its legend and status messages; then, outside the
        // view, the picker popup.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "content flush");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "mx-view");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "ch-hdr");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "ch-sym");
        __builder.AddAttribute(8, "style", "font-family:var(--mono);font-weight:600;color:var(--fg2)");
        __builder.AddContent(9, Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\n      ");
        __builder.OpenElement(11, "span");
        __builder.AddAttribute(12, "class", "ch-ohlc");
        __builder.OpenElement(13, "span");
        __builder.AddContent(14, "NOW ");
        __builder.OpenElement(15, "b");
        __builder.AddAttribute(16, "class", "up");
        // Summed from the visible lines' latest stored values by ReadNow.
        __builder.AddContent(17, Fmt.N0(_now));
        __builder.CloseElement();
        __builder.AddContent(18, " ");
        __builder.AddContent(19, Unit);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\n      ");
        __builder.OpenElement(21, "span");
        __builder.AddAttribute(22, "class", "sy-viewtog mx-res");
        __builder.AddAttribute(23, "title", "Which MELRORO table to plot");
        foreach (var (sec, label) in Resolutions)
        {
            __builder.OpenElement(24, "button");
            // The current resolution's button gets class on; a null value leaves the attribute
            // off.
            __builder.AddAttribute(25, "class", _bucket == sec ? "on" : null);
            __builder.AddAttribute(26, "title", TableFor(sec));
            // sec is a fresh variable each iteration, so each button sets its own resolution.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(27, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetBucket(sec)));
            __builder.AddContent(28, label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        // The account/per-symbol switch exists only for a single account; the whole-venue chart is
        // always one line per account.
        if (AccountId > 0)
        {
            __builder.OpenElement(29, "span");
            __builder.AddAttribute(30, "class", "sy-viewtog mx-scope");
            __builder.AddAttribute(31, "title", "Chart the account row, or every symbol");
            __builder.OpenElement(32, "button");
            __builder.AddAttribute(33, "class", !_perSymbol ? "on" : null);
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(34, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPerSymbol(false)));
            __builder.AddContent(35, "Account");
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\n          ");
            __builder.OpenElement(37, "button");
            __builder.AddAttribute(38, "class", _perSymbol ? "on" : null);
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(39, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SetPerSymbol(true)));
            __builder.AddContent(40, "Per symbol");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Shown only in per-symbol mode, with visible over total symbol lines, e.g. Symbols 3/8.
        if (_perSymbol)
        {
            // The button is the anchor the picker popup is positioned from.
            __builder.OpenElement(41, "button");
            __builder.AddAttribute(42, "type", "button");
            __builder.AddAttribute(43, "class", "sympick-btn mx-pick-btn");
            __builder.AddAttribute(44, "title", "Choose which symbols to chart");
            __builder.AddAttribute(45, "aria-haspopup", "true");
            __builder.AddAttribute(46, "aria-expanded", _pickOpen ? "true" : "false");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(47, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, TogglePicker));
            __builder.AddElementReferenceCapture(48, __value => _pickBtn = __value);
            __builder.OpenElement(49, "span");
            __builder.AddAttribute(50, "class", "sympick-cur");
            __builder.AddContent(51, "Symbols ");
            __builder.AddContent(52, VisibleCount);
            __builder.AddContent(53, "/");
            __builder.AddContent(54, _lines.Count);
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n          ");
            __builder.AddMarkupContent(56, "<span class=\"cx\">▾</span>");
            __builder.CloseElement();
        }
        __builder.OpenElement(57, "span");
        __builder.AddAttribute(58, "class", "mx-acts");
        __builder.OpenElement(59, "button");
        __builder.AddAttribute(60, "class", "ca-btn");
        __builder.AddAttribute(61, "title", "Load this chart's query into the SQL console (nothing runs until you press RUN)");
        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenInConsole));
        __builder.AddContent(63, "Open in SQL console");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // Shown while the sink counts any rate row it failed to write.
        if (Duck.FailedMelroroRates > 0)
        {
            __builder.OpenElement(64, "div");
            __builder.AddAttribute(65, "class", "mx-banner");
            __builder.AddContent(66, Fmt.N0(Duck.FailedMelroroRates));
            __builder.AddMarkupContent(67, " rate row(s) could not be written — see APP LOGS");
            __builder.CloseElement();
        }
        __builder.OpenElement(68, "div");
        __builder.AddAttribute(69, "class", "ch-plot lwc mx-plot");
        // Captured so script can watch this element's size.
        __builder.AddElementReferenceCapture(70, __value => _plotEl = __value);
        __builder.OpenComponent<ChartComponent>(71);
        __builder.AddComponentReferenceCapture(72, __value => _chart = (ChartComponent)__value);
        __builder.CloseComponent();
        __builder.AddMarkupContent(73, "\n      ");
        // Legend over the plot: each visible line's latest value, or its value
        // at the crosshair.
        __builder.OpenElement(74, "div");
        __builder.AddAttribute(75, "class", "ch-legend mx-ovl");
        // Unit, table, and whether the values are the latest ones.
        __builder.OpenElement(76, "span");
        __builder.AddAttribute(77, "class", "mx-ovl-cap");
        __builder.AddContent(78, Unit);
        __builder.AddMarkupContent(79, " · ");
        __builder.AddContent(80, TableFor(_bucket));
        __builder.AddMarkupContent(81, " · utc");
        // The latest marker drops once the crosshair is over the plot and values come from
        // _atCrosshair.
        __builder.AddContent(82, _atCrosshair != null ? "" : " · latest");
        __builder.CloseElement();
        foreach (var l in OverlayRows)
        {
            // Only as many rows as FitRows allows for the measured height, taken in _lines order.
            __builder.OpenElement(83, "span");
            __builder.AddAttribute(84, "class", "mx-ovl-row");
            __builder.AddAttribute(85, "data-key", l.Symbol);
            __builder.OpenElement(86, "i");
            __builder.AddAttribute(87, "class", "sw");
            __builder.AddAttribute(88, "style", "color:" + l.Css);
            __builder.CloseElement();
            __builder.OpenElement(89, "span");
            __builder.AddAttribute(90, "class", "lb");
            __builder.AddContent(91, l.Label);
            __builder.CloseElement();
            __builder.OpenElement(92, "b");
            __builder.AddContent(93, OverlayValue(l));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // Visible lines the overlay has no room for.
        if (OverlayMore > 0)
        {
            __builder.OpenElement(94, "span");
            __builder.AddAttribute(95, "class", "mx-ovl-more");
            __builder.AddContent(96, "+");
            __builder.AddContent(97, OverlayMore);
            __builder.AddContent(98, " more");
            __builder.CloseElement();
        }

        __builder.CloseElement();
        // The loading state.
        if (_q?.Slow ?? false)
        {
            // Messages are exclusive, in this order: a slow read first, then a disabled sink, then
            // the empty states.
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "ch-warm");
            __builder.AddContent(101, "loading ");
            __builder.AddContent(102, TableFor(_bucket));
            __builder.AddMarkupContent(103, "…");
            __builder.CloseElement();
        }
        else if (!Duck.Enabled)
        {
            __builder.AddMarkupContent(104, "<div class=\"ch-warm\">capture store disabled — no stored history (DuckDB unavailable)</div>");
        }
        else
        {
            // The empty states: nothing stored yet, or no symbol selected.
            if (_loaded && _lines.All(l => l.Data.Count == 0))
            {
                // Also true with no lines at all, for instance a per-symbol account with no rows
                // in the window.
                __builder.OpenElement(105, "div");
                __builder.AddAttribute(106, "class", "ch-warm");
                __builder.AddContent(107, "no ");
                __builder.AddContent(108, _perSymbol ? "symbol " : "");
                __builder.AddContent(109, "rows in ");
                __builder.AddContent(110, TableFor(_bucket));
                __builder.AddMarkupContent(111, " yet — the chart fills as MELRORO reports");
                __builder.CloseElement();
            }
            else if (_perSymbol && VisibleCount == 0)
            {
                // Reached only when some line has data, so every symbol line has been hidden.
                __builder.AddMarkupContent(112, "<div class=\"ch-warm\">no symbols selected — pick some from Symbols</div>");
            }
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        // The symbol picker popup, with a backdrop that closes it.
        if (_pickOpen)
        {
            // The backdrop covers the page; a click on it closes the picker and stops bubbling to
            // outer handlers.
            __builder.OpenElement(113, "div");
            __builder.AddAttribute(114, "class", "sympick-backdrop");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(115, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClosePicker));
            __builder.AddEventStopPropagationAttribute(116, "onclick", true);
            __builder.CloseElement();
            __builder.AddMarkupContent(117, "\n  ");
            __builder.OpenElement(118, "div");
            __builder.AddAttribute(119, "class", "sympick-pop mx-pick");
            __builder.AddAttribute(120, "style", _pickPos);
            // Clicks inside the popup stop here, so they never reach outer handlers.
            __builder.AddEventStopPropagationAttribute(121, "onclick", true);
            __builder.AddAttribute(122, "role", "dialog");
            __builder.AddAttribute(123, "aria-label", "Symbols to chart");
            __builder.OpenElement(124, "div");
            __builder.AddAttribute(125, "class", "sympick-search");
            __builder.OpenElement(126, "input");
            __builder.AddAttribute(127, "type", "text");
            __builder.AddAttribute(128, "placeholder", "Filter by key or name");
            __builder.AddAttribute(129, "spellcheck", "false");
            __builder.AddAttribute(130, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(_pickQuery));
            // Bound on input, so the list refilters on every keystroke rather than on change.
            __builder.AddAttribute(131, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => _pickQuery = __value, _pickQuery));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            if (_pickQuery.Length > 0)
            {
                __builder.OpenElement(132, "button");
                __builder.AddAttribute(133, "class", "clr");
                __builder.AddAttribute(134, "title", "Clear the filter");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(135, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _pickQuery = string.Empty));
                __builder.AddMarkupContent(136, "✕");
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(137, "\n    ");
            __builder.OpenElement(138, "div");
            __builder.AddAttribute(139, "class", "sy-viewtog mx-pick-acts");
            __builder.OpenElement(140, "button");
            __builder.AddAttribute(141, "class", "mx-all");
            __builder.AddAttribute(142, "title", "Chart every symbol");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(143, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SelectAll));
            __builder.AddContent(144, "All");
            __builder.CloseElement();
            // "Only filtered" is about the filter, so it is not offered without one.
            if (_pickQuery.Length > 0)
            {
                __builder.OpenElement(145, "button");
                __builder.AddAttribute(146, "class", "mx-only");
                __builder.AddAttribute(147, "title", "Chart only the symbols matching the filter");
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(148, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SelectOnlyFiltered));
                __builder.AddContent(149, "Only filtered");
                __builder.CloseElement();
            }

            __builder.OpenElement(150, "button");
            __builder.AddAttribute(151, "class", "mx-none");
            __builder.AddAttribute(152, "title", "Chart no symbols");
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(153, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearSelection));
            __builder.AddContent(154, "Clear");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(155, "\n    ");
            __builder.OpenElement(156, "div");
            __builder.AddAttribute(157, "class", "sympick-list");
            // PickRows rereads _pickQuery on each render.
            foreach (var l in PickRows)
            {
                __builder.OpenElement(158, "div");
                // Visible lines carry class sel and a check mark.
                __builder.AddAttribute(159, "class", $"sympick-item mx-pick-row {(l.Hidden ? "" : "sel")}");
                __builder.AddAttribute(160, "data-key", l.Symbol);
                __builder.AddAttribute(161, "role", "checkbox");
                __builder.AddAttribute(162, "aria-checked", l.Hidden ? "false" : "true");
                // Toggle flips only this line and saves the resulting hidden set.
                __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(163, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Toggle(l)));
                __builder.OpenElement(164, "span");
                __builder.AddAttribute(165, "class", "ctx-chk");
                __builder.AddContent(166, l.Hidden ? null : "✓");
                __builder.CloseElement();
                __builder.AddMarkupContent(167, "\n          ");
                __builder.OpenElement(168, "i");
                __builder.AddAttribute(169, "class", "sw");
                __builder.AddAttribute(170, "style", "color:" + l.Css);
                __builder.CloseElement();
                __builder.AddMarkupContent(171, "\n          ");
                __builder.OpenElement(172, "span");
                __builder.AddAttribute(173, "class", "lb");
                __builder.AddContent(174, l.Label);
                __builder.CloseElement();
                __builder.AddMarkupContent(175, "\n          ");
                __builder.OpenElement(176, "b");
                // The picker always shows the latest value, even while the crosshair is on the
                // plot.
                __builder.AddContent(177, Fmt.N0(Latest(l)));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (!PickRows.Any())
            {
                __builder.OpenElement(178, "div");
                __builder.AddAttribute(179, "class", "sympick-empty");
                // Two empty cases: the filter matches nothing, or the account has no symbol lines
                // yet.
                __builder.AddContent(180, _pickQuery.Length > 0 ? $"no symbol matches “{_pickQuery}”" : "no symbol rows yet");
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(181, "\n    ");
            __builder.OpenElement(182, "div");
            __builder.AddAttribute(183, "class", "sympick-foot");
            __builder.OpenElement(184, "span");
            __builder.AddContent(185, VisibleCount);
            __builder.AddContent(186, " of ");
            __builder.AddContent(187, _lines.Count);
            __builder.AddContent(188, " charted");
            __builder.CloseElement();
            __builder.OpenElement(189, "span");
            __builder.AddContent(190, "latest ");
            __builder.AddContent(191, Unit);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    // The MELRORO table a resolution reads from.
    internal static string TableFor(int seconds) => seconds switch
    {
        5 => "melroro_tp5s",
        60 => "melroro_tpm",
        _ => "melroro_tps",
    };

    /// <summary>
    /// Caption text for a resolution; as in TableFor, any value other than 5 or 60 falls back to
    /// per second.
    /// </summary>
    internal static string UnitFor(int seconds) => seconds switch
    {
        5 => "ticks per 5 seconds",
        60 => "ticks per minute",
        _ => "ticks per second",
    };

    private string Unit => UnitFor(_bucket);

    /// <summary>
    /// Looked up once and cached; DuckCaptureReads over the sink is the fallback when no
    /// ICaptureReads is registered.
    /// </summary>
    private ICaptureReads Reads => _reads ??= Sp.GetService(typeof(ICaptureReads)) as ICaptureReads
        ?? new DuckCaptureReads(Duck);
    /// <summary>
    /// Created lazily with the component's InvokeAsync and StateHasChanged.
    /// </summary>
    internal ViewQuery Queries => _q ??= new ViewQuery(InvokeAsync, StateHasChanged);

    // The lines as loaded.
    internal IReadOnlyList<Line> Lines => _lines;

    // Loaded, with no read in flight.
    internal bool Settled => _loaded && !Queries.Busy;

    // How many overlay rows fit the measured plot. When not every visible line
    // fits, one row is given up to the "+N more" line.
    internal static int FitRows(int plotH, int rowPitch, int capH, int visible)
    {
        // No measurement yet: list as many as the cap allows.
        if (plotH <= 0 || rowPitch <= 0) return Math.Min(visible, MaxOverlayRows);
        // Fixed pixel allowances subtracted before rows are counted.
        const int Pad = 8, Head = 30, Gap = 8;   // plot padding, header, gap
        const int Show = 6;                      // row's inset from the plot's top
        // Example: plotH 300, rowPitch 18, capH 16 gives (300-8-30-8-6-16)/18 = 232/18 = 12 rows;
        // Max keeps a tiny plot at zero.
        int rows = Math.Max(0, (plotH - Pad - Head - Gap - Show - capH) / rowPitch);
        // With 12 rows, 5 visible lines all show, and so do exactly 12, with no more line.
        if (visible <= Math.Min(rows, MaxOverlayRows)) return visible;   // fits — no "+N more" line either
        // With 20 visible lines and 12 rows this gives 11 rows plus +9 more; with room for 13 or
        // more rows the cap still shows 12 plus the more line.
        return Math.Clamp(rows - 1, 0, MaxOverlayRows);                  // -1: the "+N more" line takes a row
    }

    // Called from script with the plot's measured height, row pitch and caption height.
    [JSInvokable]
    public Task PlotResized(int plotH, int rowPitch, int capH) => InvokeAsync(() =>
    {
        // A resize report can arrive after disposal.
        if (_disposed) return;
        _plotH = plotH; _rowPitch = rowPitch; _capH = capH;
        StateHasChanged();
    });

    private IEnumerable<Line> VisibleLines => _lines.Where(l => !l.Hidden);

    internal int VisibleCount => _lines.Count(l => !l.Hidden);

    /// <summary>
    /// Rows the legend lists; the rest are counted by OverlayMore.
    /// </summary>
    private int OverlayTake => FitRows(_plotH, _rowPitch, _capH, VisibleCount);

    internal IEnumerable<Line> OverlayRows => VisibleLines.Take(OverlayTake);

    private int OverlayMore => Math.Max(0, VisibleCount - OverlayTake);

    // A line's latest value, or its value at the crosshair ("—" when it has none there).
    internal string OverlayValue(Line l)
    {
        // No crosshair: every row shows its line's latest stored value.
        if (_atCrosshair is not { } at) return Fmt.N0(Latest(l));
        // The crosshair value is cast to long, dropping any fraction; a line with no entry at that
        // time shows a dash.
        return at.TryGetValue(l, out var v) ? Fmt.N0((long)v) : "—";
    }

    // The picker's rows: every line, or the ones matching the filter.
    internal IEnumerable<Line> PickRows => _pickQuery.Length == 0 ? _lines : _lines.Where(Matches);

    // Substring match on the symbol key or its label.
    private bool Matches(Line l)
        => l.Symbol.Contains(_pickQuery, StringComparison.OrdinalIgnoreCase)
           || l.Label.Contains(_pickQuery, StringComparison.OrdinalIgnoreCase);

    private string Title
    {
        get
        {
            // Zero or negative ids all mean the whole venue.
            if (AccountId <= 0) return "▦ All accounts";
            if (!_perSymbol) return "▦ " + Tc.NameOf(AccountId);
            return "▦ " + Tc.NameOf(AccountId) + " · per symbol";
        }
    }

    // The label shown on a line's price scale, cut to fit.
    private static string ScaleTitle(string label)
    {
        // Null becomes empty; a label over 14 characters keeps 13 plus an ellipsis, so
        // ABCDEFGHIJKLMNOP becomes ABCDEFGHIJKLM…, 14 characters.
        var title = (label ?? "").Trim();
        return title.Length > 14 ? title.Substring(0, 13) + "…" : title;
    }

    // "key | name": the mapping alias first, else the venue's name; just the key
    // when there is no name or it repeats the key.
    internal static string SeriesLabel(string key, string? mapping, string? venueName)
    {
        key = (key ?? "").Trim();
        // A blank mapping falls through to the venue name; both are trimmed.
        var name = !string.IsNullOrWhiteSpace(mapping) ? mapping.Trim() : (venueName ?? "").Trim();
        // Example: key EURUSD with venue name Euro gives EURUSD | Euro; a name of eurusd repeats
        // the key ignoring case and gives just EURUSD.
        if (name.Length != 0 && !string.Equals(name, key, StringComparison.OrdinalIgnoreCase))
            return key + " | " + name;
        return key;
    }

    protected override void OnInitialized()
    {
        // Any saved value other than 1, 5 or 60 falls back to per second, so the resolution always
        // matches a button.
        var saved = St.TickRateBucketSeconds;
        _bucket = saved is 1 or 5 or 60 ? saved : 1;
        // Creates the query before the first render, so the loading check and Beat find it.
        _ = Queries;
    }

    // A different account starts over on its whole-account view.
    protected override void OnParametersSet()
    {
        // Parameters are set again on every parent render; only an actual account change reloads.
        if (AccountId == _loadedAccount) return;
        _loadedAccount = AccountId;
        // The new account starts in account scope, with lines, crosshair values and NOW cleared.
        _perSymbol = false;
        _lines.Clear();
        _atCrosshair = null;
        _loaded = false;
        _now = 0;
        // Not awaited; the read and its apply step run through the query.
        JsForget.Forget(Reload());
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Chart setup runs once, and only if the ChartComponent was captured on the first render.
        if (!firstRender || _chart is null) return;
        try
        {
            _pal = await ChartTheme.ResolveAsync(Js);
            // Options can only be applied after the chart's script side has initialised.
            await _chart.InitializationCompleted;
            // Times are milliseconds since the epoch, matching Point, and the formatter shows them
            // in UTC.
            await _chart.ApplyOptions(new ChartOptions
            {
                TimeInMilliseconds = true,
                Localization = new LocalizationOptions
                {
                    TimeFormatter = new JsDelegate("lightweightChartsBlazor.msUtcTimeFormatter")
                },
                AutoSize = true,
                TimeScale = new TimeScaleOptions
                {
                    TimeVisible = true,
                    SecondsVisible = true,
                    RightOffset = RightOffsetBars,
                    MinBarSpacing = 0.05,
                },
            });
            await _chart.ApplyOptions(ChartTheme.Chrome(_pal));
            _chart.CrosshairMoved += OnCrosshair;
            _timeScale = await _chart.TimeScale();
            _themeWatch = new ChartThemeWatch(Js, () => InvokeAsync(ApplyTheme));
            await _themeWatch.StartAsync();
            _ready = true;
            _self ??= DotNetObjectReference.Create(this);
            // Script starts reporting the plot's size through PlotResized.
            await Js.InvokeVoidAsync("hftFit.watch", _plotEl, _self);
            // A load still in flight attaches its lines when it applies; otherwise lines loaded
            // before the chart was ready are attached now.
            if (!Queries.Busy) await AttachAll();
        }
        catch
        {
        }
        // Setup errors are swallowed above, and the refresh timer still starts unless the
        // component is gone.
        if (_disposed) return;
        // First tick after one second, then every second.
        _refresh = new Timer(_ => Beat(), null, 1000, 1000);
    }

    // A palette slot's colour, else the account's own colour.
    private Color SeriesColor(Line l)
        => l.Slot >= 0 && l.Slot < _pal.Series.Length
            ? _pal.Series[l.Slot]
            : ChartTheme.AccountColor(Tc.ColorOfItaid(l.AccountId), _pal);

    // On a theme change, re-resolve the palette and recolour the chart.
    private async Task ApplyTheme()
    {
        if (!_ready || _chart is null) return;
        _pal = await ChartTheme.ResolveAsync(Js);
        await _chart.ApplyOptions(ChartTheme.Chrome(_pal));
        // A line on an account's set colour keeps it; palette lines follow the theme.
        foreach (var l in _lines)
            if (l.Api is not null && (l.Slot >= 0 || AccountPalette.IsUnset(Tc.ColorOfItaid(l.AccountId))))
                await l.Api.ApplyOptions(new LineStyleOptions { Color = SeriesColor(l) });
    }

    // A different resolution reads a different table; it is remembered for next time.
    private async Task SetBucket(int seconds)
    {
        // Saved in app state and announced with Raise, then the whole chart reloads from the new
        // table.
        _bucket = seconds;
        St.TickRateBucketSeconds = seconds;
        St.Raise();
        await Reload();
    }

    // Switches between the whole-account and per-symbol views. Turning it off
    // closes an open picker, which is rendered only while `_perSymbol`.
    private async Task SetPerSymbol(bool on)
    {
        if (_perSymbol == on) return;
        _perSymbol = on;
        // Closing first removes the hftPop watch along with the popup.
        if (!on) await ClosePicker();
        await Reload();
    }

    // A tick count at a UTC time, plotted as stored.
    private static LineData<long> Point(DateTime tsUtc, long ticks) => new()
    {
        Time = new DateTimeOffset(DateTime.SpecifyKind(tsUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
        Value = ticks,
    };

    // Start of the read window: WindowRows buckets back from now.
    private DateTime WindowStart => DateTime.UtcNow.AddSeconds(-_bucket * WindowRows);

    // Label and palette inputs for every symbol in the account's book: the
    // mapping alias, else the venue's name (looked up only when there is no
    // mapping), else the book's own name.
    private static Dictionary<string, (int Itasid, string Label)> SymbolFacts(TcAccountStore tc, long itaid)
    {
        // Ordinal keys, matching the symbol keys read from the store.
        var facts = new Dictionary<string, (int Itasid, string Label)>(StringComparer.Ordinal);
        var account = tc.ByItaid(itaid);
        // An account the store does not know gets no facts, so its lines are labelled by key with
        // itasid 0.
        if (account is null) return facts;
        IReadOnlyList<TcAccountStore.TcSymbolRow> book;
        try
        {
            // A failing book read leaves every symbol labelled by its key.
            book = tc.SymbolBook(account.Id);
        }
        catch
        {
            book = Array.Empty<TcAccountStore.TcSymbolRow>();
        }
        foreach (var row in book)
        {
            string? venueName = null;
            // The venue lookup runs only when there is no mapping alias; its errors leave the
            // book's own name in use.
            if (string.IsNullOrWhiteSpace(row.Mapping))
            {
                try
                {
                    venueName = tc.VenueFacts(account.Id, row.SymbolKey)?.Name;
                }
                catch
                {
                }
            }
            // A repeated key keeps the last row's values.
            facts[row.SymbolKey] = ((int)row.Itasid,
                SeriesLabel(row.SymbolKey, row.Mapping, string.IsNullOrWhiteSpace(venueName) ? row.Name : venueName));
        }
        return facts;
    }

    private static Line NewSymbolLine(long itaid, string key,
        IReadOnlyDictionary<string, (int Itasid, string Label)> facts, IReadOnlySet<string> hidden)
    {
        // Symbols outside the book get itasid 0 and their key as label.
        var (itasid, label) = facts.TryGetValue(key, out var fact) ? fact : (0, key);
        if (string.IsNullOrEmpty(label)) label = key;
        // The slot indexes both ChartTheme.SeriesTokens for Css and _pal.Series in SeriesColor.
        var slot = ChartTheme.SeriesSlot(itasid, key);
        return new Line
        {
            AccountId = itaid,
            Symbol = key,
            Label = label,
            Slot = slot,
            Css = "var(" + ChartTheme.SeriesTokens[slot] + ")",
            Hidden = hidden.Contains(key),
        };
    }

    // The full load. Inputs are taken here; the returned read runs in the
    // query, and its result is applied back on the component.
    private Func<Func<Task>> LoadStart()
    {
        // Everything the read needs is copied here, on the component, so the read itself uses
        // these locals.
        var itaid = AccountId;
        // Per-symbol scope applies only to a positive account id.
        var perSymbol = AccountId > 0 && _perSymbol;
        var table = TableFor(_bucket);
        // With WindowRows 900 the window is 15 minutes at 1 s, 75 minutes at 5 s and 15 hours at 1
        // m.
        var from = WindowStart;
        // A copy of the saved hidden symbols for this account, used for starting visibility.
        var hidden = new HashSet<string>(St.MetricsHiddenSymbols(itaid), StringComparer.Ordinal);
        var reads = Reads;
        var tc = Tc;
        return () =>
        {
            var lines = new List<Line>();
            // Built on the first symbol row only, so an empty window never reads the symbol book.
            Dictionary<string, (int Itasid, string Label)>? facts = null;
            if (perSymbol)
            {
                var bySymbol = new Dictionary<string, Line>(StringComparer.Ordinal);
                foreach (var (symbol, ts, ticks) in reads.ReadMelroroSymbolRates(table, itaid, from))
                {
                    // Each symbol's line is created on its first row.
                    if (!bySymbol.TryGetValue(symbol, out var line))
                        bySymbol[symbol] = line = NewSymbolLine(itaid, symbol, facts ??= SymbolFacts(tc, itaid), hidden);
                    // AddRow drops rows not newer than the line's last point.
                    AddRow(line.Data, Point(ts, ticks));
                    line.LastTs = ts;
                }
                // Ordered by symbol ignoring case, the same order ApplySymbolRows restores.
                lines.AddRange(bySymbol.Values.OrderBy(l => l.Symbol, StringComparer.OrdinalIgnoreCase));
            }
            else
            {
                IEnumerable<long> accounts;
                // A single account charts just its account row.
                if (itaid > 0)
                {
                    accounts = new[] { itaid };
                }
                else
                {
                    // Accounts with stored rates come first, then running adapters not already
                    // listed; only the first ten are charted.
                    var ids = reads.MelroroRateAccounts();
                    foreach (var (id, _) in tc.RunningAdapters())
                        if (!ids.Contains(id)) ids.Add(id);
                    accounts = ids.Take(MaxAccountLines);
                }
                foreach (var acct in accounts)
                {
                    // Account lines have no palette slot and use the account's own colour.
                    var line = new Line
                    {
                        AccountId = acct,
                        Label = tc.NameOf(acct),
                        Css = AccountPalette.Css(tc.ColorOfItaid(acct)),
                    };
                    // Symbol '' selects the account-level row.
                    foreach (var (ts, ticks) in reads.ReadMelroroRates(table, acct, "", from))
                    {
                        AddRow(line.Data, Point(ts, ticks));
                        line.LastTs = ts;
                    }
                    // An account with no rows still gets an empty line.
                    lines.Add(line);
                }
            }
            return async () =>
            {
                // Applied on the component: the new lines replace the old ones wholesale, and
                // AttachAll swaps the series to match.
                _lines.Clear();
                _lines.AddRange(lines);
                _atCrosshair = null;
                _facts = facts;
                _loaded = true;
                ReadNow();
                await AttachAll();
            };
        };
    }

    /// <summary>
    /// Hidden lines are added invisible rather than left out, so ApplySelection can show them
    /// without re-adding; zero precision with a step of 1 keeps tick counts whole.
    /// </summary>
    internal LineStyleOptions StyleFor(Line l) => new()
    {
        Color = SeriesColor(l),
        LineWidth = 1,
        Visible = !l.Hidden,
        Title = ScaleTitle(l.Label),
        PriceFormat = new PriceFormatOptions { Type = PriceFormatType.Price, Precision = 0, MinimumMove = 1 },
        PriceLineVisible = false,
        CrosshairMarkerVisible = true,
        LastValueVisible = true,
    };

    /// <summary>
    /// Adds the series on pane 0 and sends the full data, with gap blanks, in one SetData,
    /// recording each time in _times.
    /// </summary>
    private async Task Attach(Line l)
    {
        if (_chart is null) return;
        l.Api = await _chart.AddSeries<LineStyleOptions>(SeriesType.Line, StyleFor(l), 0);
        // A series that could not be added leaves the line without Api.
        if (l.Api is null) return;
        var data = WithBreaks(l.Data, _bucket);
        foreach (var p in data) _times.Add(p.Time);
        await l.Api.SetData(data);
    }

    // Rows must move forward in time; a row at or before the last one is dropped.
    internal static void AddRow(List<LineData<long>> data, LineData<long> p)
    {
        // Example: with a last time of 5000 ms, a row at 5000 or 4000 is ignored and one at 6000
        // is appended.
        if (data.Count > 0 && p.Time <= data[^1].Time) return;
        data.Add(p);
    }

    // The data with a blank point in every gap, so the line breaks there.
    internal static List<ISeriesData<long>> WithBreaks(IReadOnlyList<LineData<long>> data, int bucketSeconds)
    {
        // Room for the points plus a few gap blanks; the list grows if more are needed.
        var result = new List<ISeriesData<long>>(data.Count + 4);
        for (int i = 0; i < data.Count; i++)
        {
            // Each point is compared with the one before it in the same line.
            if (i > 0 && GapBreak(data[i - 1].Time, data[i].Time, bucketSeconds) is { } gap)
                result.Add(gap);
            result.Add(data[i]);
        }
        return result;
    }

    // A blank point one bucket after `prevMs` when more than two and a half
    // buckets pass before `nextMs`; null otherwise.
    internal static WhitespaceData<long>? GapBreak(long prevMs, long nextMs, int bucketSeconds)
    {
        // Example at 1 s buckets: step 1000 ms, threshold 2500 ms; from 10000 to 13000 is 3000, so
        // a blank goes at 11000 and the line breaks, while 10000 to 12000 adds none and one missed
        // bucket is bridged.
        long step = bucketSeconds * 1000L;
        if (nextMs - prevMs <= step * 5 / 2) return null;
        // The blank always falls before nextMs, since the gap exceeds two and a half steps.
        return new WhitespaceData<long> { Time = prevMs + step };
    }

    /// <summary>
    /// Live counterpart of Attach: keeps Data and sends only the new point, preceded by a gap blank
    /// when needed; callers have already dropped rows not newer than LastTs.
    /// </summary>
    private async Task Append(Line l, LineData<long> p)
    {
        // The previous time must be read before the point is added.
        long? prev = l.Data.Count > 0 ? l.Data[^1].Time : null;
        l.Data.Add(p);
        // Without a series the point is only kept in Data.
        if (l.Api is null) return;
        if (prev is long last && GapBreak(last, p.Time, _bucket) is { } gap)
        {
            _times.Add(gap.Time);
            // The blank is sent first so it sits before the new point in time.
            await l.Api.Update(gap);
        }
        _times.Add(p.Time);
        await l.Api.Update(p);
    }

    private async Task FitToData()
    {
        if (_timeScale is null || _times.Count == 0) return;
        try
        {
            // Chart errors here are swallowed; the view keeps its current range.
            await _timeScale.FitContent();
        }
        catch
        {
        }
    }

    // Keeps the live edge in view, but only when the view already reaches it.
    private async Task FollowLiveEdge()
    {
        if (_timeScale is null || _times.Count == 0) return;
        try
        {
            // The logical range is in bar indices; with N distinct times the last bar is N-1, so a
            // right edge past N-0.5 means the newest bar was in view and the chart scrolls to it,
            // while a view scrolled back into history is left there.
            var range = await _timeScale.GetVisibleLogicalRange();
            if (range is not null && range.To > _times.Count - 1 + 0.5)
                await _timeScale.ScrollToRealTime();
        }
        catch
        {
        }
    }

    // Replaces every series on the chart with the current lines.
    private async Task AttachAll()
    {
        // Before the chart is ready the lines just stay in _lines; OnAfterRenderAsync attaches
        // them later.
        if (!_ready || _chart is null)
        {
            StateHasChanged();
            return;
        }
        try
        {
            // Old series are removed first so a reload never leaves stale lines on the chart.
            foreach (var s in _attached)
                await _chart.RemoveSeries(s);
            _attached.Clear();
            // _times restarts with the new series.
            _times.Clear();
            foreach (var l in _lines)
            {
                await Attach(l);
                if (l.Api is not null) _attached.Add(l.Api);
            }
            // A full load fits the time scale to all data; refreshes only follow the live edge.
            await FitToData();
        }
        catch
        {
        }
        // Rerenders even after a chart error so the legend and states reflect the new lines.
        StateHasChanged();
    }

    /// <summary>
    /// The query calls LoadStart, runs its read, then its apply step.
    /// </summary>
    private Task Reload() => Queries.Run(LoadStart);

    // The once-a-second refresh; skipped while a read is in flight.
    private void Beat()
    {
        // Reads the field rather than Queries so a tick after disposal never creates a new query;
        // Busy skips ticks while a load or refresh runs.
        var q = _q;
        if (q is null || q.Disposed || q.Busy) return;
        // The timer thread hands the refresh to the component's dispatcher.
        JsForget.Forget(InvokeAsync(() => q.Beat(RefreshStart)));
    }

    // Reads only what is newer than each line's last row. Null when nothing
    // is loaded yet, or when the read found nothing new.
    private Func<Func<Task>?>? RefreshStart()
    {
        if (!_loaded) return null;
        var itaid = AccountId;
        var table = TableFor(_bucket);
        var reads = Reads;
        // Per-symbol scope reads all symbols in one query, starting from the newest LastTs of any
        // line.
        if (AccountId > 0 && _perSymbol)
        {
            // No lines yet means the read starts at the window start, so symbols can appear for
            // the first time.
            var last = _lines.Count == 0 ? WindowStart : _lines.Max(l => l.LastTs);
            // MinValue shows up when lines exist but none has a row.
            if (last == DateTime.MinValue) last = WindowStart;
            // Each known symbol's last time, used to drop rows already plotted.
            var known = _lines.ToDictionary(l => l.Symbol, l => l.LastTs, StringComparer.Ordinal);
            var facts = _facts;
            var hidden = new HashSet<string>(St.MetricsHiddenSymbols(itaid), StringComparer.Ordinal);
            var tc = Tc;
            return () =>
            {
                // Rows at or before a symbol's own LastTs are filtered out; rows of unknown
                // symbols are kept.
                var rows = reads.ReadMelroroSymbolRates(table, itaid, last)
                    .Where(r => !known.TryGetValue(r.Item1, out var seen) || r.Item2 > seen)
                    .ToList();
                // Nothing new: no apply step, and nothing on the component changes.
                if (rows.Count == 0) return null;
                // Lines for new symbols are built here, before the apply step, reusing the loaded
                // facts or reading them at most once per refresh.
                var fresh = new Dictionary<string, Line>(StringComparer.Ordinal);
                foreach (var (symbol, _, _) in rows)
                    if (!known.ContainsKey(symbol) && !fresh.ContainsKey(symbol))
                        fresh[symbol] = NewSymbolLine(itaid, symbol, facts ??= SymbolFacts(tc, itaid), hidden);
                return () => ApplySymbolRows(rows, fresh, facts);
            };
        }
        // Account scope reads each line from one second past its last row, or from the window
        // start when it has none.
        var want = _lines
            .Select(l => (l.AccountId, From: l.LastTs == DateTime.MinValue ? WindowStart : l.LastTs.AddSeconds(1)))
            .ToList();
        return () =>
        {
            // One read per account line.
            var got = want.Select(w => (w.AccountId, Rows: reads.ReadMelroroRates(table, w.AccountId, "", w.From))).ToList();
            if (got.All(g => g.Rows.Count == 0)) return null;
            return () => ApplyAccountRows(got);
        };
    }

    // New symbol rows: symbols seen for the first time get their own line.
    private async Task ApplySymbolRows(List<(string Symbol, DateTime Ts, long Ticks)> rows,
        Dictionary<string, Line> fresh, Dictionary<string, (int Itasid, string Label)>? facts)
    {
        // Facts built during this refresh are kept for later ones.
        if (facts is not null) _facts = facts;
        var bySym = _lines.ToDictionary(l => l.Symbol, StringComparer.Ordinal);
        var moved = false;
        var added = false;
        foreach (var (symbol, ts, ticks) in rows)
        {
            var isNew = false;
            if (!bySym.TryGetValue(symbol, out var l))
            {
                // A symbol with no prepared line is skipped.
                if (!fresh.TryGetValue(symbol, out l)) continue;
                bySym[symbol] = l;
                _lines.Add(l);
                added = isNew = true;
            }
            // A row not newer than the line's last one is skipped.
            if (ts <= l.LastTs) continue;
            var p = Point(ts, ticks);
            l.LastTs = ts;
            // A new line's first row goes straight into Data, since Attach sends the whole Data at
            // once; later rows in the same batch go through Append.
            if (isNew)
            {
                l.Data.Add(p);
                // When the chart is not ready the new line waits without a series.
                if (_ready)
                {
                    await Attach(l);
                    // Tracked so the next AttachAll removes it.
                    if (l.Api is not null) _attached.Add(l.Api);
                }
            }
            else
            {
                await Append(l, p);
            }
            moved = true;
        }
        // New lines were appended at the end; resorting restores symbol order for the legend and
        // picker.
        if (added)
            _lines.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Symbol, b.Symbol));
        if (moved) await FollowLiveEdge();
        // NOW follows the new latest values.
        ReadNow();
        StateHasChanged();
    }

    private async Task ApplyAccountRows(List<(long AccountId, List<(DateTime Ts, long Ticks)> Rows)> got)
    {
        var moved = false;
        foreach (var (acct, rows) in got)
        {
            // Rows for an account without a line are ignored.
            var l = _lines.FirstOrDefault(i => i.AccountId == acct);
            if (l is null) continue;
            foreach (var (ts, ticks) in rows)
            {
                // Rows at or before the line's LastTs were already plotted.
                if (ts <= l.LastTs) continue;
                l.LastTs = ts;
                await Append(l, Point(ts, ticks));
                moved = true;
            }
        }
        if (moved) await FollowLiveEdge();
        ReadNow();
        StateHasChanged();
    }

    /// <summary>
    /// Latest stored value, or 0 for a line with no rows.
    /// </summary>
    private static long Latest(Line l) => l.Data.Count > 0 ? (long)l.Data[^1].Value : 0;

    // NOW: the sum of the visible lines' latest values.
    private void ReadNow()
    {
        // Example: visible lines ending at 12, 18 and 0 show NOW 30; a hidden line's 50 is not
        // counted.
        _now = _lines.Where(l => !l.Hidden).Sum(l => Latest(l));
    }

    // Shows every line not in `hidden` and saves the hidden set, keeping saved
    // symbols that have no line loaded.
    internal async System.Threading.Tasks.Task ApplySelection(
        IEnumerable<string> hidden)
    {
        // Ordinal set of symbols to hide; any line not listed becomes visible.
        var hid = new HashSet<string>(hidden, StringComparer.Ordinal);
        foreach (var l in _lines)
        {
            var want = hid.Contains(l.Symbol);
            // Only lines whose visibility changes touch the chart.
            if (want == l.Hidden) continue;
            l.Hidden = want;
            // A line without a series still records the change, and Attach reads it later through
            // StyleFor.
            if (l.Api is null) continue;
            try
            {
                // Chart errors are ignored; the Hidden flag has already changed.
                await l.Api.ApplyOptions(new LineStyleOptions { Visible = !want });
            }
            catch
            {
            }
        }

        // Saved symbols with no line in this load stay hidden, so a symbol hidden earlier is still
        // hidden when it reappears.
        var stale = St.MetricsHiddenSymbols(AccountId).Where(k => _lines.All(l => l.Symbol != k));
        St.SetMetricsHiddenSymbols(AccountId, hid.Concat(stale));
        // Crosshair values are dropped so the legend shows latest values for the new set.
        _atCrosshair = null;
        ReadNow();
    }

    /// <summary>
    /// Hidden set after the click: every hidden line except this one, plus this one if it was
    /// visible; with A hidden and B visible, toggling B hides both.
    /// </summary>
    internal Task Toggle(Line l)
        => ApplySelection(_lines.Where(x => x == l ? !x.Hidden : x.Hidden).Select(x => x.Symbol));

    internal Task SelectAll() => ApplySelection(Array.Empty<string>());

    /// <summary>
    /// Hides every loaded line.
    /// </summary>
    internal Task ClearSelection() => ApplySelection(_lines.Select(l => l.Symbol));

    /// <summary>
    /// Hides each line the filter does not match and shows the matching ones.
    /// </summary>
    internal Task SelectOnlyFiltered() => ApplySelection(_lines.Where(l => !Matches(l)).Select(l => l.Symbol));

    private async Task TogglePicker()
    {
        if (_pickOpen)
        {
            await ClosePicker();
            return;
        }
        try
        {
            // Script returns an inline style placing a PickWidth by PickHeight popup at the
            // button; a null result or a failure leaves it unstyled.
            _pickPos = await Js.InvokeAsync<string>("hftPop.anchor", _pickBtn, PickWidth, PickHeight) ?? "";
        }
        catch
        {
            _pickPos = "";
        }
        // Each opening starts with no filter.
        _pickQuery = "";
        _pickOpen = true;
        _self ??= DotNetObjectReference.Create(this);
        try
        {
            // Lets script call ClosePopover; errors are ignored and the popup still opens.
            await Js.InvokeVoidAsync("hftPop.watch", _self);
        }
        catch
        {
        }
    }

    private async Task ClosePicker()
    {
        // Already closed: no script call.
        if (!_pickOpen) return;
        // Marked closed before the script call, so a failing unwatch still closes the popup.
        _pickOpen = false;
        try
        {
            await Js.InvokeVoidAsync("hftPop.unwatch");
        }
        catch
        {
        }
    }

    // Called from script when the popup should close.
    [JSInvokable]
    public Task ClosePopover() => InvokeAsync(async () =>
    {
        // Called from script, outside a Blazor event, so it asks for a rerender itself.
        await ClosePicker();
        StateHasChanged();
    });

    // Collects each line's value under the crosshair; leaving the plot clears it.
    private void OnCrosshair(object? sender, MouseEventParams<long> e)
    {
        // Stays null when the pointer leaves the plot, which brings back the latest values.
        Dictionary<Line, double>? at = null;
        if (e.Time.HasValue && e.SeriesPrices is { Length: > 0 } prices)
        {
            at = new Dictionary<Line, double>();
            foreach (var sp in prices)
            {
                // Series are matched to lines by reference to their Api.
                var l = _lines.FirstOrDefault(x => ReferenceEquals(x.Api, sp.SeriesApi));
                // Only single-value data items are taken; any other line shows a dash.
                if (l is not null && sp.DataItem is SingleValueData<long> v)
                    at[l] = v.Value;
            }
        }
        // Checked again on the dispatcher below, since disposal can happen in between.
        if (_disposed) return;
        JsForget.Forget(InvokeAsync(() =>
        {
            // Two null states in a row are skipped to avoid a needless rerender.
            if (_disposed || at is null && _atCrosshair is null) return;
            _atCrosshair = at;
            StateHasChanged();
        }));
    }

    // Loads the query behind the chart into the SQL console without running it.
    private void OpenInConsole()
    {
        // In the whole-venue chart the first line's account is used; with no lines, account 0.
        var acct = AccountId > 0 ? AccountId : _lines.Count > 0 ? _lines[0].AccountId : 0;
        var table = TableFor(_bucket);
        // Per symbol, LIMIT is 900 rows per visible symbol with a minimum of one, e.g. 2700 for
        // three; otherwise the account row with LIMIT 900; the text is only placed in the editor.
        St.LoadSqlIntoEditor(AccountId > 0 && _perSymbol
            ? $"-- {Tc.NameOf(acct)} · {Unit} per symbol (MELRORO, as stored)\n" +
              $"SELECT ts, symbol, ticks FROM {table}\nWHERE account_id = {acct} AND {SymbolFilter()}\nORDER BY ts DESC, symbol\nLIMIT {WindowRows * Math.Max(1, VisibleCount)}"
            : $"-- {Tc.NameOf(acct)} · {Unit} (MELRORO, as stored)\n" +
              $"SELECT ts, ticks FROM {table}\nWHERE account_id = {acct} AND symbol = ''\nORDER BY ts DESC\nLIMIT {WindowRows}");
    }

    // The WHERE clause for the visible symbols, with quotes escaped.
    internal string SymbolFilter()
    {
        // All lines visible, including the case of no lines, selects every symbol row.
        if (_lines.All(l => !l.Hidden)) return "symbol <> ''";
        // Single quotes are doubled, so O'X becomes 'O''X'.
        var quoted = VisibleLines.Select(l => "'" + l.Symbol.Replace("'", "''") + "'").ToList();
        // No visible lines gives false, which matches nothing.
        return quoted.Count != 0 ? "symbol IN (" + string.Join(", ", quoted) + ")" : "false";
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so callbacks already queued return early.
        _disposed = true;
        // Disposes the query, so Beat sees Disposed and stops.
        _q?.Dispose();
        _ready = false;
        // Only an open picker has an hftPop watch to remove.
        if (_pickOpen)
        {
            try
            {
                await Js.InvokeVoidAsync("hftPop.unwatch");
            }
            catch
            {
            }
        }
        // Not awaited; JsForget takes the pending call.
        JsForget.Forget(Js.InvokeVoidAsync("hftFit.unwatch", _plotEl));
        _self?.Dispose();
        // Stops the refresh timer.
        _refresh?.Dispose();
        if (_chart is not null) _chart.CrosshairMoved -= OnCrosshair;
        if (_themeWatch is not null) await _themeWatch.DisposeAsync();
    }
}
