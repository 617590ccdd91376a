namespace HFTTrader.Core.Sql;

/// <summary>
/// What the SQL editor holds: the query text and the example it was loaded from, if any.
///
/// - <see cref="LoadExample"/> replaces the buffer with a known example's SQL.
/// - <see cref="SetTyped"/> forgets the example name as soon as the text changes; a banner
///   naming an example after the buffer has diverged from it would be misleading.
/// </summary>
public sealed class SqlEditorModel
{
    /// <summary>
    /// Never null: every writer maps null to an empty string.
    /// </summary>
    private string _text = "";

    /// <summary>The full query text. Setting it leaves <see cref="LoadedExampleId"/> as is.</summary>
    public string Text
    {
        get => _text;
        // Unlike SetTyped, this keeps LoadedExampleId even when the text changes.
        set => _text = value ?? "";
    }

    /// <summary>The example the buffer currently holds, or null — typed, or loaded from a
    /// query the user ran.</summary>
    public string? LoadedExampleId { get; private set; }

    /// <summary>True when the buffer holds nothing but whitespace.</summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(_text);

    /// <summary>Replace the buffer with an example's SQL. Refuses an unknown id.</summary>
    /// <returns>whether the buffer was replaced.</returns>
    public bool LoadExample(string id)
    {
        // An unknown or null id leaves both the text and the example id untouched.
        var ex = SqlExamples.ById(id);
        if (ex is null) return false;
        // The example's own Id is stored, not the argument, so the recorded id always names an
        // entry in SqlExamples.All.
        _text = ex.Sql;
        LoadedExampleId = ex.Id;
        return true;
    }

    /// <summary>Replace the buffer with a query the user ran from the capture console.
    /// Never gated on blank-ness.</summary>
    /// <returns>whether the buffer was replaced (a blank query leaves it alone).</returns>
    public bool LoadQuery(string sql)
    {
        // A blank query leaves the buffer and the example id untouched.
        if (string.IsNullOrWhiteSpace(sql)) return false;
        _text = sql;
        // Run queries are not examples, so the example banner is cleared.
        LoadedExampleId = null;
        return true;
    }

    /// <summary>The editor's own writes: take the text, and drop the example name unless
    /// the text is unchanged — selection-only edits and focus bounces fire the event.</summary>
    public void SetTyped(string? text)
    {
        // Compared by value, so rewriting identical text keeps the example name.
        var previous = _text;
        _text = text ?? "";
        // Any real difference, even whitespace, drops the example name.
        if (_text != previous) LoadedExampleId = null;
    }
}
