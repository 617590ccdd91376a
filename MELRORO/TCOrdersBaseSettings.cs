/*
 * Adds nothing to the inherited trades-history settings; the protected constructor lets only
 * subclasses create it.
 */
using ProtoClient.Final;
using System.Collections.Concurrent;

namespace MELRORO
{
    /// <summary>Orders history parameters.</summary>
    public abstract class TCOrdersBaseSettings : TCTradesHistoryBaseSettings
    {
        protected TCOrdersBaseSettings() { }
    }
}
