using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace HFTTrader.Core.Services;

/// <summary>
/// One output column of the results grid: its name, its declared SQL type, and
/// the display kind inferred from that type.
/// </summary>
public sealed record GridColumn(string Name, string Type)
{
    /// <summary>
    /// Computed once at construction from Type, so a record copied with a different Type keeps the
    /// original Kind.
    /// </summary>
    public GridKind Kind { get; } = KindOf(Type);
    public bool RightAlign => Kind == GridKind.Number;

    static GridKind KindOf(string type)
    {
        // Null type maps to Text. Checks run in order, so "TIMESTAMP" is Temporal before "INT" can
        // match, and "INTERVAL" contains "INT" and counts as a Number.
        var t = (type ?? "").ToUpperInvariant();
        // StartsWith rather than Contains keeps types like "DATETIME" Temporal through "DATE" and
        // avoids matching "TIME" inside other names.
        if (t.Contains("TIMESTAMP") || t.Contains("DATE") || t.StartsWith("TIME"))
            return GridKind.Temporal;
        if (t.Contains("BOOL"))
            return GridKind.Bool;
        if (t.Contains("INT") || t.Contains("DECIMAL") || t.Contains("NUMERIC")
            || t.Contains("DOUBLE") || t.Contains("FLOAT") || t.Contains("REAL")
            || t.Contains("HUGEINT") || t.Contains("BIGINT"))
            return GridKind.Number;
        return GridKind.Text;
    }
}

/// <summary>
/// Summary statistics for one output column, computed over the *visible* (i.e.
/// filtered) rows — what the footer shows when you click a column header. A
/// C#/SQL "describe": numeric columns get min/max/mean/distinct, text and
/// time columns get the lexically smallest/greatest plus a distinct count.
/// </summary>
public sealed record GridStats(
    string Column,
    int Rows,
    int Nulls,
    int Distinct,
    string? Min,
    string? Max,
    double? Avg);

/// <summary>
/// Pure, UI-free model behind the editor's results grid: sortable columns, a
/// per-column filter, and a rectangular cell selection. Kept separate from the
/// Avalonia control so the stateful logic (sort cycling, anchor/extend
/// selection, TSV for the clipboard) is unit-testable.
///
/// The grid recomputes its visible row list synchronously on each change
/// rather than paginating.
/// </summary>
public sealed class ResultGrid
{
    /// <summary>Indices into <see cref="Source"/> of the rows currently shown,
    /// in display order (after filtering and sorting).</summary>
    int[] _view;

    /// <summary>One filter per column (empty = no filter). A value is a plain
    /// substring, or starts with a comparison operator:
    /// <c>= != &lt; &lt;= &gt; &gt;=</c>, or is one of the pseudo-values
    /// <c>null</c> and <c>!null</c>.</summary>
    readonly string[] _filters;

    /// <summary>
    /// Every filter starts as "" (no filter), so Matches never sees a null filter string.
    /// </summary>
    public ResultGrid(IReadOnlyList<GridColumn> columns, IReadOnlyList<string?[]> rows)
    {
        Columns = columns;
        Source = rows;
        _filters = new string[columns.Count];
        for (var i = 0; i < _filters.Length; i++) _filters[i] = "";
        // Initial view is the query order, unfiltered and unsorted, without calling Rebuild.
        _view = Enumerable.Range(0, rows.Count).ToArray();
    }

    public IReadOnlyList<GridColumn> Columns { get; }
    public IReadOnlyList<string?[]> Source { get; }

    /// <summary>View-to-source row mapping after filter ∘ sort.</summary>
    public IReadOnlyList<int> View => _view;

    public int RowCount => _view.Length;

    // --- sort ---------------------------------------------------------------

    /// <summary>The sorted column, or -1 when the rows keep their query order.</summary>
    public int SortColumn { get; private set; } = -1;
    public bool SortDescending { get; private set; }

    /// <summary>Click cycle: ascending → descending → unsorted.</summary>
    public void ToggleSort(int col)
    {
        // Out-of-range columns are ignored and leave sort state and view unchanged.
        if (col < 0 || col >= Columns.Count) return;
        if (SortColumn != col)        { SortColumn = col; SortDescending = false; }
        else if (!SortDescending)     { SortDescending = true; }
        else                          { SortColumn = -1; SortDescending = false; }
        Rebuild();
    }

    // --- filter -------------------------------------------------------------

    public string FilterOf(int col) => col >= 0 && col < _filters.Length ? _filters[col] : "";

    public void SetFilter(int col, string? text)
    {
        if (col < 0 || col >= _filters.Length) return;
        _filters[col] = text ?? "";
        Rebuild();
    }

    public void ClearFilters()
    {
        for (var i = 0; i < _filters.Length; i++) _filters[i] = "";
        Rebuild();
    }

    public bool AnyFilter => _filters.Any(f => f.Length > 0);

    /// <summary>
    /// Filtering runs first and sorting only touches the surviving rows; the selection is clamped
    /// afterwards because the view may have shrunk.
    /// </summary>
    void Rebuild()
    {
        var list = new List<int>(Source.Count);
        for (var i = 0; i < Source.Count; i++)
            if (Matches(Source[i])) list.Add(i);

        if (SortColumn >= 0)
        {
            int col = SortColumn;
            bool numeric = Columns[col].Kind == GridKind.Number;
            // List.Sort is not stable, so rows with equal keys may change relative order between
            // rebuilds.
            list.Sort((a, b) =>
            {
                var va = Value(a, col);
                var vb = Value(b, col);
                // Nulls go last in both directions because this return happens before
                // SortDescending is applied.
                if (va is null || vb is null) return va is null ? (vb is null ? 0 : 1) : -1; // nulls last
                var cmp = Compare(va, vb, numeric);
                return SortDescending ? -cmp : cmp;
            });
        }

        _view = list.ToArray();
        ClampSelection();
    }

    string? Value(int sourceRow, int col)
    {
        var r = Source[sourceRow];
        // Rows shorter than the column list read as null in the missing columns.
        return col < r.Length ? r[col] : null;
    }

    static int Compare(string a, string b, bool numeric)
    {
        if (a is null && b is null) return 0;
        if (a is null) return 1;   // nulls sort last, ascending or descending
        if (b is null) return -1;
        // In a text column, values sort numerically only when both parse, so "10" vs "9" gives 9
        // first but "10" vs "abc" compares as text.
        if (numeric || (IsNum(a, out _) && IsNum(b, out _)))
        {
            // On a numeric column a cell that fails to parse yields 0, so "n/a" sorts like zero.
            IsNum(a, out double da);
            IsNum(b, out double db);
            return da.CompareTo(db);
        }
        // Case-insensitive ordinal, so "abc" and "ABC" compare equal.
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    static bool IsNum(string s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

    bool Matches(string?[] row)
    {
        for (var c = 0; c < _filters.Length; c++)
        {
            var f = _filters[c];
            if (f.Length == 0) continue;
            var cell = c < row.Length ? row[c] : null;
            if (!CellMatches(cell, f, Columns[c].Kind == GridKind.Number)) return false;
        }
        return true;
    }

    /// <summary>Operator-prefixed filters compare numerically when the column is
    /// numeric (or the cell parses as a number) and both operand and cell parse,
    /// otherwise case-insensitively as text; everything else is a
    /// case-insensitive containment test.</summary>
    internal static bool CellMatches(string? cell, string filter, bool numericColumn)
    {
        filter = filter.Trim();
        if (filter.Length == 0) return true;

        // The pseudo-values match case-insensitively, so "NULL" also selects null cells.
        if (filter.Equals("null", StringComparison.OrdinalIgnoreCase)) return cell is null;
        if (filter.Equals("!null", StringComparison.OrdinalIgnoreCase)) return cell is not null;

        var (op, operand) = SplitOp(filter);

        // Substring tests use the whole trimmed filter, so nulls never match a substring filter.
        if (op is null)   // plain substring
            return cell is not null
                && cell.Contains(filter, StringComparison.OrdinalIgnoreCase);

        // Null cells fail every operator filter, including "!=".
        if (cell is null) return false;

        int cmp;
        // Operand must parse too; "> abc" on a numeric column falls back to text comparison.
        if ((numericColumn || IsNum(cell, out _)) && IsNum(operand, out double a) && IsNum(cell, out double b))
            cmp = b.CompareTo(a);
        else
            cmp = string.Compare(cell, operand, StringComparison.OrdinalIgnoreCase);

        return op switch
        {
            "="  => cmp == 0,
            "!=" => cmp != 0,
            "<"  => cmp < 0,
            "<=" => cmp <= 0,
            ">"  => cmp > 0,
            ">=" => cmp >= 0,
            _    => true,
        };
    }

    static (string? Op, string Operand) SplitOp(string f)
    {
        // Two-character operators are tried first so ">=5" is not read as ">" with operand "=5".
        foreach (var op in new[] { ">=", "<=", "!=", "=", ">", "<" })
            if (f.StartsWith(op, StringComparison.Ordinal))
                return (op, f[op.Length..].Trim());
        return (null, f);
    }

    // --- selection ----------------------------------------------------------

    /// <summary>Selection rectangle corners, in view coordinates. Anchor is
    /// where the drag/shift started; Focus is the selection's far corner (the
    /// end a shift-arrow extends). Both are -1 when nothing is selected.</summary>
    public int AnchorRow { get; private set; } = -1;
    public int AnchorCol { get; private set; } = -1;
    public int FocusRow { get; private set; } = -1;
    public int FocusCol { get; private set; } = -1;

    /// <summary>
    /// Also false once the view is empty, even if the coordinates are still set.
    /// </summary>
    public bool HasSelection => AnchorRow >= 0 && FocusRow >= 0 && RowCount > 0;

    public int SelTop => Math.Min(AnchorRow, FocusRow);
    public int SelBottom => Math.Max(AnchorRow, FocusRow);
    public int SelLeft => Math.Min(AnchorCol, FocusCol);
    public int SelRight => Math.Max(AnchorCol, FocusCol);
    public int SelectedCells => HasSelection ? (SelBottom - SelTop + 1) * (SelRight - SelLeft + 1) : 0;

    public bool IsSelected(int row, int col)
        => HasSelection && row >= SelTop && row <= SelBottom && col >= SelLeft && col <= SelRight;

    /// <summary>Single-cell select (a plain click) — also moves keyboard focus.</summary>
    public void Select(int row, int col)
    {
        // Clamping to an empty grid gives 0, not -1, yet HasSelection stays false because RowCount
        // is 0.
        AnchorRow = FocusRow = Clamp(row, RowCount);
        AnchorCol = FocusCol = Clamp(col, Columns.Count);
    }

    /// <summary>Extend the selection to a cell, keeping the anchor fixed
    /// (shift-click or drag).</summary>
    public void ExtendTo(int row, int col)
    {
        if (AnchorRow < 0) { Select(row, col); return; }
        FocusRow = Clamp(row, RowCount);
        FocusCol = Clamp(col, Columns.Count);
    }

    /// <summary>Move keyboard focus by one cell. Without <paramref name="extend"/>
    /// the selection collapses to a single cell (spreadsheet behaviour).</summary>
    public void MoveFocus(int dRow, int dCol, bool extend)
    {
        // With no selection any move just selects the top-left cell and ignores the deltas.
        if (!HasSelection) { Select(0, 0); return; }
        var r = FocusRow + dRow;
        var c = FocusCol + dCol;
        // Moving past an edge is clamped, so the focus stays on the last row or column.
        if (extend) ExtendTo(r, c);
        else Select(r, c);
    }

    public void SelectAll()
    {
        // Nothing is selected when either dimension is empty.
        if (RowCount == 0 || Columns.Count == 0) return;
        AnchorRow = 0; AnchorCol = 0;
        FocusRow = RowCount - 1; FocusCol = Columns.Count - 1;
    }

    public void ClearSelection()
        => AnchorRow = AnchorCol = FocusRow = FocusCol = -1;

    void ClampSelection()
    {
        if (!HasSelection) return;
        // If filtering left no rows, the selection is dropped rather than clamped to 0.
        if (RowCount == 0) { ClearSelection(); return; }
        // Coordinates stay in view space, so after a re-sort the same rectangle covers different
        // source rows.
        AnchorRow = Clamp(AnchorRow, RowCount); FocusRow = Clamp(FocusRow, RowCount);
        AnchorCol = Clamp(AnchorCol, Columns.Count); FocusCol = Clamp(FocusCol, Columns.Count);
    }

    static int Clamp(int v, int n) => n > 0 ? Math.Clamp(v, 0, n - 1) : 0;

    /// <summary>The selection as tab-separated text (header row first) — what
    /// Ctrl+C puts on the clipboard, ready to paste into a spreadsheet.</summary>
    public string SelectionTsv(bool includeHeader = true)
    {
        if (!HasSelection) return "";
        var sb = new System.Text.StringBuilder();
        if (includeHeader)
        {
            for (var c = SelLeft; c <= SelRight; c++)
            {
                if (c > SelLeft) sb.Append('\t');
                sb.Append(Clean(Columns[c].Name));
            }
            sb.Append('\n');
        }
        for (var r = SelTop; r <= SelBottom; r++)
        {
            // No trailing newline after the last row; the header line always ends with one.
            if (r > SelTop) sb.Append('\n');
            for (var c = SelLeft; c <= SelRight; c++)
            {
                if (c > SelLeft) sb.Append('\t');
                sb.Append(Clean(Cell(r, c) ?? ""));
            }
        }
        return sb.ToString();
    }

    /// <summary>Tabs/newlines inside a cell would break the paste grid — fold
    /// them to spaces.</summary>
    static string Clean(string s) => s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');

    // --- cell access --------------------------------------------------------

    public string? Cell(int viewRow, int col)
    {
        if (viewRow < 0 || viewRow >= _view.Length || col < 0 || col >= Columns.Count) return null;
        var r = Source[_view[viewRow]];
        return col < r.Length ? r[col] : null;
    }

    // --- column statistics --------------------------------------------------

    /// <summary>Statistics over one column of the visible (filtered) rows. Null
    /// cells count toward <c>Nulls</c> and are excluded from the rest.</summary>
    public GridStats Stats(int col)
    {
        // An invalid column gives an empty record rather than throwing.
        if (col < 0 || col >= Columns.Count)
            return new GridStats("", 0, 0, 0, null, null, null);

        var name = Columns[col].Name;
        bool numeric = Columns[col].Kind == GridKind.Number;
        var distinct = new HashSet<string>(StringComparer.Ordinal);
        int nulls = 0;
        double sum = 0;
        int numericCells = 0;
        string? min = null, max = null;

        foreach (var src in _view)
        {
            var v = Value(src, col);
            if (v is null) { nulls++; continue; }
            distinct.Add(v);
            if (IsNum(v, out double d)) { sum += d; numericCells++; }
            // Min/max use the same comparison as sorting; a numeric column with "n/a" treats it as
            // 0.
            if (min is null || Compare(v, min, numeric) < 0) min = v;
            if (max is null || Compare(v, max, numeric) > 0) max = v;
        }

        // A text column gets a mean only when every non-null cell parsed, e.g. "1","2","x" gives
        // none but "1","2" gives 1.5.
        double? avg = numericCells > 0 && (numeric || numericCells == _view.Length - nulls)
            ? sum / numericCells : null;

        // Distinct count is case-sensitive ordinal, unlike sort and filter.
        return new GridStats(name, _view.Length, nulls, distinct.Count, min, max, avg);
    }
}
