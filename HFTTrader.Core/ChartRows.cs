namespace HFTTrader.Core;

/// <summary>One melroro rate-table row; <see cref="Table"/> names the source table.</summary>
public readonly record struct MelroroRateRow(string Table, DateTime TsUtc, long AccountId, string Symbol, long Ticks)
{
    /// <summary>True when <paramref name="t"/> is one of the three melroro rate tables.</summary>
    public static bool IsTable(string t) => t is MelroroRateRow.Tps or MelroroRateRow.Tp5s or MelroroRateRow.Tpm;
    /// <summary>
    /// IsTable matches these names exactly and case-sensitively, so a table name with other casing
    /// or padding is rejected.
    /// </summary>
    public const string Tps = "melroro_tps", Tp5s = "melroro_tp5s", Tpm = "melroro_tpm";
}

/// <summary>A per-tick quote row.</summary>
public readonly record struct ChartTickRow(DateTime Ts, double Bid, double Ask, double Mid, bool Up);

/// <summary>A tick candidate with its microsecond timestamp, bucket tick count and row id.</summary>
public readonly record struct ChartTickCandidate(long TsUs, double Bid, double Ask, long BucketTicks, long RowId);

/// <summary>A page of per-tick quotes as the chart's Bid/Ask polylines.</summary>
public sealed class ChartTickPage
{
    /// <summary>
    /// Bid and Ask are filled separately; the shown code does not tie their lengths to each other
    /// or to RawTicks.
    /// </summary>
    public List<ChartPoint> Bid { get; } = [];
    public List<ChartPoint> Ask { get; } = [];
    /// <summary>Raw rows read in [<see cref="FromUtc"/>,<see cref="ToUtc"/>).</summary>
    public long RawTicks { get; set; }
    /// <summary>The paging window it covered.</summary>
    public DateTime FromUtc { get; set; }
    /// <summary>
    /// The window is half-open, so a tick stamped exactly at ToUtc belongs to the next page.
    /// </summary>
    public DateTime ToUtc { get; set; }
    /// <summary>The page was stopped short.</summary>
    public bool Exhausted { get; set; }
}

/// <summary>One OHLC candle with its volume.</summary>
public readonly record struct ChartBarRow(DateTime Ts, double Open, double High, double Low, double Close, long Volume);

/// <summary>Daily tick counts.</summary>
public readonly record struct ChartSessionRow(DateTime Day, long Ticks);

/// <summary>One point on a fetched chart line, <c>Ms</c> = epoch milliseconds.</summary>
public readonly record struct ChartPoint(long Ms, double Value);

/// <summary>The chart's viewport state.</summary>
public struct ViiChartViewState
{
    /// <summary>Tail-follow the newest tick.</summary>
    public bool Pinned;
    /// <summary>Visible span in ms.</summary>
    public double WindowMs;
    /// <summary>The price scale.</summary>
    public double PxScale;
    /// <summary>Right edge when unpinned (ms).</summary>
    public double AnchorMs;

    /// <summary>Defaults: pinned, 1-minute window, px scale 1.</summary>
    public static ViiChartViewState Default => new()
    {
        Pinned = true,
        WindowMs = 60_000,
        PxScale = 1,
        AnchorMs = 0,
    };
}

/// <summary>The top-bar update pill: CSS class, label and tooltip for the current update status.</summary>
public static class UpdatePill
{
    /// <summary>
    /// Any phase not listed, including a plain idle one, falls through to "st-idle", so a new phase
    /// needs its own arm here and in Text.
    /// </summary>
    public static string Css(UpdateStatus s) => s.Phase switch
    {
        UpdatePhase.Checking => "st-check",
        UpdatePhase.Downloading => "st-dl",
        UpdatePhase.Ready => "st-ready",
        UpdatePhase.Failed => "st-err",
        _ => "st-idle",
    };

    /// <summary>
    /// Checking, Downloading and Ready show the feed version being fetched, while Failed and the
    /// idle default show the installed version.
    /// </summary>
    public static string Text(UpdateStatus s) => s.Phase switch
    {
        UpdatePhase.Checking => "↻ checking…",
        UpdatePhase.Downloading => $"▼ downloading v{s.FeedVersion} · {s.Progress}%",
        UpdatePhase.Ready => "● v" + s.FeedVersion + " ready — restart to apply",
        UpdatePhase.Failed => "⚠ v" + s.InstalledVersion + " · update check failed",
        _ => "✓ v" + s.InstalledVersion + " · up to date",
    };

    public static string Title(UpdateStatus s)
    {
        // An unavailable updater gets this message whatever its phase, so the phase text below is
        // reached only when updates are available.
        if (!s.Available)
        {
            return "updater unavailable (dev run — not installed via a packaged build)";
        }
        // A default timestamp means no check has run yet, so the tooltip shows "never" instead of
        // a year-one time converted to local.
        var last = s.LastCheckUtc == default ? "never" : s.LastCheckUtc.ToLocalTime().ToString("HH:mm:ss");
        return s.Phase == UpdatePhase.Failed
            ? $"update check failed: {s.Error} · last good check {last} · retrying every 30 min"
            : "updates: checked " + last + " · every 30 min";
    }
}
