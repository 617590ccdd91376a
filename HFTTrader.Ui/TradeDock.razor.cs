using HFTTrader.Core.Services;
using HFTTrader.Core.Sql;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

public partial class TradeDock
{
    [Inject] AppLogBuffer        Log  { get; set; } = default!;
    [Inject] IJSRuntime          Js   { get; set; } = default!;
    [Inject] AppState            St   { get; set; } = default!;
    [Inject] QueryTabs           Tabs { get; set; } = default!;
    [Inject] DuckDbSink          Duck { get; set; } = default!;
    [Inject] MarketDataStore     Md   { get; set; } = default!;

    const int EditorDebounceMs = 250;

    // APP LOGS tab state.
    ElementReference _logPane;
    AppLogLevel? _logLevel;
    string _logFind = "";
    bool _autoScrolled;
    bool _logPinned = true;
    long _logSeenSeq = -1;
    IReadOnlyList<AppLogEntry>? _logCache;
    (AppLogLevel? Level, string Find, long Written, long Version) _logCacheKey = (null, "\0", -1, -1);

    ElementReference _edHost;

    // Dock resize drag.
    ElementReference _resizeHandle;
    bool _resizing;
    double _startY;
    int _startH;

    protected override void OnInitialized()
    {
        Md.Changed += OnMd;
        Log.Appended += OnAppLog;
    }

    // The SQL tab is a view OVER the store: new ticks and a grown file must be
    // visible WITHOUT a Run. Repaint the tab while it is the open one; `_counts`
    // turns that repaint into the odd catalog COUNT.
    void OnMd()
    {
        // Raised from the data side, off the render thread, so the repaint is marshalled with
        // InvokeAsync.
        if (St.DockTab == "SQL") InvokeAsync(StateHasChanged);
    }

    // SQL text can arrive from elsewhere in the app while the editor is already
    // rendered, so drain the pending text here.
    async System.Threading.Tasks.Task ConsumePendingSql()
    {
        var sql = St.TakePendingSql();
        if (sql is not null) await LoadIntoEditor(sql);
    }

    void OnAppLog(AppLogEntry entry)
    {
        // Every appended line repaints while the log tab is open.
        if (St.DockTab == "APPLOGS") InvokeAsync(StateHasChanged);
    }

    static readonly (AppLogLevel? Level, string Hint)[] AppLogLevels =
    {
        (null,              "all"),
        (AppLogLevel.Info,  "info"),
        (AppLogLevel.Warn,  "warn"),
        (AppLogLevel.Error, "error"),
    };

    /// <summary>The log lines that pass the level and text filters, cached until
    /// a filter or the buffer changes.</summary>
    IReadOnlyList<AppLogEntry> VisibleAppLog()
    {
        var key = (_logLevel, _logFind, Log.Written, Log.Version);
        // The key holds both Written and Version, so a new line or a Clear both miss the cache;
        // the initial key uses "\0" and -1 so the first call never matches.
        if (_logCache is not null && _logCacheKey == key) return _logCache;
        // The text filter is trimmed, so a filter of only spaces matches every line, just as
        // LogFilterActive treats it as no filter.
        var find = _logFind.Trim();
        // Snapshot(int.MaxValue) asks for every retained line. With a level set, a line passes
        // when its level is that level or above, so "warn" keeps warnings and errors.
        _logCache = Log.Snapshot(int.MaxValue)
            .Where(e => _logLevel is not { } min || e.Level >= min)
            .Where(e => find.Length == 0
                        || e.Message.Contains(find, StringComparison.OrdinalIgnoreCase)
                        || e.Category.Contains(find, StringComparison.OrdinalIgnoreCase))
            .ToList();
        _logCacheKey = key;
        return _logCache;
    }

    static string LevelCls(AppLogLevel l) => l switch
    {
        AppLogLevel.Error => "ll-err",
        AppLogLevel.Warn  => "ll-warn",
        AppLogLevel.Info  => "ll-info",
        _                 => "ll-dbg",
    };

    static string LevelText(AppLogLevel l) => l switch
    {
        AppLogLevel.Error => "ERR ",
        AppLogLevel.Warn  => "WARN",
        AppLogLevel.Info  => "INFO",
        _                 => "DBG ",
    };

    // A scroll we caused keeps the pane pinned; a user scroll re-reads whether
    // the pane still sits at the bottom.
    async System.Threading.Tasks.Task OnLogScroll()
    {
        // The scroll event fired by our own scrollToBottom is swallowed once and the pane stays
        // pinned; only a scroll with no pending flag asks the page whether the pane sits at the
        // bottom.
        if (_autoScrolled) { _autoScrolled = false; _logPinned = true; return; }
        // If the check throws, the last known pinned state stays.
        try { _logPinned = await Js.InvokeAsync<bool>("hfttrader.atBottom", _logPane); } catch { }
    }

    void ClearAppLog()
    {
        Log.Clear();
        StateHasChanged();
    }

    // SQL tab — the persistent query editor.
    readonly SqlEditorModel _ed = new();
    readonly CaptureCountCache _counts = new();
    bool _examplesOpen;       // popover near ▷ Run
    bool _running;
    string? _lastRun;         // status line for the run
    bool _counting;           // ⟳ re-reading the table counts

    bool LogFilterActive  => _logLevel is not null || _logFind.Trim().Length > 0;
    string FilterSummary
    {
        get
        {
            var bits = new List<string>(2);
            if (_logLevel is { } l) bits.Add(LevelText(l).Trim().ToLowerInvariant() + "+");
            var f = _logFind.Trim();
            if (f.Length > 0) bits.Add($"\"{f}\"");
            return string.Join(" · ", bits);
        }
    }
    void SetLogLevel(AppLogLevel? level) { _logLevel = level; StateHasChanged(); }

    void SetLogFind(string find) { _logFind = find; StateHasChanged(); }
    void ResetLogFilter() { _logLevel = null; _logFind = ""; StateHasChanged(); }

    static string LevelHint(AppLogLevel? level)   => level switch
    {
        null              => "Every line",
        AppLogLevel.Info  => "Info and above",
        AppLogLevel.Warn  => "Warnings and errors",
        _                 => "Errors only",
    };

    async System.Threading.Tasks.Task CopyAppLog()
    {
        var text = string.Join('\n', VisibleAppLog().Select(e =>
            InvariantText.Inv($"{e.Utc.ToLocalTime():HH:mm:ss.fff} {LevelText(e.Level)} [{e.Category}] {e.Message}")
            + (e.Exception is { Length: > 0 } ? "\n" + e.Exception : "")));
        try { await Js.InvokeVoidAsync("hfttrader.copyText", text); } catch { }
    }

    static readonly string[] Tables = { "ticks", "orders", "executions", "tc_logs" };

    /// <summary>Click a table tab = LOAD the browse SELECT for that table into the
    /// editor. It does not run — Cmd/Ctrl+Enter, or ▷ Run, does that.</summary>
    async System.Threading.Tasks.Task LoadTable(string table)
    {
        var sql = await Task.Run(() => Duck.BrowseSql("main", table));
        if (sql is not null) await LoadIntoEditor(sql);
    }

    async System.Threading.Tasks.Task LoadIntoEditor(string sql)
    {
        // When LoadQuery declines the text, nothing changes: the examples stay open and the tab is
        // not switched.
        if (!_ed.LoadQuery(sql)) return;
        _examplesOpen = false;
        // Text may be loaded while the log tab is open or the dock is closed; switch to the SQL
        // tab and raise so the shell shows it.
        if (St.DockTab != "SQL") { St.DockOpen = true; St.DockTab = "SQL"; St.Raise(); }
        StateHasChanged();
        try
        {
            await Js.InvokeVoidAsync("hfttrader.sqlEditor.setText", _edHost, _ed.Text);
            await Js.InvokeVoidAsync("hfttrader.sqlEditor.focus", _edHost);
        }
        catch { }
    }

    /// <summary>Tooltip of ⟳: when the row counts were last read from the catalog.</summary>
    string CountsTitle(DuckDbSink.CaptureStats cap)
    {
        if (!cap.Enabled) return "capture store disabled";
        return _counts.HasBaseline
            ? InvariantText.Inv($"Row counts from the catalog, read {_counts.AsOfUtc.ToLocalTime():HH:mm:ss} — click to re-read")
            : "Read the table row counts from the catalog";
    }

    /// <summary>⟳ — re-read the table row counts and keep them as the cache's baseline.</summary>
    async System.Threading.Tasks.Task RefreshCounts()
    {
        // _counting stops overlapping reads from the button and from the render-time stale check.
        if (_counting || !Duck.Enabled) return;
        _counting = true;
        try
        {
            // The attempt is marked before the read, so a failing read is not retried on every
            // render.
            _counts.MarkAttempt(DateTime.UtcNow);
            var counts = await Task.Run(() => Duck.CountCaptureTables());
            _counts.SetBaseline(counts, Duck.Stats());
        }
        catch { /* a failed read keeps the last-read figures on screen */ }
        finally { _counting = false; await InvokeAsync(StateHasChanged); }
    }

    /// <summary>▷ Run — pull the editor text and run it as it stands.</summary>
    async System.Threading.Tasks.Task RunQuery()
    {
        if (_running) return;
        // The editor text is pulled first so the run uses what is on screen even if the debounced
        // input report has not arrived; if the pull fails, the last reported text runs.
        try { _ed.SetTyped(await Js.InvokeAsync<string>("hfttrader.sqlEditor.getText", _edHost)); }
        catch { }
        // Blank text never starts a run or opens a result tab.
        if (_ed.IsBlank) return;
        await OpenResultAsync(_ed.Text.Trim(), null);
    }

    async System.Threading.Tasks.Task OpenResultAsync(string sql, string? table)
    {
        // _running disables ▷ Run while the query runs off the UI thread; it is cleared after the
        // result tab opens.
        _running = true;
        StateHasChanged();
        var cap = St.SqlRowCap;
        // The row cap is read before the background run, so changing it mid-run does not affect
        // this query.
        var result = await Task.Run(() => Duck.Query(sql, cap));
        var tab = Tabs.Open(sql, result, table);
        _lastRun = result.Ok
            ? $"{tab.Title} · {Fmt.N0(result.Rows.Count)} rows{(result.Capped ? " (capped)" : "")} · {Fmt.F(result.ElapsedMs, "0.0")} ms"
            : tab.Title + " · error · " + Fmt.F(result.ElapsedMs, "0.0") + " ms";
        St.OpenTab(tab.Key, "table", tab.Title, sql);
        _running = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>The editor reports what the user typed.</summary>
    [JSInvokable] public void OnEditorInput(string text) { _ed.SetTyped(text); _examplesOpen = false; }

    void ToggleExamples() => _examplesOpen = !_examplesOpen;

    /// <summary>Shift+Cmd/Ctrl+F — pretty-print the query in the editor. Re-pull
    /// the text afterwards so a later run reads the formatted query.</summary>
    async System.Threading.Tasks.Task BeautifyQuery()
    {
        try
        {
            await Js.InvokeVoidAsync("hfttrader.sqlEditor.beautify", _edHost);
            // Without the re-pull, a Run before the next debounced input would send the
            // unformatted text.
            _ed.SetTyped(await Js.InvokeAsync<string>("hfttrader.sqlEditor.getText", _edHost));
        }
        catch { }
    }

    async System.Threading.Tasks.Task LoadExample(string id)
    {
        if (!_ed.LoadExample(id)) return;
        _examplesOpen = false;
        StateHasChanged();
        try { await Js.InvokeVoidAsync("hfttrader.sqlEditor.setText", _edHost, _ed.Text); }
        catch { }
    }

    /// <summary>Cmd/Ctrl+Enter in the editor — the JS side passes the text it pulled.</summary>
    [JSInvokable]
    public async System.Threading.Tasks.Task RunFromEditor(string text)
    {
        _ed.SetTyped(text);     // run what the editor holds RIGHT NOW
        // RunQuery pulls the text again from the editor; the SetTyped above still covers a failed
        // pull.
        await RunQuery();
        await InvokeAsync(StateHasChanged);
    }

    void SetRowCap(int cap)
    {
        St.SqlRowCap = cap;
        St.Raise();
    }

    async System.Threading.Tasks.Task StartResize(PointerEventArgs e)
    {
        _resizing = true;
        _startY = e.ClientY;
        _startH = St.DockHeight;
        try { await Js.InvokeVoidAsync("hfttrader.capturePointer", _resizeHandle, e.PointerId); }
        catch { }
    }

    void OnResize(PointerEventArgs e)
    {
        if (!_resizing) return;
        // Dragging up gives a positive dy and a taller dock: start 300 px, pointer 40 px higher,
        // height 340 before clamping to the viewport.
        var dy = (int)Math.Round(_startY - e.ClientY);
        var height = ShellLayout.ClampDockHeight(_startH + dy, St.ViewportHeight);
        // Repaint only when the clamped height changes, so moves past the limit cost nothing.
        if (height != St.DockHeight) { St.DockHeight = height; StateHasChanged(); }
    }

    async System.Threading.Tasks.Task EndResize(PointerEventArgs e)
    {
        if (!_resizing) return;
        _resizing = false;
        try { await Js.InvokeVoidAsync("hfttrader.releasePointer", _resizeHandle, e.PointerId); }
        catch { }
        // Height changes during the drag stay local; the shell is raised once when the drag ends.
        St.Raise();
    }

    /// <summary>
    /// Counts errors across every retained line, not just the filtered view, so the badge ignores
    /// the log filters.
    /// </summary>
    int AppLogErrors => Log.Snapshot(int.MaxValue).Count(e => e.Level == AppLogLevel.Error);

    void SetTab(string tab)
    {
        St.DockTab = tab;
        St.Raise();
    }

    string? Act(string tab) => St.DockTab == tab ? "active" : null;

    DotNetObjectReference<TradeDock>? _self;
    bool _edWired;
    void EnsureSelfRef() => _self ??= DotNetObjectReference.Create(this);

    protected override async System.Threading.Tasks.Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs before the pending-SQL drain so the editor exists when text is pushed into it.
        await AfterRenderSqlEditor();
        if (St.DockTab == "SQL")
        {
            await ConsumePendingSql();
            // Refresh only when the count already shown may be stale.
            if (Duck.Enabled && _counts.IsStale(DateTime.UtcNow))
                await RefreshCounts();
        }
        if (St.DockTab != "APPLOGS") return;

        // Pin to the bottom while following; react only to a NEW line — a
        // render for anything else must not yank the user back down.
        var last = VisibleAppLog().Count > 0 ? VisibleAppLog()[^1].Seq : -1;
        // On a later render the pane only follows when it is pinned and the last visible line's
        // Seq changed, so a filter or tab repaint with no new line leaves the scroll position
        // alone. An empty view uses -1 as its Seq.
        if (!firstRender && (!_logPinned || last == _logSeenSeq)) return;
        _logSeenSeq = last;
        // Set before the call so the scroll event it raises reads as ours; cleared again if the
        // call fails, so the next user scroll is not mistaken for it.
        _autoScrolled = true;
        try { await Js.InvokeVoidAsync("hfttrader.scrollToBottom", _logPane); }
        catch { _autoScrolled = false; }
    }

    async System.Threading.Tasks.Task AfterRenderSqlEditor()
    {
        // Leaving the SQL tab removes the editor element, so the JS editor is torn down and
        // rebuilt on return with the text kept in _ed.
        if (St.DockTab != "SQL")
        {
            if (_edWired)
            {
                _edWired = false;
                try { await Js.InvokeVoidAsync("hfttrader.sqlEditor.destroy", _edHost); } catch { }
            }
            return;
        }
        // Create runs once per visit to the tab; _edWired is set only after create returns, so a
        // failed create is retried on the next render.
        if (_edWired) return;
        try
        {
            EnsureSelfRef();
            await Js.InvokeVoidAsync("hfttrader.sqlEditor.create", _edHost, _ed.Text,
                SqlSchema.ToCompletionJson(), _self, EditorDebounceMs);
            _edWired = true;
        }
        catch { }
    }

    public void Dispose()
    {
        if (_edWired)
        {
            _edWired = false;
            // Dispose cannot await, so the destroy call is started and left to finish on its own.
            try { JsForget.Forget(Js.InvokeVoidAsync("hfttrader.sqlEditor.destroy", _edHost)); } catch { }
        }
        // Released after the editor teardown is started; the editor holds this reference for its
        // callbacks.
        _self?.Dispose();
        // Unsubscribed so the shared services stop holding this component after it is gone.
        Md.Changed -= OnMd;
        Log.Appended -= OnAppLog;
    }
}
