using System.Text.Json;
using HFTTrader.Core;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui;

public sealed class AppState : IDisposable
{
    private readonly ConfigDb _db;
    private Timer? _saveTimer;
    /// <summary>A statement waiting for the dock's SQL editor to claim it. Not
    /// persisted, so an abandoned statement dies with the process.</summary>
    private string? _pendingSql;
    public List<OpenTab> Tabs { get; } = new();
    public string ActiveTabKey { get; private set; } = "overview";
    public string DockTab { get; set; } = "SQL";
    public bool DockOpen { get; set; } = true;
    // Dock panel height (px) — user-resizable by dragging the divider.
    public int DockHeight { get; set; } = ShellLayout.DockDefault;
    // Left sidebar (tree / watchlists) persisted shell state.
    public bool SidebarOpen { get; set; } = true;
    public int SidebarWidth { get; set; } = ShellLayout.SidebarDefault;
    public string? Theme { get; set; } = "";
    /// SQL result row cap, persisted with the rest of the shell state. Restored
    /// only when it is one of <see cref="SqlRowCaps"/>, so a corrupt state value
    /// can never request an unbounded fetch.
    public int SqlRowCap { get; set; } = 1000;

    /// <summary>The selectable SQL row caps, in growing bounded steps.</summary>
    public static readonly int[] SqlRowCaps = { 100, 1000, 10000, 50000 };
    public HashSet<long> ExpandedAccounts { get; } = new();
    public bool TcTreeExpanded { get; set; } = true;
    public HashSet<string> ExpandedTcFolders { get; } = new(StringComparer.Ordinal);
    /// <summary>Expanded navigation-tree nodes, keyed by the node name.
    /// Persisted so the trees reopen as they were left; by default the
    /// "melroro" node is expanded.</summary>
    public HashSet<string> ExpandedNodes { get; } = new(StringComparer.Ordinal) { "melroro" };
    /// <summary>The symbols hidden per itaid. Empty hides nothing.</summary>
    private readonly Dictionary<long, HashSet<string>> _metricsHidden = new();
    private static readonly HashSet<string> EmptyKeys = new(StringComparer.Ordinal);

    /// <summary>The symbols hidden for <paramref name="itaid"/>; an empty set
    /// when none are hidden.</summary>
    public IReadOnlySet<string> MetricsHiddenSymbols(long itaid) =>
        _metricsHidden.TryGetValue(itaid, out var hidden) ? hidden : EmptyKeys;

    /// <summary>Replace the hidden set for <paramref name="itaid"/>. Empty removes
    /// the entry rather than storing an empty set, so the persisted state
    /// carries nothing for untouched trees.</summary>
    public void SetMetricsHiddenSymbols(long itaid, IEnumerable<string> hidden)
    {
        var set = new HashSet<string>(hidden, StringComparer.Ordinal);
        // An empty input removes the entry instead of storing an empty set, so restore and save
        // agree that an absent key means nothing is hidden.
        if (set.Count == 0) _metricsHidden.Remove(itaid);
        else _metricsHidden[itaid] = set;
        Raise();
    }
    // Chart timeframe in one of two modes: tick or ohlc.
    // Persisted so a restart reopens the chart the operator left; the value is
    // validated on restore (an unknown mode/interval falls back to the defaults).
    public string TickChartMode { get; set; } = "tick";
    public string TickChartTimeframe { get; set; } = "1m";

    /// <summary>
    /// The selectable time window for stored-data analysis.
    /// </summary>
    public HistoryPeriod StoredDataPeriod { get; set; } = HistoryPeriod.Day(DateTime.UtcNow);
    /// <summary>Fixed-width tick-count bucket for tick mode; 1s is raw data.</summary>
    public int TickRateBucketSeconds { get; set; } = 1;
    /// Persisted chart viewport (window + pixel calibration) — restored so the
    /// chart reopens at the same position and zoom rather than the defaults.
    public ViiChartViewState ChartView { get; set; } = ViiChartViewState.Default;
    public void ToggleSidebar()
    {
        if (SidebarVisible)
        {
            SidebarOpen = false;
        }
        else
        {
            SidebarOpen = true;
            // Reopening clears the auto-collapse so the sidebar shows even on a narrow viewport.
            // It stays cleared until the next viewport change recomputes it.
            SidebarAutoCollapsed = false;
        }
        Raise();
    }
    public bool DepthRailHidden { get; set; }
    // Current viewport width (px), observed in the browser and fed down by the
    // shell. 0 = unknown (before the first observation).
    public int ViewportWidth { get; private set; }
    public int ViewportHeight { get; private set; }
    // Auto-collapse of the sidebar, recomputed from the viewport width on each
    // viewport change.
    public bool SidebarAutoCollapsed { get; private set; }
    /// <summary>The sidebar is shown when it is open and not auto-collapsed.</summary>
    public bool SidebarVisible => SidebarOpen && !SidebarAutoCollapsed;
    /// <summary>Sidebar width at the current viewport; the shell layout
    /// consumes the same value.</summary>
    public int EffectiveSidebarWidth => ShellLayout.SidebarWidthFor(ViewportWidth, SidebarWidth);
    /// Update the observed viewport; returns whether the effective sidebar
    /// layout changed, so the caller pays a re-render only when something
    /// visibly differs. The dock height is clamped to the new viewport here.
    public bool SetViewport(int width, int height)
    {
        // An unchanged size returns early, so repeated observations neither alter state nor report
        // a change.
        if (width == ViewportWidth && height == ViewportHeight) return false;
        // The old effective width is read before the viewport changes, so the final comparison
        // sees whether the sidebar width moved.
        var oldWidth = EffectiveSidebarWidth;
        ViewportWidth = width;
        ViewportHeight = height;
        // A flip of the auto-collapse counts as a layout change.
        var shouldCollapse = ShellLayout.ShouldAutoCollapseSidebar(width);
        var changed = shouldCollapse != SidebarAutoCollapsed;
        SidebarAutoCollapsed = shouldCollapse;
        var clampedDock = ShellLayout.ClampDockHeight(DockHeight, height);
        if (clampedDock != DockHeight)
        {
            // The dock must fit the new viewport height.
            DockHeight = clampedDock;
            changed = true;
        }
        // This method does not call Raise; the caller decides whether to re-render, and a clamped
        // DockHeight is written at the next save.
        return changed || EffectiveSidebarWidth != oldWidth;
    }

    // What the left sidebar lists: the connection folders, or the FIX watchlists.
    public SidebarSource SidebarSource { get; set; }

    // The account the shell is "focused" on — drives the CDP positions pane.
    // Settable independent of the tree (which is connection-managed).
    public long FocusAccountId { get; set; }

    /// <summary>
    /// Open <paramref name="sql"/> for EDITING — the dock's SQL tab, ready to
    /// run — instead of executing it. The statement is held here until the
    /// dock claims it through <see cref="TakePendingSql"/>.
    /// </summary>
    public void LoadSqlIntoEditor(string? sql)
    {
        // Null or whitespace-only input leaves the dock and any pending statement untouched.
        if (string.IsNullOrWhiteSpace(sql)) return;
        _pendingSql = sql;
        DockOpen = true;
        DockTab = "SQL";
        Raise();
    }

    /// <summary>Hand the pending statement to the editor, once.</summary>
    public string? TakePendingSql() { var s = _pendingSql; _pendingSql = null; return s; }

    /// <summary>The expanded/collapsed state of one navigation-tree node.</summary>
    public bool IsNodeExpanded(string key) => ExpandedNodes.Contains(key);

    /// <summary>Flip one navigation-tree node — the state <see cref="IsNodeExpanded"/>
    /// reads back.</summary>
    public void ToggleNode(string key)
    {
        // Remove returns false when the key was absent; in that case the key is added, which
        // expands the node.
        if (!ExpandedNodes.Remove(key)) ExpandedNodes.Add(key);
        Raise();
    }
    /// <summary>
    /// Stored-data mode: the tree analyses stored fragments rather than
    /// anything the live stream has accumulated.
    /// </summary>
    public bool StoredDataTicks { get; set; }

    // Store the chart viewport and persist it.
    public void SaveChartView(ViiChartViewState v)
    {
        ChartView = v;
        Raise();
    }

    // Saves are debounced: persist at most once per 500 ms quiet period.
    private readonly object _saveGate = new();
    // The timer callback and a synchronous Flush share ONE write order: the
    // timer callback runs on a ThreadPool worker.
    private readonly object _saveWrite = new();

    public AppState(ConfigDb db)
    {
        _db = db;
        Restore();
    }

    public event Action? Changed;
    public void Raise()
    {
        // Subscribers run before the save is scheduled; a subscriber that throws is swallowed so
        // the change is still persisted.
        try { Changed?.Invoke(); } catch { /* a failing subscriber must not block persistence */ }
        Persist();
    }

    public void OpenTab(string key, string icon, string title, string tip = "")
    {
        // An existing key keeps its place, icon and title; opening it again only activates it.
        if (!Tabs.Any(t => t.Key == key)) Tabs.Add(new OpenTab(key, icon, title, tip));
        ActiveTabKey = key;
        Raise();
    }

    public void CloseTab(string key)
    {
        var idx = Tabs.FindIndex(t => t.Key == key);
        if (idx < 0) return;
        Tabs.RemoveAt(idx);
        if (ActiveTabKey == key)
            ActiveTabKey = Tabs.Count > 0 ? Tabs[Math.Min(idx, Tabs.Count - 1)].Key : "overview";
        Raise();
    }
    public void Activate(string key) { ActiveTabKey = key; Raise(); }

    public void CloseOtherTabs(string key)
    {
        // When nothing was removed there is nothing to save. When the key was not itself open,
        // every tab is gone and "overview" becomes active.
        if (Tabs.RemoveAll(t => t.Key != key) == 0) return;
        ActiveTabKey = Tabs.Any(t => t.Key == key) ? key : "overview";
        Raise();
    }

    public void CloseTabsToRight(string key)
    {
        var idx = Tabs.FindIndex(t => t.Key == key);
        // A missing key or the last tab has nothing to its right.
        if (idx < 0 || idx == Tabs.Count - 1) return;
        var removed = Tabs.Skip(idx + 1).Select(t => t.Key).ToHashSet();
        Tabs.RemoveRange(idx + 1, Tabs.Count - idx - 1);
        // The anchor tab becomes active only if the active tab was among those closed.
        if (removed.Contains(ActiveTabKey)) ActiveTabKey = key;
        Raise();
    }

    public void CloseAllTabs()
    {
        if (Tabs.Count == 0) return;
        Tabs.Clear();
        ActiveTabKey = "overview";
        Raise();
    }

    public void PruneTabs(Func<string, bool> keep)
    {
        Tabs.RemoveAll(t => !keep(t.Key));
        // "overview" is never in Tabs, so it is exempt from the existence check.
        if (ActiveTabKey != "overview" && !Tabs.Any(t => t.Key == ActiveTabKey))
            ActiveTabKey = "overview";
        Raise();
    }

    public void Dispose() => Flush();

    /// Stop the restartable save timer and persist NOW if a debounced save
    /// was still outstanding.
    public void Flush()
    {
        // Taking _saveWrite before _saveGate is the one lock order everywhere, so the timer's
        // Flush and a direct Flush or Dispose never deadlock; a second caller waits here until the
        // first save finishes, then finds no timer and returns.
        lock (_saveWrite)   // blocks behind a save already writing
        {
            lock (_saveGate)
            {
                // A null timer means Persist has not run since the last save, so Flush from
                // Dispose or a repeated Flush writes nothing.
                if (_saveTimer == null) return;   // nothing pending since the last save
                _saveTimer.Dispose();
                _saveTimer = null;
            }
            Save();
        }
    }

    // Persistence of the shell UI state (ConfigDb.UiState): each Raise restarts
    // a 500 ms timer, and the save runs when it fires.
    private void Persist()
    {
        lock (_saveGate)
        {
            _saveTimer?.Dispose();
            // A one-shot timer: due in 500 ms, period Infinite. Each Raise disposes the previous
            // timer, so ten changes 100 ms apart produce one save, about 500 ms after the last
            // change.
            _saveTimer = new Timer(_ => Flush(), null, 500, Timeout.Infinite);
        }
    }
    /// Write the shell state and the chart viewport under their keys.
    private void Save()
    {
        try
        {
            // The collections are copied here, so the serialized record does not share lists or
            // sets with the live state while the JSON is written.
            var p = new Persisted(
                Tabs.ToList(), ActiveTabKey, DockTab, DockOpen, SidebarOpen,
                FocusAccountId, Theme, ExpandedAccounts.ToArray(), DockHeight,
                SidebarWidth, SidebarSource, TickChartMode, TickChartTimeframe,
                SqlRowCap, TcTreeExpanded, ExpandedTcFolders.ToArray(), ExpandedNodes.ToArray(),
                TickRateBucketSeconds, _metricsHidden.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray()));
            _db.SetUiState("layout", JsonSerializer.Serialize(p));
            // The viewport goes under its own key with IncludeFields, so a viewport that cannot be
            // read is replaced by Default without discarding the layout.
            _db.SetUiState("chartview", JsonSerializer.Serialize(ChartView, ChartViewJson));
        }
        catch { /* persistence is best-effort */ }
    }

    // The chart viewport is serialized with its fields included.
    private static readonly JsonSerializerOptions ChartViewJson =
        new() { IncludeFields = true };

    /// Restore the shell state saved by <see cref="Save"/>; an unreadable
    /// state leaves the defaults.
    private void Restore()
    {
        try
        {
            var json = _db.GetUiState("layout");
            if (json == null) return;
            // A record saved with fewer fields still deserializes: missing trailing parameters
            // take the defaults declared on Persisted.
            var p = JsonSerializer.Deserialize<Persisted>(json);
            if (p == null) return;
            // skip retired tab kinds
            Tabs.AddRange(p.Tabs.Where(t => !IsRetiredKey(t.Key)));
            // A null, empty or retired active key falls back to "overview", which has no entry in
            // Tabs.
            ActiveTabKey = string.IsNullOrEmpty(p.ActiveTabKey) || IsRetiredKey(p.ActiveTabKey) ? "overview" : p.ActiveTabKey;
            DockTab = IsRetiredDockTab(p.DockTab) ? "SQL" : p.DockTab;
            DockOpen = p.DockOpen;
            // Clamped against height 0 because the viewport is unknown at start-up; SetViewport
            // clamps again once the real height is observed.
            DockHeight = ShellLayout.ClampDockHeight(p.DockHeight, 0);
            SidebarWidth = ShellLayout.RestoreSidebarWidth(p.SidebarWidth, ViewportWidth);
            SidebarOpen = p.SidebarOpen;
            FocusAccountId = p.FocusAccountId;
            Theme = p.Theme;
            SidebarSource = p.SidebarSource;
            // The chart timeframe survives a restart (interval = the duration, for OHLC).
            TickChartMode = p.TickChartMode == "ohlc" ? "ohlc" : "tick";
            TickChartTimeframe = ChartTimeframes.IsValidKey(p.TickChartTimeframe) ? p.TickChartTimeframe! : "1m";
            // user-chosen; fall back to the default if the stored value isn't a
            // selectable step (corruption must not request an arbitrary fetch).
            SqlRowCap = SqlRowCaps.Contains(p.SqlRowCap) ? p.SqlRowCap : 1000;
            // Only buckets of 1, 5 or 60 seconds are accepted; any other stored value becomes 1
            // (raw data).
            TickRateBucketSeconds = p.TickRateBucketSeconds is 1 or 5 or 60 ? p.TickRateBucketSeconds : 1;
            foreach (var (itaid, symbols) in p.MetricsHiddenSymbols ?? new Dictionary<long, string[]>())
            {
                // Null or empty symbol arrays are skipped, which keeps the rule that an itaid with
                // nothing hidden has no entry.
                if (symbols is { Length: > 0 })
                    _metricsHidden[itaid] = new HashSet<string>(symbols, StringComparer.Ordinal);
            }
            // The chart viewport is stored under its own key.
            try
            {
                var viewJson = _db.GetUiState("chartview");
                if (viewJson != null)
                {
                    var v = JsonSerializer.Deserialize<ViiChartViewState>(viewJson, ChartViewJson);
                    // Only adopt a record with a real window; a corrupt/empty one
                    // falls back to Default rather than a zero-width viewport.
                    ChartView = v is { WindowMs: > 0, PxScale: > 0 } ? v : ViiChartViewState.Default;
                }
            }
            catch { ChartView = ViiChartViewState.Default; }
            foreach (var a in p.ExpandedAccounts) ExpandedAccounts.Add(a);
            TcTreeExpanded = p.TcTreeExpanded;
            foreach (var f in p.ExpandedTcFolders ?? Array.Empty<string>()) ExpandedTcFolders.Add(f);
            // A missing array keeps the default {"melroro"} expanded. An array that is present, even
            // an empty one, replaces it, so a user who collapsed "melroro" keeps it collapsed.
            if (p.ExpandedNodes is { } restoredNodes)   // absent in older state
            {
                ExpandedNodes.Clear();
                foreach (var n in restoredNodes) ExpandedNodes.Add(n);
            }
        }
        catch { /* unreadable blob → fresh defaults */ }
    }
    private static bool IsRetiredKey(string key) =>
        key.StartsWith("wl:", StringComparison.Ordinal) || key.StartsWith("q:", StringComparison.Ordinal) || key.StartsWith("db:", StringComparison.Ordinal)
        || (key.StartsWith("acct:", StringComparison.Ordinal) &&
            // per-account chart, ladder and FIX-log tabs are retired.
            (key.EndsWith(":chart", StringComparison.Ordinal) || key.EndsWith(":tickchart", StringComparison.Ordinal)
            || key.EndsWith(":ladder", StringComparison.Ordinal) || key.EndsWith(":fixlog", StringComparison.Ordinal)));
    // Dock sub-tabs that no longer exist; a missing tab counts as retired too.
    private static bool IsRetiredDockTab(string? tab) => tab is null or "" or "FIXLOG" or "TICKET" or "ORDERS" or "POSITIONS";

    private sealed record Persisted(List<OpenTab> Tabs, string ActiveTabKey, string DockTab, bool DockOpen, bool SidebarOpen,
                                    long FocusAccountId, string? Theme,
                                    long[] ExpandedAccounts,
                                    int DockHeight = ShellLayout.DockDefault, int SidebarWidth = ShellLayout.SidebarDefault, SidebarSource SidebarSource = SidebarSource.Accounts,
                                    string TickChartMode = "tick", string TickChartTimeframe = "1m",
                                    int SqlRowCap = 1000, bool TcTreeExpanded = true, string[]? ExpandedTcFolders = null,
                                    string[]? ExpandedNodes = null, int TickRateBucketSeconds = 1,
                                    Dictionary<long, string[]>? MetricsHiddenSymbols = null);
}
