/*
 * Code-behind for a Blazor grid component that holds only view state (column widths, drag flags,
 * the resize anchor) and hands sorting, filtering, selection, stats and TSV export to the
 * ResultGrid it receives. OnParametersSet resets widths and the cached row list only when a
 * different grid instance arrives, so re-renders with the same grid keep any resized widths. The
 * mouse handlers share _dragging and _rsCol: StartSelect and StartResize set them, DragTo and
 * OnDragMove read them, and EndDrag or a move with no button held clears them. Failed interop
 * calls for focus, clipboard and autofit are ignored.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui.Views;

/// <summary>
/// Grid view — a virtualized data grid: a header you can sort, a per-column filter row, drag
/// handles to resize columns, an optional per-column stats panel, and cell/row selection with
/// copy-as-TSV for Excel.
/// </summary>
public partial class ResultGridView
{
    [Parameter, EditorRequired] public ResultGrid Grid { get; set; } = default!;
    [Parameter] public RenderFragment? ToolbarExtras { get; set; }
    [Parameter]
    public string EmptyText { get; set; } = "no rows";
    [Inject] private IJSRuntime Js { get; set; } = default!;

    private ElementReference _root;
    private bool _showFilters;
    private bool _showStats;
    /// <summary>
    /// Indexed by column; after OnParametersSet its length equals Grid.Columns.Count, which
    /// StartResize, OnDragMove and Autofit rely on.
    /// </summary>
    private int[] _w = [];                 // per-column pixel widths
    private bool _dragging;
    private ResultGrid? _seen;

    // Row indices as a list, rebuilt only when the row count changes — avoids allocating a
    // fresh list on every render.
    private List<int> _rows = [];
    private int _rowsFor = -1;
    private List<int> Rows
    {
        get
        {
            // Only the count is compared, so a grid whose count is unchanged reuses the same list
            // of indices.
            if (_rowsFor != Grid.RowCount) { _rows = Enumerable.Range(0, Grid.RowCount).ToList(); _rowsFor = Grid.RowCount; }
            return _rows;
        }
    }

    protected override void OnParametersSet()
    {
        // The grid is compared by reference, so passing the same instance again keeps the current
        // widths.
        if (ReferenceEquals(_seen, Grid))
            return;
        _seen = Grid;
        _w = Enumerable.Range(0, Grid.Columns.Count).Select(DefaultWidth).ToArray();
        // -1 never equals a row count, so the next read of Rows rebuilds the list.
        _rowsFor = -1;                     // force a row-list rebuild
    }

    // --- layout constants ---------------------------------------------------
    private const int GutterW = 52;         // the row-number column
    private const int MinW = 56;
    private const int MaxW = 720;

    private int DefaultWidth(int col)
    {
        var column = Grid.Columns[col];
        int chars = column.Name.Length;
        // Scanning at most the first 200 rows bounds the cost for large grids.
        int sample = Math.Min(Grid.RowCount, 200);
        for (int r = 0; r < sample; r++)
        {
            var v = Grid.Cell(r, col);
            if (v != null && v.Length > chars) chars = v.Length;
        }
        // Example: a 5-character name with a longest sampled cell of 12 characters gives max(45,
        // 84) + 34 = 118 px, which the default clamp of 110–260 leaves unchanged.
        int px = Math.Max(column.Name.Length * 9, chars * 7) + 34;   // glyph + padding + sort chevron
        return column.Kind switch
        {
            GridKind.Temporal => Math.Min(Math.Max(px, 92), 220),
            GridKind.Bool => 186,
            _ => Math.Clamp(px, 110, 260),
        };
    }

    private string Template()
    {
        var cols = string.Join(' ', _w.Select(w => $"{w}px"));
        // The gutter track comes first, for example "52px 118px 186px".
        return $"{GutterW}px {cols}";
    }

    // --- header actions -----------------------------------------------------
    private void Sort(int col) => Grid.ToggleSort(col);
    private void Filter(int col, string? text) => Grid.SetFilter(col, text);
    private void ClearFilters() => Grid.ClearFilters();

    // --- selection ----------------------------------------------------------
    private bool IsFocus(int r, int c) => Grid.FocusRow == r && Grid.FocusCol == c;
    private bool InSelectedRow(int r) => Grid.HasSelection && r >= Grid.SelTop && r <= Grid.SelBottom;

    private async Task StartSelect(MouseEventArgs e, int r, int c)
    {
        if (e.ShiftKey) Grid.ExtendTo(r, c);
        else Grid.Select(r, c);
        _dragging = true;
        // If the host refuses focus, the selection still stands.
        try { await Js.InvokeVoidAsync("hfttrader.gridFocus", _root); } catch { /* host refused focus */ }
    }

    private void DragTo(MouseEventArgs e, int r, int c)
    {
        if (!_dragging)
            return;
        // No button held means the mouse was released where no end event was handled, so the drag
        // stops without extending.
        if (e.Buttons == 0)
        {
            _dragging = false;
            return;
        }
        Grid.ExtendTo(r, c);
    }

    private void EndDrag()
    {
        _dragging = false;
        // Ending a drag also ends any column resize in progress.
        _rsCol = -1;
    }

    private void SelectRow(int r)
    {
        // Anchoring at column 0 and extending to the last column selects the whole row.
        Grid.Select(r, 0);
        Grid.ExtendTo(r, Grid.Columns.Count - 1);
    }

    // --- keyboard -----------------------------------------------------------
    private async Task OnKey(KeyboardEventArgs e)
    {
        bool mod = e.CtrlKey || e.MetaKey;
        switch (e.Key)
        {
            case "ArrowUp": Grid.MoveFocus(-1, 0, e.ShiftKey); break;
            case "ArrowDown": Grid.MoveFocus(1, 0, e.ShiftKey); break;
            case "ArrowLeft": Grid.MoveFocus(0, -1, e.ShiftKey); break;
            case "ArrowRight": Grid.MoveFocus(0, 1, e.ShiftKey); break;
            case "Home": Grid.Select(0, 0); break;
            case "End": Grid.Select(Grid.RowCount - 1, Grid.Columns.Count - 1); break;
            case "Escape": Grid.ClearSelection(); await Js.InvokeVoidAsync("hfttrader.gridBlur", _root); break;
            // The when guard covers both letters, so a plain "a" does nothing.
            case "a" or "A" when mod: Grid.SelectAll(); break;
            case "c" or "C" when mod: await CopySelection(); break;
        }
    }

    private async Task CopySelection()
    {
        if (!Grid.HasSelection)
            return;
        // A single cell is copied without a header, and larger selections include one.
        string tsv = Grid.SelectionTsv(includeHeader: Grid.SelectedCells > 1);
        try { await Js.InvokeVoidAsync("hfttrader.gridCopy", tsv); } catch { /* clipboard blocked */ }
    }

    // --- column stats -------------------------------------------------------
    private GridStats? FocusStats()
    {
        // Stats are only built for a focus column inside the column range.
        if (!Grid.HasSelection || Grid.FocusCol < 0 || Grid.FocusCol >= Grid.Columns.Count)
            return null;
        return Grid.Stats(Grid.FocusCol);
    }

    // --- resize -------------------------------------------------------------
    private int _rsCol = -1;
    private double _rsX;
    private int _rsW;

    private void StartResize(MouseEventArgs e, int col)
    {
        _rsCol = col;
        _rsX = e.ClientX;
        _rsW = _w[col];
    }

    private void OnDragMove(MouseEventArgs e)
    {
        // The release check comes before the resize check, so a stale selection drag is also
        // cleared.
        if (e.Buttons == 0)                      // button released outside the table
        {
            _rsCol = -1;
            _dragging = false;
            return;
        }
        if (_rsCol < 0)
            return;
        // Example: a start width of 120 with the pointer moving from 300 to 345.6 gives 120 + 46 =
        // 166, which is then clamped to 56–720.
        int w = _rsW + (int)Math.Round(e.ClientX - _rsX);
        _w[_rsCol] = Math.Clamp(w, MinW, MaxW);
    }

    private async Task Autofit(int col)
    {
        try
        {
            int measured = await Js.InvokeAsync<int>("hfttrader.gridAutofit", _root, col);
            if (measured > 0)
            {
                // 24 px of padding is added, and a result of zero or less leaves the width
                // unchanged.
                _w[col] = Math.Clamp(measured + 24, MinW, MaxW);
                StateHasChanged();
            }
        }
        catch { /* host refused */ }
    }
}
