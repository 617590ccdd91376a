using System.Collections.Concurrent;

namespace MELRORO
{
    /// <summary>
    /// The adapter-specific part of an <see cref="TCOpenTrade" />: fields a given trading platform
    /// reports beyond the common open-trade model.
    /// </summary>
    public sealed record TCOpenTradeExtras(
        int OrdType = 0,
        double LimitPrice = 0,
        double StopPx = 0,
        long PositionId = 0,
        string? Designation = null,
        long ExpireTimeUtcTicks = 0);
}
