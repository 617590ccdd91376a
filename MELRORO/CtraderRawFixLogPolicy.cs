namespace MELRORO;

/// <summary>
/// cTrader-specific raw FIX log policy. Heartbeats and market-data refreshes are not logged.
/// </summary>
internal static class CtraderRawFixLogPolicy
{
    public static bool IsEnabled(string msgType)
    {
        // 0 = Heartbeat, W = snapshot, X = incremental refresh; everything else is logged.
        return msgType is not "0" and not "W" and not "X";
    }
}
