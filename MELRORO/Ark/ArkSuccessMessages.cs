using System;

namespace MELRORO.Ark
{
    /// <summary>
    /// The ARK success phrases: a result message is a success when it contains one of them
    /// (case-insensitive), not only when it equals them.
    /// </summary>
    internal static class ArkSuccessMessages
    {
        internal const string DealPlaced = "your deal has been placed";
        internal const string ClosedByHedge = "closed position by hedge";
        internal const string CloseMarketDone = "close market done successfully";

        internal static bool IsSuccess(string message)
        {
            if (string.IsNullOrEmpty(message))
                return false;
            // Lower-casing first makes the match case-insensitive, since the phrases are stored in
            // lower case; "Your deal has been placed." counts as success.
            string lower = message.ToLowerInvariant();
            return lower.Contains(DealPlaced) || lower.Contains(ClosedByHedge) || lower.Contains(CloseMarketDone);
        }
    }
}
