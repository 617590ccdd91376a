using System.IO;
using System.Net;
using Microsoft.AspNetCore.Components;
using HFTTrader.Core.Services;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// <b>Market History</b> — the venue's historical data an account can download, per venue symbol:
/// M1 OHLC bars (the venue's bid) per UTC day or month, and the venue's bid/ask ticks per UTC day.
/// Downloads are queued as jobs in <see cref="MarketHistoryService"/>; each symbol/period becomes a job
/// whose progress and outcome stay visible until the finished ones are cleared. Re-downloading a period
/// replaces it. The stored data opens as a chart or a table (Eye action / double-click).
/// </summary>
public partial class MarketHistoryView
{
    private enum ExportKind { Bars, VenueTicks, CapturedTicks }

    [Parameter] public long AccountId { get; set; }
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private IFileDialog Host { get; set; } = default!;
    [Inject] private MarketHistoryService History { get; set; } = default!;
    [Inject] private DuckDbSink Duck { get; set; } = default!;
    [Inject] private TcAccountStore Tc { get; set; } = default!;

    /// <summary>false → VENUE BARS, true → VENUE TICKS.</summary>
    private bool _tickMode;     // the period picker then offers days only (ticks are per UTC day)
    private HistoryPeriod _period = HistoryPeriod.Day(DateTime.UtcNow);
    private string _filter = "";
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);
    private Dictionary<string, OhlcvCoverage> _coverage = new();   // current mode, by symbol
    private bool _exporting;
    private string? _error;
    private List<(string Path, HistoryExport? Result, string? Error)> _exports = new();
    private Timer? _refresh;
    private int _dirty;

    private TCAccountRecord? Rec => Tc.ByItaid(AccountId);

    private List<TcAccountStore.TcSymbolRow> Rows(TCAccountRecord rec)
    {
        // An empty or whitespace-only filter shows every symbol in the book.
        var f = _filter.Trim();
        return Tc.SymbolBook(rec.Id)
            .Where(r => f.Length == 0
                     || r.SymbolKey.Contains(f, StringComparison.OrdinalIgnoreCase)
                     || r.Name.Contains(f, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.SymbolKey, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The venue's clock offset, or null when the adapter can't say.</summary>
    private static TimeSpan? SafeOffset(ITCAdapter a)
    { try { return a.VenueTimeOffset; } catch { return null; } }

    private static string Offset(TimeSpan o)
    {
        // A zero offset yields an empty suffix, so the label reads plain "UTC".
        if (o == TimeSpan.Zero) return "";
        var sign = o > TimeSpan.Zero ? "+" : "−";
        var a = o.Duration();
        // With whole hours only the hour is shown: +3h gives "+3". Otherwise minutes are added:
        // −5:30 gives "−5:30". The sign comes from the line above because Duration drops it.
        return sign + a.ToString(a.Minutes == 0 ? "%h" : @"h\:mm");
    }

    /// <summary>Ticks download one UTC day at a time, so the period is a day: switching to ticks snaps a
    /// month to its last day, or to the current UTC day when that last day is still ahead.</summary>
    private void SetMode(bool ticks)
    {
        _tickMode = ticks;
        if (ticks && _period.IsMonth)
        {
            // For a month whose FromUtc is 1 March, this gives 31 March. If that day is still in
            // the future, the current UTC day is used instead.
            var lastDay = _period.FromUtc.AddMonths(1).AddDays(-1);
            var d = lastDay > DateTime.UtcNow ? DateTime.UtcNow : lastDay;
            _period = HistoryPeriod.Day(d);
        }
        // Coverage is per mode (ohlcv_bars or venue_ticks), so it is re-read on every switch.
        LoadCoverage();
    }

    /// <summary>User asked to see a symbol's stored data: open it as chart + table.</summary>
    private void OpenStored(TCAccountRecord rec, TcAccountStore.TcSymbolRow row)
    {
        St.StoredDataTicks = _tickMode;
        St.StoredDataPeriod = _period;
        // The symbol key is used when the name is empty or just repeats the key.
        var label = !string.IsNullOrEmpty(row.Name) && row.Name != row.SymbolKey ? row.Name : row.SymbolKey;
        St.OpenTab($"sd:{TcAccountStore.Itaid(rec)}:{row.SymbolKey}", "database", label + " · Stored data", "");
    }

    private void Toggle(string key, bool on)
    {
        // HashSet Add and Remove are no-ops on an already present or absent key, so toggling twice
        // is harmless.
        if (on) _selected.Add(key); else _selected.Remove(key);
    }

    private void ToggleAll(List<TcAccountStore.TcSymbolRow> rows, bool on)
    {
        foreach (var r in rows) Toggle(r.SymbolKey, on);
    }

    private void SelectShown(List<TcAccountStore.TcSymbolRow> rows) => ToggleAll(rows, true);

    private void Download(TCAccountRecord rec, List<string> keys)
    {
        _error = null;
        try
        {
            // An InvalidOperationException from the queue is shown as the page error; any other
            // exception type propagates.
            if (_tickMode) History.EnqueueTicks(rec.Id, keys, _period.FromUtc, _period.ToUtc);
            else History.Enqueue(rec.Id, keys, TCBarTimeframe.M1, _period.FromUtc, _period.ToUtc);
        }
        catch (InvalidOperationException x) { _error = x.Message; }
    }

    /// <summary>
    /// Write the stored CSVs off the UI thread.
    /// <see cref="ExportKind.Bars"/> / <see cref="ExportKind.VenueTicks"/> are the venue's own history
    /// (ohlcv_bars / venue_ticks). <see cref="ExportKind.CapturedTicks"/> is what the app recorded live —
    /// a different table, never mixed with the above.
    /// </summary>
    private async Task Export(TCAccountRecord rec, List<string> keys, ExportKind ek)
    {
        _error = null;
        _exporting = true;
        // Earlier results are dropped and the "exporting…" note is rendered before the await, so
        // old results never show beside a running export.
        _exports = new();
        StateHasChanged();
        // ToList runs inside Task.Run, so every export executes on the pool thread; a lazy Select
        // would run later on the UI thread instead.
        _exports = await Task.Run(() => keys.Select(k =>
        {
            try
            {
                var path = ek switch
                {
                    ExportKind.VenueTicks => History.ExportTicksCsv(rec.Id, k, venue: true),
                    ExportKind.CapturedTicks => History.ExportTicksCsv(rec.Id, k, venue: false),
                    _ => History.ExportBarsCsv(rec.Id, k),
                };
                return (k, path, (string?)null);
            }
            catch (InvalidOperationException x) { return (k, null!, x.Message); }
        }).ToList());
        _exporting = false;
    }

    private MarkupString JobText(HistoryJob? j)
    {
        // A missing job yields an empty MarkupString, so the cell renders nothing.
        if (j == null) return default;
        var s = j.State switch
        {
            HistoryJobState.Queued => "<span class=\"mh-q\">queued</span>",
            HistoryJobState.Running => $"<span class=\"mh-run\">downloading {Fmt.N0(j.Percent)}%</span> <span class=\"p-dim\">{Fmt.N0(j.Bars)} {(j.Kind == HistoryKind.Ticks ? "ticks" : "1-min bars")}</span>",
            HistoryJobState.Done => $"<span class=\"mh-done\">✓ {Fmt.N0(j.Bars)} {(j.Kind == HistoryKind.Ticks ? "ticks" : "bars")}</span> <span class=\"p-dim\">{Fmt.N0(j.DurationMs ?? 0)} ms{(j.Error != null ? " · " + WebUtility.HtmlEncode(j.Error) : "")}</span>",
            HistoryJobState.Failed => $"<span class=\"mh-fail\" title=\"{WebUtility.HtmlEncode(j.Error ?? "")}\">✕ {WebUtility.HtmlEncode(j.Error ?? "failed")}</span>",
            _ => "<span class=\"p-dim\">" + WebUtility.HtmlEncode(j.Error ?? "cancelled") + "</span>",
        };
        // MarkupString is emitted unescaped, which is why every Error text above is HTML-encoded
        // first.
        return new MarkupString(s);
    }

    // -- stored coverage -------------------------------------------------

    private void LoadCoverage()
    {
        var rec = Rec;
        if (rec == null) return;
        var list = _tickMode ? Duck.ReadVenueTickCoverage(TcAccountStore.Itaid(rec))
                             : Duck.ReadOhlcvCoverage(TcAccountStore.Itaid(rec), TCBarTimeframe.M1);
        // The coverage list may hold several entries for one WireId. ToDictionary would throw on a
        // duplicate key, so the first entry per symbol is kept.
        _coverage = list.GroupBy(c => c.WireId).ToDictionary(g => g.Key, g => g.First());
    }

    protected override void OnInitialized()
    {
        LoadCoverage();
        History.Changed += OnHistory;
        Tc.Changed += OnStore;
        // Coverage is re-read at most once a second, and only after a history change.
        _refresh = new Timer(_ =>
        {
            // Exchange reads and clears the flag in one step, so a change signalled between the
            // check and the reload is kept for the next tick rather than lost.
            if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
            // The timer fires on a pool thread, so the coverage reload and re-render are
            // marshalled onto the component's dispatcher.
            _ = InvokeAsync(() => { LoadCoverage(); StateHasChanged(); });
        }, null, 1000, 1000);
    }

    protected override void OnParametersSet()
    {
        // A new AccountId needs its own coverage, so it is reloaded whenever parameters are set.
        LoadCoverage();
    }

    private void OnHistory()
    {
        Interlocked.Exchange(ref _dirty, 1);
        _ = InvokeAsync(StateHasChanged);      // job rows show immediately; coverage follows on the timer
    }

    private void OnStore() => _ = InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Both handlers must be detached here, or the services keep this component alive and call
        // StateHasChanged on it after disposal.
        History.Changed -= OnHistory;
        Tc.Changed -= OnStore;
        _refresh?.Dispose();
    }
}
