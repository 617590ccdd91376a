using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// The one place that knows how to read the TPS/TP5S/TPM windows of a <i>live</i>
/// <see cref="TCCounter"/>. A window whose length is not yet positive reads as blank,
/// so the resolution is checked, never the scalar alone.
/// </summary>
public static class MelroroWindows
{
    /// <summary>How the TPS/TP5S/TPM columns and their sort keys are read.</summary>
    public static long? Read(TCCounter? c, MelroroWindow w)
    {
        // A zero or negative window length reads as null, never as 0, so a window that has not
        // finished its first span is not shown as zero ticks.
        if (c is null || Length(c, w) <= TimeSpan.Zero)
            return null;
        // Any value other than Second or FiveSeconds falls through to the minute window, here and
        // in every switch below.
        return w switch
        {
            MelroroWindow.Second     => c.ProcessedPerSecond,
            MelroroWindow.FiveSeconds => c.ProcessedPer5Seconds,
            _                      => c.ProcessedPerMinute,
        };
    }

    /// <summary>Which length the scalar was <i>actually</i> computed over.</summary>
    public static TimeSpan Length(TCCounter c, MelroroWindow w) => w switch
    {
        MelroroWindow.Second     => c.LastSecondWindow,
        MelroroWindow.FiveSeconds => c.Last5SecondsWindow,
        _                      => c.LastMinuteWindow,
    };

    /// <summary>Sort key; a blank cell sorts as -1.</summary>
    public static long SortKey(TCCounter? c, MelroroWindow w) => Read(c, w) ?? -1L;

    /// <summary>Column header.</summary>
    public static string Label(MelroroWindow w) => w switch
    {
        MelroroWindow.Second     => "TPS",
        MelroroWindow.FiveSeconds => "TP5S",
        _                      => "TPM",
    };

    /// <summary>What a blank cell means for THIS window — it differs per window.</summary>
    public static string Pending(MelroroWindow w) => w switch
    {
        MelroroWindow.Second     => "first second not finished yet",
        MelroroWindow.FiveSeconds => "first 5 seconds not finished yet",
        _                      => "first minute not finished yet",
    };

    /// <summary>Tooltip — what the number actually is, in MELRORO terms.</summary>
    public static string Property(MelroroWindow w) => w switch
    {
        MelroroWindow.Second     => "ProcessedPerSecond",
        MelroroWindow.FiveSeconds => "ProcessedPer5Seconds",
        _                      => "ProcessedPerMinute",
    };
}
