/*
 * Builds the whole application window from direct render-tree calls and routes the active tab to
 * one view. The active tab key held in AppState goes through ParseTab to a view name and an
 * account id. RenderView picks the component from that pair and Crumbs builds the breadcrumb trail
 * from it. AppState, TcAccountStore and the optional McpControl raise Changed events that
 * re-render the shell through the dispatcher; OnInitialized subscribes to them and Dispose removes
 * the subscriptions. Fields hold UI-only state: the account modal, the tab context menu, the
 * sidebar drag and the capture-database catalog, which is loaded on a worker thread.
 */
using System.Globalization;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Ui.Views;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MELRORO;

namespace HFTTrader.Ui;

/// <summary>
/// The application shell: a title bar with the tabs and window controls, a
/// sidebar that lists either the trading accounts or the capture database,
/// the breadcrumbs, the active view, the trade dock and the status bar.
///
/// Tabs are keyed by strings; <see cref="ParseTab"/> maps a key to the view
/// to show and, where the key names one, the account id.
/// </summary>
public class Shell : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only to look up McpControl at run time, because an [Inject] property fails when its
    /// service is not registered and the MCP host may be absent.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = default!;
    /// <summary>Query result tabs opened from the capture database.</summary>
    [Inject] private QueryTabs Tabs { get; set; } = default!;
    /// <summary>Local capture database — owns the catalog the Data source lists.</summary>
    [Inject] private HFTTrader.Core.Services.DuckDbSink Duck { get; set; } = default!;
    /// <summary>
    /// Script interop for viewport observation and for pointer capture on the sidebar splitter.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = default!;
    /// <summary>
    /// Decides whether the title bar draws its own window buttons and, when it does, whether they
    /// use the Windows layout on the right or the close, minimize and zoom group on the left.
    /// </summary>
    [Inject] private IWindowChrome Chrome { get; set; } = default!;
    /// <summary>
    /// Shared UI state: open tabs and the active key, sidebar source and width, dock visibility,
    /// viewport size and the SQL row cap.
    /// </summary>
    [Inject] private AppState St { get; set; } = default!;
    [Inject] private MarketDataStore Md { get; set; } = default!;
    /// <summary>
    /// Trading accounts and their session states; the connected pill counts these, and the account
    /// breadcrumbs take their names from it.
    /// </summary>
    [Inject] private TcAccountStore Tc { get; set; } = default!;

    /// <summary>
    /// True while TradingAccountModal is rendered; the modal's OnClose resets this and the two
    /// fields below together.
    /// </summary>
    private bool _tradingModalOpen;
    /// <summary>
    /// Account passed to the modal: the add callbacks pass null and the edit callbacks pass the
    /// record.
    /// </summary>
    private TCAccountRecord? _tradingModalAccount;
    /// <summary>
    /// Account type name that OnAddFor preselects in the modal; null for a plain add or an edit.
    /// </summary>
    private string? _tradingModalPresetType;
    /// <summary>
    /// Captured reference to the error boundary around the active view, so the "Reload view" button
    /// can call Recover on it.
    /// </summary>
    private ReportingErrorBoundary? _viewBoundary;
    /// <summary>
    /// Key of the tab the context menu was opened on; null means the menu is closed.
    /// </summary>
    private string? _tabMenuKey;
    /// <summary>
    /// Client coordinates of the right-click, used to place the menu with fixed left/top pixels.
    /// </summary>
    private double _tabMenuX;
    private double _tabMenuY;
    /// <summary>
    /// Re-entry guard for RefreshCatalog; it also makes the refresh icon spin while set.
    /// </summary>
    private bool _dbRefreshing;
    /// <summary>
    /// Object reference handed to script so it can call OnViewportChanged; created on first render
    /// and disposed in Dispose.
    /// </summary>
    private DotNetObjectReference<Shell>? _self;
    /// <summary>
    /// The splitter element, needed by the capture and release script calls.
    /// </summary>
    private ElementReference _sideHandle;
    /// <summary>
    /// True between pointer down and pointer up or cancel on the splitter; move events are ignored
    /// while it is false.
    /// </summary>
    private bool _sideResizing;
    /// <summary>
    /// Pointer X and sidebar width at the start of a drag; each move computes the new width from
    /// these rather than from the last move, so rounding does not accumulate.
    /// </summary>
    private double _sideStartX;
    private int _sideStartW;
    /// <summary>
    /// Null when no McpControl is registered; every MCP read checks for that.
    /// </summary>
    private McpControl? _mcp;
    /// <summary>
    /// Last MCP state that caused a re-render, so notifications that leave the state unchanged do
    /// not re-render the shell.
    /// </summary>
    private McpServerState _mcpSeen;
    /// <summary>
    /// Tables and row counts of the capture database as last read by RefreshCatalog; starts empty
    /// and is replaced, never edited in place.
    /// </summary>
    private List<DuckDbSink.DbTable> _catalog = new();

    /// <summary>
    /// Number of accounts whose session health is Up; with two of five accounts up, the pill reads
    /// "2/5 connected" and turns green.
    /// </summary>
    private int UpCount => Tc.Accounts.Count(a => SessionStatus.Of(Tc.State(a.Id)) == SessionHealth.Up);

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers here are fixed per source position so the diff stays stable; RenderView
        // and the error fragment number their frames 253–321, and the outer frames resume at 322.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "app");

        // --- title bar ------------------------------------------------------
        __builder.OpenElement(2, "div");
        // Concatenating null leaves "titlebar " unchanged, so the chromeless class appears only
        // when the window draws its own frame.
        __builder.AddAttribute(3, "class", "titlebar " + (Chrome.Chromeless ? "chromeless" : null));
        // Without a native frame on a non-Windows system, the close, minimize and zoom buttons are
        // drawn at the left; the Windows layout is drawn at the right further down.
        if (Chrome.Chromeless && !Chrome.IsWindows)
        {
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "tb-traffic");
            __builder.OpenElement(6, "button");
            __builder.AddAttribute(7, "class", "tl tl-close");
            __builder.AddAttribute(8, "title", "Close");
            __builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chrome.Close()));
            __builder.CloseElement();
            __builder.AddMarkupContent(10, " ");
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "class", "tl tl-min");
            __builder.AddAttribute(13, "title", "Minimize");
            __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chrome.Minimize()));
            __builder.CloseElement();
            __builder.AddMarkupContent(15, " ");
            __builder.OpenElement(16, "button");
            __builder.AddAttribute(17, "class", "tl tl-max");
            __builder.AddAttribute(18, "title", "Zoom");
            __builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chrome.ToggleMaximize()));
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(20, "div");
        __builder.AddAttribute(21, "class", "tb-icons");
        __builder.OpenElement(22, "span");
        __builder.AddAttribute(23, "style", "color:var(--logo-ink)");
        __builder.AddContent(24, Icons.Logo);
        __builder.CloseElement();
        __builder.AddMarkupContent(25, " ");
        __builder.OpenElement(26, "button");
        __builder.AddAttribute(27, "class", "iconbtn on");
        __builder.AddAttribute(28, "title", "Explorer");
        __builder.AddContent(29, Icons.Copy(16, null));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(30, " ");

        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "class", "tb-tabs");
        __builder.OpenElement(33, "div");
        // The workspace button stands for the overview tab and is always drawn first, whether or
        // not "overview" is in the tab list.
        __builder.AddAttribute(34, "class", "tab tab-ws " + (St.ActiveTabKey == "overview" ? "active" : null));
        __builder.AddAttribute(35, "title", "Workspace");
        // Opening an already open key is left to AppState; the shell passes key, icon, title and
        // an empty tip.
        __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("overview", "grid", "Overview", "")));
        __builder.OpenElement(37, "span");
        __builder.AddAttribute(38, "class", "ti");
        __builder.AddContent(39, Icons.Grid(15, null));
        __builder.CloseElement();
        __builder.CloseElement();
        // Every other tab is drawn in list order; the overview key is skipped because the
        // workspace button above already shows it.
        foreach (var tab in St.Tabs.Where(t => t.Key != "overview"))
        {
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "tab " + (St.ActiveTabKey == tab.Key ? "active" : null));
            // A non-empty Tip, such as the SQL of a query tab, is the hover text; otherwise the
            // title is.
            __builder.AddAttribute(42, "title", tab.Tip.Length > 0 ? tab.Tip : tab.Title);
            __builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.Activate(tab.Key)));
            // Right-click opens the shell's own tab menu; the preventDefault on the next line
            // suppresses the browser's menu.
            __builder.AddAttribute(44, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTabMenu(e, tab.Key)));
            __builder.AddEventPreventDefaultAttribute(45, "oncontextmenu", true);
            __builder.OpenElement(46, "span");
            __builder.AddAttribute(47, "class", "ti");
            __builder.AddContent(48, TabIcon(tab.Icon));
            __builder.CloseElement();
            __builder.OpenElement(49, "span");
            __builder.AddAttribute(50, "class", "tx");
            __builder.AddContent(51, tab.Title);
            __builder.CloseElement();
            __builder.AddMarkupContent(52, " ");
            __builder.OpenElement(53, "span");
            __builder.AddAttribute(54, "class", "tc");
            __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseTab(tab.Key)));
            // Stopping propagation keeps the tab's own onclick from activating a tab that is being
            // closed.
            __builder.AddEventStopPropagationAttribute(56, "onclick", true);
            __builder.AddMarkupContent(57, "×");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(58, " ");

        __builder.OpenElement(59, "div");
        __builder.AddAttribute(60, "class", "tb-right");
        __builder.OpenElement(61, "button");
        // Green as soon as at least one account session is Up.
        __builder.AddAttribute(62, "class", "rolepill " + (UpCount > 0 ? "green" : null));
        __builder.AddMarkupContent(63, "<span class=\"rdot\"></span>");
        __builder.AddContent(64, UpCount);
        __builder.AddContent(65, "/");
        __builder.AddContent(66, Tc.Accounts.Count);
        __builder.AddContent(67, " connected");
        __builder.CloseElement();
        __builder.AddMarkupContent(68, " ");
        __builder.OpenElement(69, "button");
        __builder.AddAttribute(70, "class", "iconbtn");
        __builder.AddAttribute(71, "title", "Add trading account");
        __builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTradingModal(null)));
        __builder.AddContent(73, Icons.Plus(16, null));
        __builder.CloseElement();
        __builder.AddMarkupContent(74, " <span class=\"tb-div\"></span> ");
        __builder.OpenElement(75, "button");
        __builder.AddAttribute(76, "class", "iconbtn " + (St.SidebarVisible ? "on" : null));
        // When AppState has hidden the sidebar because the window is too narrow, the tooltip says
        // so instead of offering a plain toggle.
        __builder.AddAttribute(77, "title", St.SidebarAutoCollapsed ? "Sidebar auto-collapsed — the window is too narrow for it and the view" : "Toggle sidebar");
        __builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.ToggleSidebar()));
        __builder.AddContent(79, Icons.PanelL(16, null));
        __builder.CloseElement();
        __builder.AddMarkupContent(80, " ");
        __builder.OpenElement(81, "button");
        __builder.AddAttribute(82, "class", "iconbtn " + (St.DockOpen ? "on" : null));
        __builder.AddAttribute(83, "title", "Toggle dock");
        __builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            // The dock flag lives in AppState, so Raise notifies its subscribers, including this
            // shell through OnChanged.
            St.DockOpen = !St.DockOpen;
            St.Raise();
        }));
        __builder.AddContent(85, Icons.PanelB(16, null));
        __builder.CloseElement();
        __builder.CloseElement();
        // The Windows caption buttons come in minimize, maximize, close order at the far right,
        // after the tab strip.
        if (Chrome.Chromeless && Chrome.IsWindows)
        {
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "tb-wincaps");
            __builder.OpenElement(88, "button");
            __builder.AddAttribute(89, "class", "wc wc-min");
            __builder.AddAttribute(90, "title", "Minimize");
            __builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chrome.Minimize()));
            __builder.AddMarkupContent(92, "─");
            __builder.CloseElement();
            __builder.AddMarkupContent(93, " ");
            __builder.OpenElement(94, "button");
            __builder.AddAttribute(95, "class", "wc wc-max");
            __builder.AddAttribute(96, "title", "Maximize");
            __builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chrome.ToggleMaximize()));
            __builder.AddMarkupContent(98, "▢");
            __builder.CloseElement();
            __builder.AddMarkupContent(99, " ");
            __builder.OpenElement(100, "button");
            __builder.AddAttribute(101, "class", "wc wc-close");
            __builder.AddAttribute(102, "title", "Close");
            __builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Chrome.Close()));
            __builder.AddMarkupContent(104, "✕");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(105, " ");

        // --- body: sidebar and main view ------------------------------------
        __builder.OpenElement(106, "div");
        __builder.AddAttribute(107, "class", "body");
        // The whole sidebar, splitter included, is left out while the sidebar is hidden.
        if (St.SidebarVisible)
        {
            __builder.OpenElement(108, "div");
            __builder.AddAttribute(109, "class", "sidebar");
            // Width and a flex basis with zero grow and shrink pin the sidebar to exactly the
            // effective width, so the main area takes the rest.
            __builder.AddAttribute(110, "style", "width:" + St.EffectiveSidebarWidth.ToString() + "px;flex:0 0 " + St.EffectiveSidebarWidth.ToString() + "px");
            __builder.OpenElement(111, "div");
            // The dragging class is set only while a resize is in progress.
            __builder.AddAttribute(112, "class", "side-resize " + (_sideResizing ? "dragging" : null));
            __builder.AddAttribute(113, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, StartSideResize));
            __builder.AddAttribute(114, "onpointermove", EventCallback.Factory.Create<PointerEventArgs>(this, OnSideResize));
            __builder.AddAttribute(115, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, EndSideResize));
            __builder.AddAttribute(116, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, EndSideResize));
            __builder.AddAttribute(117, "title", "Drag to resize");
            // The element reference is captured on each render so the pointer capture calls act on
            // the current handle.
            __builder.AddElementReferenceCapture(118, r => _sideHandle = r);
            __builder.CloseElement();
            __builder.AddMarkupContent(119, " ");

            __builder.OpenElement(120, "div");
            __builder.AddAttribute(121, "class", "side-head");
            __builder.OpenElement(122, "span");
            __builder.AddAttribute(123, "class", "t");
            // The heading follows the source: "Data" for the capture database, "HFT Trader" for
            // the accounts tree.
            __builder.AddContent(124, St.SidebarSource == SidebarSource.Data ? "Data" : "HFT Trader");
            __builder.CloseElement();
            __builder.AddMarkupContent(125, " ");
            __builder.OpenElement(126, "div");
            __builder.AddAttribute(127, "class", "srctoggle");
            __builder.AddAttribute(128, "title", "Toggle sidebar source");
            __builder.OpenElement(129, "button");
            __builder.AddAttribute(130, "class", St.SidebarSource == SidebarSource.Accounts ? "on" : null);
            __builder.AddAttribute(131, "title", "Accounts");
            __builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSource(SidebarSource.Accounts)));
            __builder.AddContent(133, Icons.Radio(14, null));
            __builder.CloseElement();
            __builder.AddMarkupContent(134, " ");
            __builder.OpenElement(135, "button");
            __builder.AddAttribute(136, "class", St.SidebarSource == SidebarSource.Data ? "on" : null);
            __builder.AddAttribute(137, "title", "Capture DB");
            __builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSource(SidebarSource.Data)));
            __builder.AddContent(139, Icons.Database(14, null));
            __builder.CloseElement();
            __builder.CloseElement();
            // The Data source offers a catalog refresh; the Accounts source offers an add-account
            // button in the same place.
            if (St.SidebarSource == SidebarSource.Data)
            {
                __builder.OpenElement(140, "button");
                __builder.AddAttribute(141, "class", "side-add db-refresh " + (_dbRefreshing ? "spin" : null));
                __builder.AddAttribute(142, "title", "Refresh schema & row counts");
                __builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshCatalog));
                __builder.AddContent(144, Icons.Refresh(14, null));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(145, "button");
                __builder.AddAttribute(146, "class", "side-add");
                __builder.AddAttribute(147, "title", "Add trading account");
                __builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTradingModal(null)));
                __builder.AddContent(149, "+");
                __builder.CloseElement();
            }
            __builder.CloseElement();

            if (St.SidebarSource == SidebarSource.Data)
            {
                __builder.OpenElement(150, "div");
                __builder.AddAttribute(151, "class", "tree");
                // With the capture store disabled, its initialization error is shown, or a fixed
                // note when there is none.
                if (!Duck.Enabled)
                {
                    __builder.OpenElement(152, "div");
                    __builder.AddAttribute(153, "class", "db-note");
                    __builder.AddContent(154, Duck.InitError ?? "capture store disabled");
                    __builder.CloseElement();
                }
                else
                {
                    // GroupBy keeps schemas in the order they first appear in the catalog and
                    // tables in catalog order within each schema.
                    foreach (var schema in _catalog.GroupBy(t => t.Schema))
                    {
                        __builder.OpenElement(155, "div");
                        __builder.AddAttribute(156, "class", "node");
                        __builder.OpenElement(157, "span");
                        __builder.AddAttribute(158, "class", "chev open");
                        __builder.AddContent(159, Icons.Chevron(12, null));
                        __builder.CloseElement();
                        __builder.OpenElement(160, "span");
                        __builder.AddAttribute(161, "class", "nicon");
                        __builder.AddAttribute(162, "style", "color:var(--acc-gold)");
                        __builder.AddContent(163, Icons.Database(14, null));
                        __builder.CloseElement();
                        __builder.AddMarkupContent(164, " ");
                        __builder.OpenElement(165, "span");
                        __builder.AddAttribute(166, "class", "nlabel");
                        __builder.AddContent(167, schema.Key);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(168, "<span class=\"ttype\">schema</span>");
                        __builder.CloseElement();
                        foreach (var table in schema)
                        {
                            __builder.OpenElement(169, "div");
                            __builder.AddAttribute(170, "class", "node indent-1");
                            __builder.AddAttribute(171, "title", "Open " + table.Name + " as a result tab");
                            // Clicking a table row runs its browse query and opens the result as a
                            // tab; see OpenTable.
                            __builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTable(table.Schema, table.Name)));
                            __builder.AddMarkupContent(173, "<span class=\"chev\"></span>");
                            __builder.OpenElement(174, "span");
                            __builder.AddAttribute(175, "class", "nicon");
                            __builder.AddAttribute(176, "style", "color:var(--acc-purple)");
                            __builder.AddContent(177, Icons.Table(14, null));
                            __builder.CloseElement();
                            __builder.AddMarkupContent(178, " ");
                            __builder.OpenElement(179, "span");
                            __builder.AddAttribute(180, "class", "nlabel");
                            __builder.AddContent(181, table.Name);
                            __builder.CloseElement();
                            __builder.OpenElement(182, "span");
                            __builder.AddAttribute(183, "class", "tcount");
                            // Row count as read at the last catalog refresh, not live.
                            __builder.AddContent(184, Fmt.N0(table.Rows));
                            __builder.CloseElement();
                            __builder.AddMarkupContent(185, " ");
                            __builder.OpenElement(186, "button");
                            __builder.AddAttribute(187, "class", "uact rowsql");
                            __builder.AddAttribute(188, "aria-label", "Load the SELECT for " + table.Name + " into the editor");
                            __builder.AddAttribute(189, "title", "Load the SELECT for " + table.Name + " into the editor — it does not run");
                            // Stops the click from reaching the row, which would also run the
                            // query; this button only loads the SQL into the editor.
                            __builder.AddEventStopPropagationAttribute(190, "onclick", true);
                            __builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadTableSql(table.Schema, table.Name)));
                            __builder.AddContent(192, Icons.Code(13, null));
                            __builder.CloseElement();
                            __builder.CloseElement();
                        }
                    }
                    // Also shown while the first refresh is still running, since the catalog is
                    // empty until it finishes.
                    if (_catalog.Count == 0)
                        __builder.AddMarkupContent(193, "<div class=\"db-note\">no tables yet</div>");
                }
                __builder.CloseElement();
                __builder.AddMarkupContent(194, " ");
                __builder.OpenElement(195, "div");
                __builder.AddAttribute(196, "class", "side-foot");
                // The footer shows connected or offline from Duck.Enabled alone; the file name
                // text is fixed.
                __builder.AddMarkupContent(197, "<span class=\"wdot\"></span> viitrader.duckdb · ");
                __builder.OpenElement(198, "b");
                __builder.AddAttribute(199, "class", Duck.Enabled ? "g" : null);
                __builder.AddContent(200, Duck.Enabled ? "connected" : "offline");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(201, "div");
                __builder.AddAttribute(202, "class", "tree");
                // Suppresses the browser context menu across the whole accounts tree.
                __builder.AddEventPreventDefaultAttribute(203, "oncontextmenu", true);
                __builder.OpenElement(204, "div");
                // Sel marks this node when its key is the active tab.
                __builder.AddAttribute(205, "class", "node " + Sel("overview"));
                __builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("overview", "grid", "Overview", "")));
                __builder.AddMarkupContent(207, "<span class=\"chev\"></span>");
                __builder.OpenElement(208, "span");
                __builder.AddAttribute(209, "class", "nicon");
                __builder.AddContent(210, Icons.Grid(15, null));
                __builder.CloseElement();
                __builder.AddMarkupContent(211, "<span class=\"nlabel\">Overview</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(212, " ");

                // The account tree raises add, add-for-type and edit events; all three open the
                // same modal with different arguments.
                __builder.OpenComponent<TradingAccountTree>(213);
                __builder.AddComponentParameter(214, "OnAdd", EventCallback.Factory.Create(this, () => OpenTradingModal(null)));
                __builder.AddComponentParameter(215, "OnAddFor", EventCallback.Factory.Create<string>(this, t => OpenTradingModal(null, t)));
                __builder.AddComponentParameter(216, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                __builder.CloseComponent();
                __builder.AddMarkupContent(217, " ");

                __builder.OpenElement(218, "div");
                __builder.AddAttribute(219, "class", "node " + Sel("mcp"));
                __builder.AddAttribute(220, "style", "margin-top:8px");
                __builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("mcp", "plug", "MCP", "")));
                __builder.AddMarkupContent(222, "<span class=\"chev\"></span>");
                __builder.OpenElement(223, "span");
                __builder.AddAttribute(224, "class", "nicon");
                __builder.AddContent(225, Icons.Plug(14, null));
                __builder.CloseElement();
                __builder.AddMarkupContent(226, "<span class=\"nlabel\">MCP</span> ");
                __builder.OpenElement(227, "span");
                __builder.AddAttribute(228, "class", "node-acts");
                __builder.OpenElement(229, "span");
                // McpDot gives the dot its colour class, and McpDotTitle explains it on hover.
                __builder.AddAttribute(230, "class", "sdot " + McpDot);
                __builder.AddAttribute(231, "title", McpDotTitle);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(232, " ");
                __builder.OpenElement(233, "div");
                __builder.AddAttribute(234, "class", "node " + Sel("settings"));
                __builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => St.OpenTab("settings", "gear", "Settings", "")));
                __builder.AddMarkupContent(236, "<span class=\"chev\"></span>");
                __builder.OpenElement(237, "span");
                __builder.AddAttribute(238, "class", "nicon");
                __builder.AddContent(239, Icons.Gear(14, null));
                __builder.CloseElement();
                __builder.AddMarkupContent(240, "<span class=\"nlabel\">Settings</span>");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.OpenElement(241, "div");
        __builder.AddAttribute(242, "class", "main");
        __builder.OpenElement(243, "div");
        __builder.AddAttribute(244, "class", "crumbs");
        __builder.AddMarkupContent(245, "<span>HFT Trader</span>");
        // Crumbs is re-run for each crumb to find the last one, which gets the cur class; an equal
        // text earlier in the trail is marked as well.
        foreach (var crumb in Crumbs())
        {
            __builder.AddMarkupContent(246, "<span class=\"sep\">›</span>");
            __builder.OpenElement(247, "span");
            __builder.AddAttribute(248, "class", crumb == Crumbs().Last() ? "cur" : null);
            __builder.AddContent(249, crumb);
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The active key is parsed once per render, and the result feeds RenderView through the
        // child fragment.
        var view = ParseTab(St.ActiveTabKey);
        __builder.OpenComponent<ReportingErrorBoundary>(250);
        __builder.AddComponentParameter(251, "Source", "Blazor.View");
        // The view is rendered inside the boundary, so an exception thrown by a view shows
        // ErrorContent instead of failing the whole shell.
        __builder.AddAttribute(252, "ChildContent", (RenderFragment)(b => RenderView(b, view)));
        __builder.AddAttribute(310, "ErrorContent", (RenderFragment<Exception>)(ex => b =>
        {
            b.OpenElement(311, "div");
            b.AddAttribute(312, "class", "view-error");
            b.AddMarkupContent(313, "<div class=\"view-error-title\">This view hit an error</div> ");
            b.OpenElement(314, "div");
            b.AddAttribute(315, "class", "view-error-msg");
            b.AddContent(316, ex.Message);
            b.CloseElement();
            b.AddMarkupContent(317, " ");
            b.OpenElement(318, "button");
            b.AddAttribute(319, "class", "view-error-btn");
            // Recover clears the boundary's error state and renders ChildContent again.
            b.AddAttribute(320, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _viewBoundary?.Recover()));
            b.AddContent(321, "Reload view");
            b.CloseElement();
            b.CloseElement();
        }));
        // Keying the boundary by the active tab makes Blazor build a new boundary and view on
        // every tab switch, so an error on one tab does not follow to the next and each view
        // starts fresh.
        __builder.SetKey(St.ActiveTabKey);
        __builder.AddComponentReferenceCapture(322, r => _viewBoundary = (ReportingErrorBoundary)r);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();

        // The dock is mounted only while open, so closing it disposes the component and whatever
        // state it holds.
        if (St.DockOpen)
        {
            __builder.OpenComponent<TradeDock>(323);
            __builder.CloseComponent();
        }
        __builder.OpenComponent<StatusBar>(324);
        __builder.CloseComponent();
        __builder.AddMarkupContent(325, " ");
        __builder.OpenComponent<CrashDialog>(326);
        __builder.CloseComponent();
        __builder.AddMarkupContent(327, " ");
        __builder.OpenComponent<CommandPalette>(328);
        __builder.CloseComponent();
        __builder.CloseElement();

        // The modal is rendered after the app container closes, as a sibling on top of the layout
        // rather than inside it.
        if (_tradingModalOpen)
        {
            __builder.OpenComponent<TradingAccountModal>(329);
            __builder.AddComponentParameter(330, "Account", _tradingModalAccount);
            __builder.AddComponentParameter(331, "PresetTypeName", _tradingModalPresetType);
            __builder.AddComponentParameter(332, "OnClose", EventCallback.Factory.Create(this, () =>
            {
                // All three modal fields are reset together, so the next open never sees a stale
                // account or preset type.
                _tradingModalOpen = false;
                _tradingModalAccount = null;
                _tradingModalPresetType = null;
                StateHasChanged();
            }));
            __builder.CloseComponent();
        }

        // --- tab context menu -----------------------------------------------
        if (_tabMenuKey != null)
        {
            // The flags are computed at render time and captured by the item handlers. With tabs
            // [overview, a, b], a menu on a gives index 1 and hasRight true, on b index 2 and
            // false. A key no longer in the list gives -1 and disables "Close to the Right".
            int index = St.Tabs.FindIndex(t => t.Key == _tabMenuKey);
            // Counts every entry in St.Tabs, including an overview entry the strip draws as the
            // workspace button.
            bool hasOthers = St.Tabs.Count > 1;
            bool hasRight = index >= 0 && index < St.Tabs.Count - 1;
            __builder.OpenElement(333, "div");
            // A full-screen scrim closes the menu on any left or right click outside it.
            __builder.AddAttribute(334, "class", "ctx-scrim");
            __builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTabMenu));
            __builder.AddAttribute(336, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, CloseTabMenu));
            __builder.AddEventPreventDefaultAttribute(337, "oncontextmenu", true);
            __builder.CloseElement();
            __builder.AddMarkupContent(338, " ");
            __builder.OpenElement(339, "div");
            __builder.AddAttribute(340, "class", "ctx-menu");
            // Invariant formatting keeps the decimal point a dot in the CSS, so 120.5 is not
            // written as "120,5" under a comma-decimal culture.
            __builder.AddAttribute(341, "style", "left:" + _tabMenuX.ToString(CultureInfo.InvariantCulture) + "px;top:" + _tabMenuY.ToString(CultureInfo.InvariantCulture) + "px");
            __builder.OpenElement(342, "div");
            __builder.AddAttribute(343, "class", "ctx-item");
            // Each item goes through TabMenu, which applies the action to the menu's key and then
            // closes the menu.
            __builder.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TabMenu(k => St.CloseTab(k))));
            __builder.AddContent(345, "Close");
            __builder.CloseElement();
            __builder.AddMarkupContent(346, " ");
            __builder.OpenElement(347, "div");
            // Disabled items stay visible with the off class, and their handlers do nothing.
            __builder.AddAttribute(348, "class", "ctx-item " + (hasOthers ? null : "off"));
            __builder.AddAttribute(349, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (hasOthers) TabMenu(k => St.CloseOtherTabs(k));
            }));
            __builder.AddContent(350, "Close Others");
            __builder.CloseElement();
            __builder.AddMarkupContent(351, " ");
            __builder.OpenElement(352, "div");
            __builder.AddAttribute(353, "class", "ctx-item " + (hasRight ? null : "off"));
            __builder.AddAttribute(354, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (hasRight) TabMenu(k => St.CloseTabsToRight(k));
            }));
            __builder.AddContent(355, "Close to the Right");
            __builder.CloseElement();
            __builder.AddMarkupContent(356, " <div class=\"ctx-sep\"></div> ");
            __builder.OpenElement(357, "div");
            __builder.AddAttribute(358, "class", "ctx-item");
            // Close All ignores the key, but still goes through TabMenu so the menu closes.
            __builder.AddAttribute(359, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TabMenu(_ => St.CloseAllTabs())));
            __builder.AddContent(360, "Close All");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Maps a parsed view to its component; account views get the parsed id, while symbol,
    /// connector and query views read their extra part again from the active key. A view name with
    /// no case, such as an unknown acct-* leaf, renders nothing inside the boundary.
    /// </summary>
    private void RenderView(RenderTreeBuilder b, (string View, long AccountId) view)
    {
        switch (view.View)
        {
            case "overview":
                b.OpenComponent<OverviewView>(253);
                b.AddComponentParameter(254, "OnAdd", EventCallback.Factory.Create(this, () => OpenTradingModal(null)));
                b.AddComponentParameter(255, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                b.CloseComponent();
                break;
            case "mcp":
                b.OpenComponent<McpView>(256);
                b.CloseComponent();
                break;
            case "settings":
                b.OpenComponent<SettingsView>(257);
                b.CloseComponent();
                break;
            case "symbolmap":
                b.OpenComponent<SymbolMapView>(258);
                b.CloseComponent();
                break;
            case "mapplay":
                b.OpenComponent<SymbolMappingPlaygroundView>(259);
                b.CloseComponent();
                break;
            case "acct-overview":
                b.OpenComponent<SessionOverviewView>(260);
                b.AddComponentParameter(261, "AccountId", view.AccountId);
                b.AddComponentParameter(262, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                b.CloseComponent();
                break;
            case "acct-symbols":
                b.OpenComponent<SymbolsView>(263);
                b.AddComponentParameter(264, "AccountId", view.AccountId);
                b.CloseComponent();
                break;
            case "acct-quotes":
                b.OpenComponent<QuotesView>(265);
                b.AddComponentParameter(266, "AccountId", view.AccountId);
                b.CloseComponent();
                break;
            case "acct-books":
                b.OpenComponent<OrderBooksView>(267);
                b.AddComponentParameter(268, "AccountId", view.AccountId);
                b.CloseComponent();
                break;
            case "ob":
                b.OpenComponent<OrderBookView>(269);
                b.AddComponentParameter(270, "AccountId", view.AccountId);
                // Order book keys resolve their symbol through TreeNodes.SymbolOfBookTab, not
                // through TabSymbol as the chart and stored-data keys do.
                b.AddComponentParameter(271, "SymbolKey", TreeNodes.SymbolOfBookTab(St.ActiveTabKey));
                b.CloseComponent();
                break;
            case "acct-markethistory":
                b.OpenComponent<MarketHistoryView>(272);
                b.AddComponentParameter(273, "AccountId", view.AccountId);
                b.CloseComponent();
                break;
            case "acct-logs":
                b.OpenComponent<AccountLogsView>(274);
                b.AddComponentParameter(275, "AccountId", view.AccountId);
                b.CloseComponent();
                break;
            case "acct-positions":
                // Positions, orders, new order and history share TradingView and differ only in
                // the Page string.
                b.OpenComponent<TradingView>(276);
                b.AddComponentParameter(277, "AccountId", view.AccountId);
                b.AddComponentParameter(278, "Page", "positions");
                b.AddComponentParameter(279, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                b.CloseComponent();
                break;
            case "acct-orders":
                b.OpenComponent<TradingView>(280);
                b.AddComponentParameter(281, "AccountId", view.AccountId);
                b.AddComponentParameter(282, "Page", "orders");
                b.AddComponentParameter(283, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                b.CloseComponent();
                break;
            case "acct-neworder":
                b.OpenComponent<TradingView>(284);
                b.AddComponentParameter(285, "AccountId", view.AccountId);
                b.AddComponentParameter(286, "Page", "neworder");
                b.AddComponentParameter(287, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                b.CloseComponent();
                break;
            case "acct-history":
                b.OpenComponent<TradingView>(288);
                b.AddComponentParameter(289, "AccountId", view.AccountId);
                b.AddComponentParameter(290, "Page", "history");
                b.AddComponentParameter(291, "OnEdit", EventCallback.Factory.Create<TCAccountRecord>(this, a => OpenTradingModal(a)));
                b.CloseComponent();
                break;
            case "acct-metrics":
                b.OpenComponent<MelroroRatesView>(292);
                b.AddComponentParameter(293, "AccountId", view.AccountId);
                b.CloseComponent();
                break;
            case "metrics":
                b.OpenComponent<MelroroRatesView>(294);
                // The global metrics view passes account id 0, the same MelroroRatesView used per
                // account.
                b.AddComponentParameter(295, "AccountId", 0L);
                b.CloseComponent();
                break;
            case "sc":
                b.OpenComponent<SymbolChartView>(296);
                b.AddComponentParameter(297, "AccountId", view.AccountId);
                b.AddComponentParameter(298, "Symbol", TabSymbol(St.ActiveTabKey));
                b.CloseComponent();
                break;
            case "sd":
                b.OpenComponent<StoredDataView>(299);
                b.AddComponentParameter(300, "AccountId", view.AccountId);
                b.AddComponentParameter(301, "SymbolKey", TabSymbol(St.ActiveTabKey));
                b.CloseComponent();
                break;
            case "q":
                b.OpenComponent<QueryResultView>(302);
                // The whole key is passed, because it identifies the QueryTabs entry holding the
                // SQL and result.
                b.AddComponentParameter(303, "TabKey", St.ActiveTabKey);
                b.CloseComponent();
                break;
            case "cx":
                b.OpenComponent<ConnectorReadmeView>(304);
                // For "cx:Foo" the view gets "Foo"; see TabConnectorType.
                b.AddComponentParameter(305, "TypeName", TabConnectorType(St.ActiveTabKey));
                b.CloseComponent();
                break;
            case "tt-schema":
                b.OpenComponent<ConnectorSchemaView>(306);
                // Both connector type pages get the type name from TreeNodes.TypeOfTab on the
                // active key.
                b.AddComponentParameter(307, "TypeName", TreeNodes.TypeOfTab(St.ActiveTabKey));
                b.CloseComponent();
                break;
            case "tt-features":
                b.OpenComponent<ConnectorFeaturesView>(308);
                b.AddComponentParameter(309, "TypeName", TreeNodes.TypeOfTab(St.ActiveTabKey));
                b.CloseComponent();
                break;
        }
    }

    // --- tab context menu ----------------------------------------------------
    private void OpenTabMenu(MouseEventArgs e, string key)
    {
        // Only the fields change; the event callback re-renders the shell after the handler
        // returns, and that render opens the menu.
        _tabMenuKey = key;
        _tabMenuX = e.ClientX;
        _tabMenuY = e.ClientY;
    }

    private void CloseTabMenu() => _tabMenuKey = null;

    private void TabMenu(Action<string> action)
    {
        // The key is copied before the action runs, and the menu is cleared even when it was
        // already null.
        var key = _tabMenuKey;
        if (key != null) action(key);
        _tabMenuKey = null;
    }

    // --- capture database source -------------------------------------------
    private void SetSource(SidebarSource src)
    {
        // The source is kept in AppState so other subscribers see it, and Raise notifies them.
        St.SidebarSource = src;
        St.Raise();
        // The catalog is fetched only the first time Data is chosen with an empty catalog; later
        // switches reuse it until the refresh button is pressed. The task is not awaited.
        if (src == SidebarSource.Data && _catalog.Count == 0) _ = RefreshCatalog();
    }

    private async Task RefreshCatalog()
    {
        // A second click while a refresh runs is ignored.
        if (_dbRefreshing) return;
        _dbRefreshing = true;
        // Renders once before the await so the spinner shows for the whole fetch.
        StateHasChanged();
        try
        {
            // Duck.Catalog runs on a worker thread so the UI is not blocked; any failure leaves an
            // empty catalog, and the tree then shows "no tables yet".
            try { _catalog = await Task.Run(() => Duck.Catalog()); }
            catch { _catalog = new List<DuckDbSink.DbTable>(); }
        }
        finally
        {
            // The guard is cleared in finally, so a failed refresh does not block later ones.
            _dbRefreshing = false;
            // Re-rendering goes through InvokeAsync so the final render runs on the component's
            // dispatcher.
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task OpenTable(string schema, string table)
    {
        // Builds the browse SELECT for the table off the UI thread; a null result means there is
        // nothing to open.
        var sql = await Task.Run(() => Duck.BrowseSql(schema, table));
        if (sql == null) return;
        // The row cap is read before Task.Run so the worker uses the value current at the click.
        var cap = St.SqlRowCap;
        var result = await Task.Run(() => Duck.Query(sql, cap));
        // QueryTabs keeps the SQL and result under a new key; the strip tab then opens under that
        // key with the table icon and the SQL as its tip.
        var tab = Tabs.Open(sql, result, table);
        St.OpenTab(tab.Key, "table", tab.Title, sql);
    }

    private async Task LoadTableSql(string schema, string table)
    {
        // Same SQL as OpenTable, but it is only handed to the editor through AppState and not run.
        var sql = await Task.Run(() => Duck.BrowseSql(schema, table));
        if (sql == null) return;
        St.LoadSqlIntoEditor(sql);
    }

    /// <summary>Called from script when the viewport size changes.</summary>
    [JSInvokable]
    public void OnViewportChanged(int width, int height)
    {
        // SetViewport reports whether anything changed, so repeated identical sizes from script do
        // not re-render. InvokeAsync is used because script calls arrive outside a render.
        if (St.SetViewport(width, height)) InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Script interop is available only after the component has rendered, so observation starts
        // once, on the first render.
        if (!firstRender) return;
        // Kept in a field so the same reference stays valid for script callbacks until Dispose
        // releases it.
        _self = DotNetObjectReference.Create(this);
        try { await Js.InvokeVoidAsync("hfttrader.observeViewport", _self); }
        catch { /* viewport lookup is best-effort */ }
    }

    // --- sidebar splitter: drag the seam to resize -----------------------
    private async Task StartSideResize(PointerEventArgs e)
    {
        // Start of a drag: remember pointer X and the width on screen, then ask script to capture
        // the pointer on the handle so move events keep arriving when the pointer leaves it.
        _sideResizing = true;
        _sideStartX = e.ClientX;
        _sideStartW = St.EffectiveSidebarWidth; // the width on screen, clamped
        // Capture failures are ignored; the drag still works while the pointer stays over the
        // handle.
        try { await Js.InvokeVoidAsync("hfttrader.capturePointer", _sideHandle, e.PointerId); }
        catch { }
    }
    private void OnSideResize(PointerEventArgs e)
    {
        if (!_sideResizing) return;
        // New width equals start width plus rounded pointer travel, clamped by ShellLayout for the
        // viewport. From 260 with a move of +40.4 the request is 300, before clamping.
        int w = ShellLayout.SidebarWidthFor(St.ViewportWidth, _sideStartW + (int)Math.Round(e.ClientX - _sideStartX));
        // Moves that do not change the clamped width skip the render.
        if (w == St.SidebarWidth) return;
        St.SidebarWidth = w;   // direct layout feedback during the drag…
        StateHasChanged();     // …without a durable write on every pixel
    }
    private async Task EndSideResize(PointerEventArgs e)
    {
        // Pointer up and cancel both end here; the guard makes the second of them a no-op.
        if (!_sideResizing) return;
        _sideResizing = false;
        try { await Js.InvokeVoidAsync("hfttrader.releasePointer", _sideHandle, e.PointerId); }
        catch { }
        St.Raise();            // commit (and persist) the final width once
    }

    /// <summary>
    /// Null _mcp makes the switch input null, which falls to the empty class.
    /// </summary>
    private string McpDot => _mcp?.State switch
    {
        McpServerState.Listening => "up",
        McpServerState.Starting => "busy",
        McpServerState.Error => "bad",
        _ => "",
    };

    /// <summary>
    /// Listening shows the URL, Error shows the detail text, and any other state reads as off.
    /// </summary>
    private string McpDotTitle => _mcp == null ? "MCP" : _mcp.State switch
    {
        McpServerState.Listening => $"MCP server listening on {_mcp.Url}",
        McpServerState.Error => $"MCP server error: {_mcp.StateDetail}",
        McpServerState.Starting => "MCP server starting",
        _ => "MCP server off",
    };

    private void OnMcpChanged()
    {
        // Only real state changes re-render; a Starting event while already Starting is dropped. A
        // null _mcp returns at once.
        if (_mcp == null || _mcp.State == _mcpSeen) return;
        _mcpSeen = _mcp.State;
        OnChanged();
    }

    /// <summary>
    /// Subscriptions made here are removed in Dispose; all three handlers marshal back to the
    /// dispatcher.
    /// </summary>
    protected override void OnInitialized()
    {
        Tc.Changed += OnChanged;
        St.Changed += OnChanged;
        // The MCP host is optional; without it the shell simply shows no MCP server.
        _mcp = Services.GetService(typeof(McpControl)) as McpControl;
        // The starting state is recorded first, so the first notification counts as a change only
        // if the state really moved.
        if (_mcp != null)
        {
            _mcpSeen = _mcp.State;
            _mcp.Changed += OnMcpChanged;
        }
        // When the app starts with the Data source selected, the catalog loads at once instead of
        // waiting for a source switch.
        if (St.SidebarSource == SidebarSource.Data) _ = RefreshCatalog();
    }

    /// <summary>
    /// Store events may be raised from any thread, so the re-render is queued through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Returns null for inactive nodes, which turns into no extra class when appended after "node
    /// ".
    /// </summary>
    private string Sel(string key) => St.ActiveTabKey == key ? "sel" : null;

    /// <summary>
    /// Strips the "cx:" prefix: "cx:Foo" gives "Foo", "cx:" gives an empty string, and any other
    /// key gives an empty string.
    /// </summary>
    private static string TabConnectorType(string key) =>
        key.StartsWith("cx:", StringComparison.Ordinal) ? key[3..] : "";

    private void OpenTradingModal(TCAccountRecord? a, string? presetType = null)
    {
        _tradingModalAccount = a;
        _tradingModalPresetType = presetType;
        _tradingModalOpen = true;
        // Called from event callbacks and child component callbacks alike, so it renders
        // explicitly.
        StateHasChanged();
    }

    private static string TabSymbol(string key)
    {
        // A limit of three keeps every later colon in the symbol: "sc:12:AB:C" gives "AB:C", and
        // "sc:12" has two parts and gives an empty string.
        var p = key.Split(':', 3);
        return p is { Length: 3 } ? p[2] : "";
    }

    /// <summary>
    /// Checks run in a fixed order: fixed single-word keys, query and connector prefixes,
    /// connector-type leaves, then the keyed prefixes. "acct:7:quotes" gives ("acct-quotes", 7),
    /// and any key that matches nothing falls back to the overview.
    /// </summary>
    private (string View, long AccountId) ParseTab(string key)
    {
        // These views take no account, so the id is 0.
        if (key is "overview" or "settings" or "mcp" or "symbolmap" or "mapplay" or "metrics") return (key, 0);
        var p = key.Split(':');
        // Query and connector keys are caught here, so they never reach TreeNodes.LeafOfTab.
        if (key.StartsWith("q:", StringComparison.Ordinal)) return ("q", 0);
        if (key.StartsWith("cx:", StringComparison.Ordinal)) return ("cx", 0);
        var leaf = TreeNodes.LeafOfTab(key);
        // A leaf of schema or features maps to the tt-schema or tt-features view with no account.
        if (leaf == "schema" || leaf == "features") return ("tt-" + TreeNodes.LeafOfTab(key), 0);
        // A chart key needs three or more parts and a numeric account id, as in "sc:12:SYM". Extra
        // colons belong to the symbol.
        if (p.Length >= 3 && p[0] == "sc" && long.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var cid))
            return ("sc", cid);
        // Order book keys follow the same sc rule: three or more parts with a numeric id.
        if (p.Length >= 3 && p[0] == "ob" && long.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var oid))
            return ("ob", oid);
        if (p.Length >= 3 && p[0] == "sd" && long.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var sid))
            return ("sd", sid);
        // Account keys need exactly three parts: "acct:7:x:y" has four and falls through to the
        // overview.
        if (p.Length == 3 && p[0] == "acct" && long.TryParse(p[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var aid))
            return ("acct-" + p[2], aid);
        // Malformed keys, including a non-numeric account id, show the overview rather than
        // failing.
        return ("overview", 0);
    }

    private void CloseTab(string key)
    {
        // A query tab also drops its QueryTabs entry before AppState removes the strip tab.
        if (key.StartsWith("q:", StringComparison.Ordinal)) Tabs.Close(key);
        St.CloseTab(key);
    }

    private IEnumerable<string> Crumbs()
    {
        // Derived from the same parse as the view, so the trail always describes what RenderView
        // shows.
        var (view, aid) = ParseTab(St.ActiveTabKey);
        switch (view)
        {
            case "overview": yield return "Overview"; break;
            case "settings": yield return "Settings"; break;
            case "mcp": yield return "MCP"; break;
            case "metrics": yield return "MELRORO"; yield return "Metrics"; break;
            case "symbolmap": yield return "MELRORO"; yield return "Symbols Map"; yield return "ISMIDs"; break;
            case "mapplay": yield return "MELRORO"; yield return "Symbols Map"; yield return "Symbol Mapping Playground"; break;
            case "tt-schema":
            case "tt-features":
                yield return "MELRORO";
                yield return "Trading Account Types";
                // The adapter's display name is used when one is found; otherwise the raw type
                // name from the key is shown.
                yield return HFTTrader.Core.Services.TcAccountStore.AdapterType(TreeNodes.TypeOfTab(St.ActiveTabKey))?.DisplayName
                             ?? TreeNodes.TypeOfTab(St.ActiveTabKey);
                yield return view == "tt-schema" ? "Schema" : "Features";
                break;
            case "q":
                // A query tab whose QueryTabs entry is gone shows "Query".
                yield return "Data"; yield return Tabs.Get(St.ActiveTabKey)?.Title ?? "Query";
                break;
            case "cx":
                yield return "MELRORO"; yield return "Trading Account Types";
                // With no adapter for the type, this crumb reads "Documentation", the same as the
                // one after it.
                yield return HFTTrader.Core.Services.TcAccountStore.AdapterType(TabConnectorType(St.ActiveTabKey))?.DisplayName ?? "Documentation";
                yield return "Documentation";
                break;
            case "sc":
                // Account crumbs start with the account name from TcAccountStore for the parsed
                // id.
                yield return Tc.NameOf(aid);
                yield return TabSymbol(St.ActiveTabKey) + " · Chart";
                break;
            case "ob":
                yield return Tc.NameOf(aid);
                yield return "Order Books";
                yield return TreeNodes.SymbolOfBookTab(St.ActiveTabKey) + " · Order Book";
                break;
            case "sd":
                yield return Tc.NameOf(aid);
                yield return "Market History";
                yield return TabSymbol(St.ActiveTabKey) + " · Stored data";
                break;
            default:
                // Covers every acct-* view and any other parsed name; an unknown leaf reads
                // "Overview".
                yield return Tc.NameOf(aid);
                yield return view switch
                {
                    "acct-symbols" => "Symbols",
                    "acct-quotes" => "Live Quotes",
                    "acct-books" => "Order Books",
                    "acct-logs" => "Logs",
                    "acct-markethistory" => "Market History",
                    "acct-metrics" => "Metrics",
                    "acct-positions" => "Trading › Positions",
                    "acct-orders" => "Trading › Order Flow",
                    "acct-neworder" => "Trading › New Order",
                    "acct-history" => "Trading › History",
                    _ => "Overview"
                };
                break;
        }
    }

    /// <summary>
    /// Maps the icon names stored on tabs to glyphs; any unknown name, including "grid", gets the
    /// grid icon.
    /// </summary>
    private MarkupString TabIcon(string icon) => icon switch
    {
        "dollar" => Icons.Dollar(14, null),
        "activity" => Icons.Activity(14, null),
        "scroll" => Icons.Scroll(14, null),
        "chart" => Icons.Book(13, null),
        "gear" => Icons.Gear(14, null),
        "plug" => Icons.Plug(14, null),
        "plus" => Icons.Plus(14, null),
        "database" => Icons.Database(14, null),
        "info" => Icons.Info(14, null),
        "table" => Icons.Table(14, null),
        "readme" => Icons.Book(14, null),
        "list" => Icons.List(14, null),
        "ticket" => Icons.Ticket(14, null),
        "layers" => Icons.Layers(14, null),
        _ => Icons.Grid(14, null),
    };

    /// <summary>
    /// Unhooks from the long-lived stores so they no longer call into this disposed component, and
    /// releases the script reference.
    /// </summary>
    public void Dispose()
    {
        Tc.Changed -= OnChanged;
        St.Changed -= OnChanged;
        if (_mcp != null) _mcp.Changed -= OnMcpChanged;
        _self?.Dispose();
    }
}
