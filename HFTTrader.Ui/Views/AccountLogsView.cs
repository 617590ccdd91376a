/*
 * Shows one trading account's stored connector log lines, filtered by severity level, origin and a
 * search string, and pages back through older lines on request. Every load goes through the
 * ViewQuery in three stages: it captures the filter on the render thread, reads a page through
 * ICaptureReads, then hands back a step that applies the page to the fields the markup renders. A
 * change of parameters or filter clears the _before cursor and reloads the newest page. A
 * one-second timer re-reads that page only while tailing and only when the persisted-write counter
 * has moved. Loading older lines sets the cursor from the last shown row, which pauses the tail
 * until the newest page is requested again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HFTTrader.Core;
using HFTTrader.Core.Sql;
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// Owns a timer, a ViewQuery and a subscription to the account store, and releases all three in
/// Dispose.
/// </summary>
public class AccountLogsView : ComponentBase, IDisposable
{
    /// <summary>
    /// Row limit for every read, both the newest page and each older page; it also labels the "Load
    /// … older" button and is passed to the console SQL.
    /// </summary>
    private const int PageSize = 500;

    [Parameter]
    public long AccountId { get; set; }

    [Inject]
    private IServiceProvider Sp
    {
        get;
        set;
    }
    [Inject]
    private AppState St
    {
        get;
        set;
    }
    [Inject]
    private DuckDbSink Duck
    {
        get;
        set;
    }
    [Inject]
    private TcAccountStore Tc
    {
        get;
        set;
    }
    /// <summary>
    /// Level codes are indices into TcLogSql.Levels, and every one of them starts selected.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _levels = new global::System.Collections.Generic.HashSet<int>(global::System.Linq.Enumerable.Range(0, TcLogSql.Levels.Length));
    /// <summary>
    /// Every origin starts selected; ordinal comparison means the toggles must use the exact
    /// strings from TcLogSql.Origins.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _origins = new global::System.Collections.Generic.HashSet<string>((global::System.Collections.Generic.IEnumerable<string>?)TcLogSql.Origins, (global::System.Collections.Generic.IEqualityComparer<string>?)global::System.StringComparer.Ordinal);

    private string                   _search   = "";

    private System.Collections.Generic.List<TcLogLine> _rows         = new global::System.Collections.Generic.List<TcLogLine>();
    /// <summary>
    /// Set from the last page read; true shows the "there are older ones" footer and the "+" after
    /// the counts.
    /// </summary>
    private bool                     _more;
    /// <summary>
    /// Separates an account that has no logs at all from a filter that matches nothing, so the
    /// right empty message is shown.
    /// </summary>
    private bool                     _anyForAccount;
    /// <summary>
    /// Error text from the last page read, shown above the rows; it is replaced on every apply.
    /// </summary>
    private string?                  _error;

    /* Older than this (the keyset cursor); null = the tail is on */
    private long?                    _before;
    /// <summary>
    /// Its callback runs on a thread-pool thread, so Beat must not touch the render state directly.
    /// </summary>
    private System.Threading.Timer? _tail;

    /* Last persisted write seen, so an idle tick issues no query	*/
    private long                     _seenPersisted = -1;

    /// <summary>
    /// Created lazily through Queries; Beat and the markup read this field directly and treat null
    /// as idle.
    /// </summary>
    private ViewQuery?               _q;
    private ICaptureReads?           _reads;
    /// <summary>
    /// Stays false until the first newest page is applied, so the empty-state messages never show
    /// before any read has finished.
    /// </summary>
    private bool                     _loaded;
    /// <summary>
    /// Starts at -1, so the first parameter set with any other AccountId counts as an account
    /// change and resets the state.
    /// </summary>
    private long                     _shownAccount  = -1;

    /// <summary>
    /// Pairs each level name with its index, e.g. the first name gets code 0, which matches both
    /// _levels entries and TcLogLine.LevelCode.
    /// </summary>
    private static readonly (int Code, string Name)[] Levels = global::System.Linq.Enumerable.ToArray<(int Code, string Name)>(global::System.Linq.Enumerable.Select<string, (int Code, string Name)>((global::System.Collections.Generic.IEnumerable<string>)TcLogSql.Levels, (global::System.Func<string, int, (int Code, string Name)>)((string n, int i) => (i, n))));

    /// <summary>
    /// Uses the ICaptureReads registered in the container when there is one, otherwise a
    /// DuckCaptureReads over the injected sink; the first result is cached.
    /// </summary>
    private ICaptureReads Reads => _reads ?? (_reads = Sp.GetService(typeof(ICaptureReads)) as ICaptureReads ?? new DuckCaptureReads(Duck));
    /// <summary>
    /// Gets the component's InvokeAsync and StateHasChanged so it can move results back onto the
    /// renderer and re-render.
    /// </summary>
    internal ViewQuery Queries => _q ?? (_q = new ViewQuery(InvokeAsync, StateHasChanged));

    /// <summary>
    /// Looked up again on every access, so a store change is seen on the next render.
    /// </summary>
    private TCAccountRecord? Rec => Tc.ByItaid(AccountId);

    /// <summary>
    /// Only affects the pill in the header; loading and tailing do not depend on it.
    /// </summary>
    private bool Live => Rec is { } a && SessionStatus.IsLive(Tc.State(a.Id));
    /// <summary>
    /// A null cursor means the newest page is showing and the timer may refresh it.
    /// </summary>
    private bool Tailing => _before == null;

    /// <summary>
    /// True only when every level, every origin is selected and the search is empty; the reset
    /// button is hidden then.
    /// </summary>
    private bool AllSelected => _levels.Count == TcLogSql.Levels.Length && _origins.Count == TcLogSql.Origins.Length && _search.Length == 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content flush");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sy-view");

        var rec = Rec;

        if (rec is null)
        {
            builder.AddMarkupContent(4, "<div class=\"empty\">account not found</div>");
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "view-label");
            builder.AddContent(7, rec.Name.ToUpperInvariant());
            builder.AddMarkupContent(8, " · LOGS");
            builder.CloseElement();
            builder.AddMarkupContent(9, "\n        ");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "view-head-row");
            builder.OpenElement(12, "h1");
            builder.AddAttribute(13, "class", "view-title");
            builder.AddContent(14, "Logs ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "muted");
            // Counts only the rows loaded so far; "+" marks that older matching lines exist.
            builder.AddContent(17, Fmt.N0(_rows.Count));
            builder.AddContent(18, _more ? "+" : "");
            builder.CloseElement();
            builder.CloseElement();

            if (Live)
                builder.AddMarkupContent(19, "<span class=\"demopill real\" title=\"the account is connected — new lines are picked up every second\">live tail</span>");
            else
                builder.AddMarkupContent(20, "<span class=\"demopill off\" title=\"the account is not connected — this is the stored history\">not connected</span>");

            if (!Tailing)
                builder.AddMarkupContent(21, "<span class=\"demopill\" title=\"you are reading older pages — the tail is paused\">tail paused</span>");

            builder.AddMarkupContent(22, "<span class=\"sp\"></span>\n            ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "ca-btn");
            builder.AddAttribute(25, "title", "Load this page's query into the SQL console (nothing runs until you press RUN)");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInConsole));
            builder.AddContent(27, "Open in SQL console");
            builder.CloseElement();
            builder.AddMarkupContent(28, "\n            ");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "ca-btn");
            builder.AddAttribute(31, "title", "Re-read the newest page");
            builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, JumpToNewest));
            builder.AddContent(33, "Refresh");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(34, "\n        ");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "tl-pane");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "al-bar");

            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "sy-viewtog");
            builder.AddAttribute(41, "title", "Severity — level_code 0 DEBUG … 4 FATAL");

            // Each iteration's code is its own variable, so every button's lambda toggles its own
            // level.
            foreach (var (code, name) in Levels)
            {
                var shown = _levels.Contains(code);
                builder.OpenElement(42, "button");
                // A null class value leaves the attribute off, so hidden levels render unstyled.
                builder.AddAttribute(43, "class", shown ? "on" : null);
                builder.AddAttribute(44, "title", shown ? name + " is showing — click to hide it" : name + " is hidden — click to show it");
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleLevel(code)));
                builder.AddContent(46, name);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(47, "\n                ");

            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "sy-viewtog");
            builder.AddAttribute(50, "title", "Origin — SYS library/session · MD market data · TD trading");

            foreach (var origin in TcLogSql.Origins)
            {
                var shown = _origins.Contains(origin);
                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "class", shown ? "on" : null);
                builder.AddAttribute(53, "title", shown ? origin + " is showing — click to hide it" : origin + " is hidden — click to show it");
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOrigin(origin)));
                builder.AddContent(55, origin);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                ");

            builder.OpenElement(57, "span");
            builder.AddAttribute(58, "class", "ssr-box");
            builder.OpenElement(59, "span");
            builder.AddAttribute(60, "class", "ssr-ic");
            builder.AddContent(61, Icons.Search(12, null));
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n                    ");
            builder.OpenElement(63, "input");
            builder.AddAttribute(64, "class", "al-find");
            builder.AddAttribute(65, "placeholder", "search message or source…");
            builder.AddAttribute(66, "value", _search);
            // Every keystroke updates the search and reloads the newest page at once.
            builder.AddAttribute(67, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => SetSearch(e.Value?.ToString() ?? "")));
            builder.CloseElement();

            if (_search.Length > 0)
            {
                builder.OpenElement(68, "button");
                builder.AddAttribute(69, "class", "ssr-clear");
                builder.AddAttribute(70, "title", "Clear the search");
                builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSearch("")));
                builder.AddContent(72, Icons.X(11, null));
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(73, "\n                ");

            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "al-count");
            builder.AddAttribute(76, "title", "Timestamps are the connector's own, stored as UTC and shown as UTC");
            builder.AddContent(77, Fmt.N0(_rows.Count));
            builder.AddContent(78, _more ? "+" : "");
            builder.AddMarkupContent(79, " lines · utc");
            // Slow comes from the ViewQuery; before the first query is created it reads as false.
            builder.AddContent(80, (_q?.Slow ?? false) ? " · loading…" : "");
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n                ");

            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "al-right");

            if (!AllSelected)
            {
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "class", "uact");
                builder.AddAttribute(86, "title", "Clear every level / origin filter and the search");
                builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilter));
                builder.AddContent(88, "reset");
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n            ");

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "dock-logs applogs");

            if (!string.IsNullOrEmpty(_error))
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "sql-empty mono");
                builder.AddContent(94, _error);
                builder.CloseElement();
            }

            // Rows render in list order: the newest page first, then each older page appended
            // after it.
            foreach (var line in _rows)
            {
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "logline");
                builder.AddAttribute(97, "title", line.Message);
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "lt");
                builder.AddContent(100, Fmt.Clock(line.TsUtc, "HH:mm:ss.fff"));
                builder.CloseElement();
                builder.AddMarkupContent(101, "\n                        ");
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "class", "ll " + LevelCls(line.LevelCode));
                builder.AddContent(104, line.Level.PadRight(5));
                builder.CloseElement();
                builder.AddMarkupContent(105, "\n                        ");
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "lsrc");
                builder.AddContent(108, "[");
                builder.AddContent(109, line.Origin);
                builder.AddContent(110, "]");
                builder.CloseElement();
                builder.AddMarkupContent(111, "\n                        ");
                builder.OpenElement(112, "span");
                builder.AddAttribute(113, "class", "lsrc tl-src");
                builder.AddContent(114, Src(line));
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                        ");
                builder.OpenElement(116, "span");
                builder.AddAttribute(117, "class", "lmsg");
                builder.AddContent(118, line.Message);
                builder.CloseElement();
                builder.CloseElement();
            }

            // The empty state needs a finished load and no error, so a failed read shows only its
            // error text.
            if (_rows.Count == 0 && _error == null && _loaded)
            {
                if (!_anyForAccount)
                {
                    builder.AddMarkupContent(119, "<div class=\"sql-empty mono\">no logs yet — connect the account and its connector will start reporting</div>");
                }
                else
                {
                    builder.OpenElement(120, "div");
                    builder.AddAttribute(121, "class", "sql-empty mono");
                    builder.AddMarkupContent(122, "\n                            no log lines match ");
                    builder.AddContent(123, FilterSummary);
                    builder.AddMarkupContent(124, "\n                            ");
                    builder.OpenElement(125, "button");
                    builder.AddAttribute(126, "class", "btn al-reset");
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetFilter));
                    builder.AddContent(128, "show all levels and origins");
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }

            builder.CloseElement();

            if (_more)
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "tl-foot");
                builder.OpenElement(131, "span");
                builder.AddAttribute(132, "class", "al-count");
                builder.AddContent(133, "showing the newest ");
                builder.AddContent(134, Fmt.N0(_rows.Count));
                builder.AddMarkupContent(135, " matching lines — there are older ones");
                builder.CloseElement();
                builder.AddMarkupContent(136, "\n                    ");
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "class", "btn al-reset");
                // Disabled while a query is running, so a second click cannot queue an overlapping
                // read.
                builder.AddAttribute(139, "disabled", _q?.Busy ?? false);
                builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadOlder));
                builder.AddContent(141, "Load ");
                builder.AddContent(142, Fmt.N0(PageSize));
                builder.AddContent(143, " older");
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (_rows.Count > 0)
            {
                builder.OpenElement(144, "div");
                builder.AddAttribute(145, "class", "tl-foot");
                builder.OpenElement(146, "span");
                builder.AddAttribute(147, "class", "al-count");
                builder.AddContent(148, Fmt.N0(_rows.Count));
                builder.AddMarkupContent(149, " matching line(s) — the whole history for this filter");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Field state is wiped only when the account changes, but the cursor is always cleared, so any
    /// parameter set returns the view to the tail and reloads.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (AccountId != _shownAccount)
        {
            _shownAccount = AccountId;
            _rows = new global::System.Collections.Generic.List<TcLogLine>();
            _more = false;
            _anyForAccount = false;
            _error = null;
            _loaded = false;
        }

        _before = null;
        Reload();
    }

    protected override void OnInitialized()
    {
        // Creates the query before the timer starts; Beat does nothing while _q is null.
        _ = Queries;
        // Store changes only trigger a re-render, which updates the name and live pill; no query
        // is run.
        Tc.Changed += OnChanged;
        // First tick after 1000 ms, then every 1000 ms until Dispose.
        _tail = new System.Threading.Timer((_) => Beat(), null, 1000, 1000);
    }

    /* Re-read the tail only when something new was persisted, so a healthy account's poll costs nothing when nothing moved.	*/
    private void Beat()
    {
        // Reads the field once, so every check below and the queued call all use the same
        // instance.
        var q = _q;

        // Skips the tick when no query exists, it is disposed, a query is already running, or the
        // user is reading older pages.
        if (q is null || q.Disposed || q.Busy || !Tailing)
            return;

        // Volatile.Read pairs with the Volatile.Write in the apply step, because this runs on the
        // timer thread; equal counters mean nothing new was stored, so no query is issued.
        if (Reads.TcLogsPersisted == Volatile.Read(in _seenPersisted))
            return;

        // Moves to the render thread before starting the query, since ViewQuery is driven from
        // there.
        JsForget.Forget(InvokeAsync(() => q.Beat(NewestPage)));
    }

    /// <summary>
    /// The store event can fire from any thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => JsForget.Forget(InvokeAsync(StateHasChanged));

    /// <summary>
    /// Fire-and-forget: the result is applied by NewestPage's final step, not awaited here.
    /// </summary>
    private void Reload() => JsForget.Forget(Queries.Run(NewestPage));

    /// <summary>
    /// The newest page for the current filter. Until the user asks for an older page it is a tail, re-read whenever new lines were persisted. The filter is taken as it is when the query starts.
    /// </summary>
    private Func<Func<Task>>? NewestPage()
    {
        // Returning null tells the query there is nothing to run, which happens once the user has
        // paged older.
        if (!Tailing)
            return null;

        // The sets are copied to arrays here, so toggles made while the read is running do not
        // change its filter.
        var (acct, levels, origins, search) = Snapshot();
        var reads = Reads;

        return () =>
        {
            // The counter is taken before the read, so a line stored during the read leaves the
            // counter ahead of _seenPersisted and the next tick reads again.
            var persisted = reads.TcLogsPersisted;
            var page = reads.ReadTcLogs(acct, levels, origins, search, null, PageSize);

            return () =>
            {
                // Checked again when applying: if the user paged older while this read was
                // running, the newest page must not overwrite those rows.
                if (!Tailing)
                    return Task.CompletedTask;

                Volatile.Write(ref _seenPersisted, persisted);
                _error = page.Error;
                // The newest page replaces the list outright; earlier older pages are dropped.
                _rows = page.Rows;
                _more = page.More;
                _anyForAccount = page.AnyForAccount;
                _loaded = true;
                StateHasChanged();
                return Task.CompletedTask;
            };
        };
    }

    /// <summary>
    /// Captures the account too, so a page is always read for the account that was showing when it
    /// was requested.
    /// </summary>
    private (long Account, int[] Levels, string[] Origins, string Search) Snapshot() => (AccountId, _levels.ToArray(), _origins.ToArray(), _search);

    /// <summary>
    /// Older lines: paged from the bottom of what is shown, never an offset over the whole log.
    /// </summary>
    private void LoadOlder()
    {
        // With no rows there is no cursor to page from.
        if (_rows.Count == 0)
            return;

        JsForget.Forget(Queries.Run(() =>
        {
            // Re-checked when the query actually starts, because the rows may have been replaced
            // since the click.
            if (_rows.Count == 0)
                return null;

            // The last shown row's Seq becomes the cursor, e.g. last Seq 1200 reads lines older
            // than 1200; setting _before also stops tailing, so Beat and pending newest pages do
            // nothing.
            long before = _rows[^1].Seq;
            _before = before;

            var (acct, levels, origins, search) = Snapshot();
            var reads = Reads;

            return () =>
            {
                var page = reads.ReadTcLogs(acct, levels, origins, search, before, PageSize);

                return () =>
                {
                    _error = page.Error;
                    // Appends instead of replacing, e.g. 500 shown plus a full page gives 1000;
                    // _anyForAccount and _loaded keep their values from the newest page.
                    _rows.AddRange(page.Rows);
                    _more = page.More;
                    StateHasChanged();
                    return Task.CompletedTask;
                };
            };
        }));
    }

    /// <summary>
    /// Clearing the cursor turns tailing back on before the reload, so the newest page's apply step
    /// is not skipped.
    /// </summary>
    private void JumpToNewest()
    {
        _before = null;
        Reload();
    }

    private void ToggleLevel(int code)
    {
        // Remove returns false when the code was not selected, in which case it is added; either
        // way the filter changed and the view goes back to the newest page.
        if (!_levels.Remove(code))
            _levels.Add(code);

        JumpToNewest();
    }

    private void ToggleOrigin(string origin)
    {
        if (!_origins.Remove(origin))
            _origins.Add(origin);

        JumpToNewest();
    }

    private void SetSearch(string s)
    {
        _search = s;
        JumpToNewest();
    }

    /// <summary>
    /// Restores the initial state: every level index, every origin, empty search.
    /// </summary>
    private void ResetFilter()
    {
        _levels.Clear();

        foreach (var i in global::System.Linq.Enumerable.Range(0, TcLogSql.Levels.Length))
            _levels.Add(i);

        _origins.Clear();

        foreach (var o in TcLogSql.Origins)
            _origins.Add(o);

        _search = "";
        JumpToNewest();
    }

    private string FilterSummary
    {
        get
        {
            var parts = new global::System.Collections.Generic.List<string>();

            // Only narrowed parts are listed, e.g. two of the levels selected plus search "x"
            // gives "levels <first>/<second> · search “x”", names in code order.
            if (_levels.Count != TcLogSql.Levels.Length)
                parts.Add(_levels.Count == 0 ? "no levels selected" : "levels " + string.Join("/", Levels.Where(l => _levels.Contains(l.Code)).Select(l => l.Name)));

            if (_origins.Count != TcLogSql.Origins.Length)
                parts.Add(_origins.Count == 0 ? "no origins selected" : "origins " + string.Join("/", TcLogSql.Origins.Where(_origins.Contains)));

            if (_search.Length > 0)
                parts.Add("search “" + _search + "”");

            // Falls back to "this filter" when nothing is narrowed, e.g. all selected but the
            // account's page came back empty.
            return parts.Count == 0 ? "this filter" : string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Passes the live filter sets and PageSize to build the SQL text; it only fills the editor and
    /// runs nothing.
    /// </summary>
    private void OpenInConsole() =>
        St.LoadSqlIntoEditor(TcLogSql.ForConsole(AccountId, Rec?.Name ?? "", _levels, _origins, _search, PageSize));

    /// <summary>
    /// Codes 0, 1 and 2 get their own classes; every other value, including 3, 4 or a negative
    /// code, is styled as an error.
    /// </summary>
    private static string LevelCls(int code) => code switch
    {
    0 => "ll-dbg",
    1 => "ll-info",
    2 => "ll-warn",
    _ => "ll-err"
};

    /* `base·function`, collapsed to one name when both are the same or one of them is missing	*/
    private static string Src(TcLogLine l)
    {
        var b = l.BaseFeature ?? "";
        var f = l.Function ?? "";
        if (b.Length == 0 && f.Length == 0) return "";
        if (b.Length == 0) return "[" + f + "]";
        // Examples: base "A" with function "A" or null gives "[A]", null base with function "F"
        // gives "[F]", base "A" with function "F" gives "[A·F]".
        if (f.Length == 0 || string.Equals(b, f, global::System.StringComparison.Ordinal)) return "[" + b + "]";
        return $"[{b}·{f}]";
    }

    /// <summary>
    /// The query is disposed first, so a timer tick that is still in progress finds q.Disposed in
    /// Beat and returns.
    /// </summary>
    public void Dispose()
    {
        _q?.Dispose();
        Tc.Changed -= OnChanged;
        _tail?.Dispose();
    }
}
