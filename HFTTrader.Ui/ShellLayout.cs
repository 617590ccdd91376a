using System.Collections.Concurrent;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using LightweightCharts.Blazor;
using MELRORO;

namespace HFTTrader.Ui;

/// <summary>
/// TradingCore-patterned layout metrics, the dense data rail numbers formatter, and the tree
/// folder drag / in-folder menu mappings. Pure and testable — the razor + JS do the wiring.
/// </summary>
public static class ShellLayout
{
    /// <summary>
    /// Bounds used by ClampSidebar and SidebarWidthFor; MainMin + SidebarMin = 790 is the
    /// auto-collapse threshold.
    /// </summary>
    public const int SidebarMin = 230;
    public const int SidebarMax = 520;
    public const int SidebarDefault = 300;

    /// <summary>The shell gives Main up to minmax(560px, 1fr): the depth rail (and the quotes grid
    /// beyond its minimum) is the part that yields; the main column always keeps its 560px floor.</summary>
    public const int MainMin = 560;

    /// <summary>Depth rail widths straight from TradingCore global.css ("reduced ladder
    /// 24px 84px 92px 68px 92px • 68px 92px 84px 24px"): xl 380 / lg 320 / <=1000 280.</summary>
    public const int DepthRailDefault = 380;
    /// <summary>
    /// Mid and Min rail widths apply at Main widths of 1001–1180 and 1000 or less, as picked by
    /// DepthRailWidthFor.
    /// </summary>
    public const int DepthRailMid = 320;
    public const int DepthRailMin = 280;
    /// <summary>Quotes grid: 10 tracks (24/56/78/55/20 + 4×48 gaps) + 20 px borders ≈ 786 px keeps
    /// every column (DEST included) visible; below that the grid scrolls horizontally (x sticky)
    /// instead of clipping, and the inner .try-scroll carries the bottom extent.</summary>
    public const int QuotesGridMin = 786;
    /// <summary>
    /// Dock height bounds for ClampDockHeight; DockMax applies only when the viewport leaves more
    /// than 820 + ChromeHeight.
    /// </summary>
    public const int DockMin = 140;
    public const int DockMax = 820;
    public const int DockDefault = 300;
    /// <summary>Height the dock must leave above it: shell header (48) + dock heading + min grid.</summary>
    public const int ChromeHeight = 240;

    /// <summary>Depth-rail width for a given Main content width: 380 px only above the 1180 px
    /// TradingCore breakpoint, 320 px down to 1000, 280 below (then or past the QuotesGridMin
    /// floor scrolling takes over). An unknown width (0) keeps the comfortable default.</summary>
    public static int DepthRailWidthFor(int mainWidth) =>
        mainWidth <= 0 ? DepthRailDefault :
        mainWidth > 1180 ? DepthRailDefault :
        mainWidth > 1000 ? DepthRailMid :
        DepthRailMin;

    /// <summary>The quotes grid's own track width: Main minus the depth rail at its current
    /// breakpoint. 0 when the width is unknown yet — don't scroll until a layout pass has
    /// measured it.</summary>
    public static int QuotesGridWidthFor(int mainWidth) =>
        mainWidth > 0 ? Math.Max(0, mainWidth - DepthRailWidthFor(mainWidth)) : 0;

    /// <summary>True when the quotes grid is narrower than its 10 columns + 4 gaps at the current
    /// Main width (or below it): the grid scrolls horizontally and the DEST column shifts off
    /// camera — the sidebar auto-collapse and the dock's own guard exist for exactly this.</summary>
    public static bool QuotesGridScrolls(int mainWidth)
        => mainWidth > 0 && QuotesGridWidthFor(mainWidth) < QuotesGridMin;

    /// <summary>Sidebar width clamped to 230–520px; an unset width (0 or less) takes the 300px default.</summary>
    public static int ClampSidebar(int width)
        => Math.Clamp(width <= 0 ? SidebarDefault : width, SidebarMin, SidebarMax);

    /// <summary>The sidebar width that fits Main's 560px floor: the clamp, then shrunk to
    /// `viewport − floor` when the viewport won't leave the floor plus the sidebar its 230px
    /// minimum (catch-all for anything the per-breakpoint guards don't express). Above the
    /// floor exactly, the minimum still gets its 230px; an unknown viewport (0) just clamps.</summary>
    public static int SidebarWidthFor(int viewportWidth, int desired)
    {
        // Clamp first so a zero or oversized request is normalised before the viewport cap. For
        // example, desired 600 on a 1000 px viewport clamps to 520, then Min(520, Max(230, 440))
        // gives 440.
        var clamped = ClampSidebar(desired);
        // The Max with SidebarMin keeps the result at 230 or more even when the viewport leaves
        // less, so Main can drop below its floor; ShouldAutoCollapseSidebar covers that case.
        return viewportWidth <= 0
            ? clamped
            : Math.Min(clamped, Math.Max(SidebarMin, viewportWidth - MainMin));
    }

    /// <summary>True when the persisted 300px grid can only honor the Main floor by shrinking
    /// the sidebar (viewport below 790px): the explorer auto-collapses instead of shipping a
    /// broken layout.</summary>
    public static bool ShouldAutoCollapseSidebar(int viewportWidth)
        => viewportWidth > 0 && viewportWidth < MainMin + SidebarMin;

    /// <summary>What the sidebar restores to on expand: the shrunk width while the viewport is
    /// still measured small, else the persisted, clamped width.</summary>
    public static int RestoreSidebarWidth(int persisted, int viewportWidth)
        => SidebarWidthFor(viewportWidth, persisted);

    /// <summary>Clamped dock height, with an optional upper bound: an unknown viewport (0) keeps
    /// the plain 140–820 clamp, a known one bounds the max to the viewport so the grid keeps its
    /// ChromeHeight above the dock and the resize grip stays on-screen. The bound never drops
    /// below DockMin.</summary>
    public static int ClampDockHeight(int height, int viewportHeight = 0)
    {
        // Zero or negative heights mean unset and take the 300 px default before clamping.
        var desired = height <= 0 ? DockDefault : height;
        int hi = viewportHeight <= 0
            ? DockMax
            : Math.Min(DockMax, Math.Max(DockMin, viewportHeight - ChromeHeight));
        // hi is never below DockMin, so Math.Clamp cannot throw on min > max. For example, a 900
        // px viewport gives hi = 660, and a 700 px request clamps to 660.
        return Math.Clamp(desired, DockMin, hi);
    }
}

/// <summary>What a tree drag is carrying, and where it lands. Account rows move and reorder;
/// folder rows only reorder among folders. The two held-modifier effects the design bakes in —
/// "Between" (drop before) and "Move out" (fold to top level) — arrive as OS modifier keys
/// because WebView2 exposes no in-drag modifier state. Pure and tested; the JS measures rows.</summary>
public static class TreeDrag
{
    /// <summary>CSS height of one tree row (.tree-row, min-height 23px in tree.css).</summary>
    public const double RowHeight = 23;

    /// <summary>Toast for a folder dropped on a folder — folders never nest; dropping a folder
    /// onto an account (or the blank bottom space) moves the account out to top level instead.</summary>
    public const string NoNesting = "Folders don't nest — drop between folders to reorder";

    /// <summary>The drop a (nest-capable) folder row makes for its kind and pointer height. `Into`
    /// only moves an account (a folder dropped on a folder isn't a move); folders reorder, never
    /// nest; kinds absent from the tree (symbols, docs) drop nothing.</summary>
    public static DropMode OnFolder(DragKind kind, double offsetY) => kind switch
    {
        DragKind.Account => DropMode.Into,
        DragKind.Folder => Half(offsetY),
        _ => DropMode.None,
    };

    /// <summary>The drop an account row makes: its upper half reads "put it before this account",
    /// its lower half "put it after this account". Only an account drag can land on one.</summary>
    public static DropMode OnAccount(DragKind kind, double offsetY) =>
        kind == DragKind.Account ? Half(offsetY) : DropMode.None;

    /// <summary>The blank space below every row = "Move out": an account lands at top level, at
    /// the END of the traversal like "in folder Top level" (the design's fill_under); folders
    /// have nothing to drop there.</summary>
    public static DropMode OnTopLevel(DragKind kind) =>
        kind == DragKind.Account ? DropMode.Into : DropMode.None;

    /// <summary>Upper half of a row reads as Before, the lower half as After (height/2 is the
    /// precise `Before` boundary; `After` runs through height).</summary>
    private static DropMode Half(double offsetY) => offsetY < RowHeight / 2 ? DropMode.Before : DropMode.After;

    /// <summary>Where a dragged id lands in the target list (to pass to MoveFolder / MoveAccount):
    /// the same list, the dragged id removed, and re-inserted before/After the hovered row. A
    /// hovered row that isn't in the list appends at the end.</summary>
    public static int IndexFor(System.Collections.Generic.IReadOnlyList<string> ordered, string draggedId, string targetId, DropMode mode)
    {
        // Removing the dragged id first makes the index valid for the list after the move. In
        // [a,b,c], dragging a "After" c yields rest [b,c], i = 1, so the result is 2.
        var rest = ordered.Where(id => id != draggedId).ToList();
        var i = rest.IndexOf(targetId);
        // A target missing from the list, or equal to the dragged id itself, appends at the end.
        if (i < 0) return rest.Count;
        // Any mode other than Before, including Into and None, inserts after the target.
        return mode == DropMode.Before ? i : i + 1;
    }
}

/// <summary>The tree's right-click vocabulary, mirrored from the design's
/// `TreeMenuItem = {id, label, disabled?, separator?, on?}` prop by prop. Names beat placement
/// math: the item list defines what is offered, and Height() measures from these same values.</summary>
public sealed record TreeMenuItem(
    string Id,
    string Label = "",
    bool Enabled = true,
    bool Separator = false,
    bool Checked = false,
    string? Key = null,
    string? Arg = null)
{
    /// <summary>A standalone divider; drawn with its own id so the razor loop needs no branch.</summary>
    public static TreeMenuItem Sep => new("-", Separator: true);
}

/// <summary>Renderer-safe contextual menu geometry and option sets that mirror the design's
/// folderTreeMenu (menus.jsx): 210px wide, 27px rows and a 6px edge margin.</summary>
public static class TreeMenu
{
    /// <summary>.ctx-menu width: min-width 210 in the design.</summary>
    public const int Width = 210;
    /// <summary>.ctx-item height (including 1px vertical margins).</summary>
    public const int ItemHeight = 27;
    /// <summary>.ctx-sep height (top+bottom margins around the 1px rule).</summary>
    public const int SepHeight = 9;
    /// <summary>Vertical padding of the .ctx-menu surface (5px top + bottom).</summary>
    public const int PadY = 10;
    /// <summary>The design's viewport margin; viewport.y = 6 is the vertical minimum literally.</summary>
    public const int Margin = 6;
    /// <summary>A menu taller than fits grows its own .ctx-menu-viewport (scrollable), 420px tall.</summary>
    public const int MaxHeight = 420;

    /// <summary>Rendered height of a menu at these rows: padding + rows + separators, capped at the
    /// viewport height — overflow scrolls inside a 420px .ctx-menu-viewport.</summary>
    public static int Height(System.Collections.Generic.IReadOnlyList<TreeMenuItem> items)
    {
        // Start with the surface padding; three items plus one separator give 10 + 3·27 + 9 = 100.
        var h = PadY;
        foreach (var item in items) h += item.Separator ? SepHeight : ItemHeight;
        // The cap matches the scrollable viewport height, so Place positions the visible box
        // rather than the full content.
        return Math.Min(h, MaxHeight);
    }

    /// <summary>Topleft corner at the design's anchorFor(e) rule: 6px edge margin both ways, shifted
    /// to the other side of the pointer on overflow, horizontally and vertically, then clamped so
    /// the menu stays on-screen. An unknown viewport size (0) never shifts.</summary>
    public static (int X, int Y) Place(double x, double y, int height, int vw, int vh)
    {
        // An unknown viewport is synthesised to fit exactly, so the overflow tests below never
        // flip the menu.
        if (vw <= 0) vw = (int)x + Width + Margin;
        if (vh <= 0) vh = (int)y + height + Margin;

        var left = (int)Math.Round(x);
        // When the right edge overflows, flip the menu so its right side sits at the pointer.
        if (left + Width + Margin > vw) left = (int)Math.Round(x) - Width;
        // The inner Max keeps the upper bound at Margin or more, so Clamp stays valid on viewports
        // narrower than the menu. In that case the menu pins to the 6 px margin.
        left = Math.Clamp(left, Margin, Math.Max(Margin, vw - Width - Margin));

        var top = (int)Math.Round(y);
        // Same flip vertically: the menu opens upward so its bottom sits at the pointer.
        if (top + height + Margin > vh) top = (int)Math.Round(y) - height;
        // As above, the inner Max keeps Clamp's bounds ordered when the menu is taller than the
        // viewport.
        top = Math.Clamp(top, Margin, Math.Max(Margin, vh - height - Margin));

        // The result is rounded to whole pixels, with both coordinates at least Margin.
        return (left, top);
    }

    /// <summary>Blank tree space: New Folder and Add Trading Account.</summary>
    public static List<TreeMenuItem> Branch() => new()
    {
        new("new-folder", "New Folder"),
        TreeMenuItem.Sep,
        new("add-account", "Add Trading Account…"),
    };

    /// <summary>The design's folder values (menus.jsx folderTreeMenu): bulk Start/Stop · Rename (F2)
    /// · New Folder · Move Up/Down from the folder's position · Delete Folder (⌫).</summary>
    public static List<TreeMenuItem> Folder(bool isFirst, bool isLast, int running = 0, int stopped = 0) => new()
    {
        // The bulk act on the folder's accounts: start the stopped ones, stop the running ones.
        // An empty folder offers both disabled.
        new("start-all", stopped > 0 ? $"Start All Accounts ({stopped})" : "Start All Accounts", Enabled: stopped > 0),
        new("stop-all", running > 0 ? $"Stop All Accounts ({running})" : "Stop All Accounts", Enabled: running > 0),
        TreeMenuItem.Sep,
        new("rename", "Rename", Key: "F2"),
        new("new-folder", "New Folder"),
        TreeMenuItem.Sep,
        new("up", "Move Up", Enabled: !isFirst),
        new("down", "Move Down", Enabled: !isLast),
        TreeMenuItem.Sep,
        new("delete", "Delete Folder", Key: "⌫"),
    };

    /// <summary>The design's account-node values: Connect/Disconnect · Edit Account (modal) · a
    /// check-marked Top Level row followed by one "move" row per folder, the current one checked
    /// and disabled.</summary>
    public static List<TreeMenuItem> Account(bool live, IReadOnlyList<TCFolderRecord> folders, string? currentFolderId) => new List<TreeMenuItem>()
    {
        live ? new("disconnect", "Disconnect") : new("connect", "Connect"),
        new("edit", "Edit Account…"),
        TreeMenuItem.Sep,
        new("move", "Top Level (no folder)", Enabled: currentFolderId != null, Checked: currentFolderId == null),
    }.Concat(folders.Select(f => new TreeMenuItem("move", f.Name, Enabled: f.Id != currentFolderId, Arg: f.Id, Checked: f.Id == currentFolderId))).ToList();
}

/// <summary>All tree node ids and tab keys of the `melroro` group, kept in one place on both the
/// tree-builder side and the open-into-tab side (the two never construct the same strings by hand).</summary>
public static class TreeNodes
{
    /// <summary>The melroro filters folder: a plain sidebar folder in the user's default folder tree
    /// (like Market Data), holding the two built-in special nodes — `melroro:symbols` and
    /// `melroro:accounts`.</summary>
    public const string Root = "melroro";
    /// <summary>
    /// These ids share the "melroro:" prefix with Type(), so a type name must not produce these exact
    /// strings.
    /// </summary>
    public const string SymbolsMap = "melroro:symbols";   // transient built-in — reserved, never name-checked
    public const string Accounts = "melroro:accounts";    // transient built-in — reserved, never name-checked

    /// <summary>The engine-side melroro.* metrics group node.</summary>
    public const string Metrics = "metrics";

    /// <summary>The bucket folding per-type docs and instance panels under the melroro node.</summary>
    public const string Types = "melroro:types";

    /// <summary>One per MELRORO type (tcLog, tcOrder, bankCurrency, …) — opens the cross-link matrix doc.</summary>
    public static string Type(string typeName) => "melroro:types:" + typeName;

    /// <summary>Cross-link matrix doc tab for one type: "cx:tcLog".</summary>
    public static string DocTab(string typeName) => "cx:" + typeName;

    /// <summary>Field-analysis tab: "tt:tcLog:schema" / "tt:tcLog:features". The three-segment
    /// shape collides with neither the doc tab ("cx:…") nor the account tabs ("acct:…").</summary>
    public static string SchemaTab(string typeName) => "tt:" + typeName + ":schema";
    /// <summary>
    /// Type names containing ':' produce keys with more than three segments, which TypeOfTab and
    /// LeafOfTab then reject as "".
    /// </summary>
    public static string FeaturesTab(string typeName) => "tt:" + typeName + ":features";

    /// <summary>Recovers the type of a field-analysis tab key ("" for anything else).</summary>
    public static string TypeOfTab(string key)
    {
        // Ordinal comparison keeps the prefix check culture-independent. A null key throws here.
        var parts = key.StartsWith("tt:", StringComparison.Ordinal) ? key.Split(':') : null;
        return parts is { Length: 3 } ? parts[1] : "";
    }

    /// <summary>The leaf part of a field-analysis tab key ("schema" / "features"; "" for anything
    /// else).</summary>
    public static string LeafOfTab(string key)
    {
        // Same parse as TypeOfTab; only exactly three segments count, so "tt:x" or "tt:a:b:c"
        // return "".
        var parts = key.StartsWith("tt:", StringComparison.Ordinal) ? key.Split(':') : null;
        return parts is { Length: 3 } ? parts[2] : "";
    }

    // Per-account instance panels.
    public static string Trading(long itaid) => $"acct:{itaid}:trading";
    /// <summary>
    /// These keys interpolate itaid with the current culture, unlike BookTab, which formats with
    /// the invariant culture.
    /// </summary>
    public static string Positions(long itaid) => $"acct:{itaid}:positions";
    public static string NewOrder(long itaid) => $"acct:{itaid}:neworder";
    public static string Orders(long itaid) => $"acct:{itaid}:orders";
    public static string History(long itaid) => $"acct:{itaid}:history";

    /// <summary>A live account's book node: expands one orderbook tab per symbol it trades on.</summary>
    public static string Books(long itaid) => $"acct:{itaid}:books";

    /// <summary>A book view tab — repeatable per (account, symbol): "ob:<itaid>:<symbol>".</summary>
    public static string BookTab(long itaid, string symbolKey) =>
        "ob:" + itaid.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + symbolKey;

    /// <summary>Recovers the symbol key of a book tab key ("" for anything else).</summary>
    public static string SymbolOfBookTab(string key)
    {
        // Split into at most 3 parts so a symbol key that itself contains ':' survives intact in
        // parts[2].
        var parts = key.StartsWith("ob:", StringComparison.Ordinal) ? key.Split(':', 3) : null;
        return parts is { Length: 3 } ? parts[2] : "";
    }
}
