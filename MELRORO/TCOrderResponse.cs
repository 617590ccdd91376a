using System;

namespace MELRORO
{
    //structures
    public record struct TCOrderResponse(
     bool IsSuccess,
     string OrderID,
     string SymbolKey,
     double Price,
     double LotSize,
     string ErrorMessage,
     string Comment,
     TCOrderType OrderType,
     TCTradeDirection Direction,
     // Adapter metadata
     string AdapterID = "<adapter_id>",
     string AdapterType = "<adapter_type>",

     DateTime? SentAtUtc = null // Request send time for latency measurement  
 );


    public static class TCTimeInForceParser
    {
        /// <summary>
        /// Never throws: null, blank or unrecognised text all yield Day.
        /// </summary>
        public static TCTimeInForce ParseOrDefault(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return TCTimeInForce.Day;

            // Trim and normalize
            var val = s.Trim();

            // Try exact enum name parse (case-insensitive)
            if (Enum.TryParse<TCTimeInForce>(val, ignoreCase: true, out var parsed) && Enum.IsDefined(typeof(TCTimeInForce), parsed))
                return parsed;

            // Try string aliases (case-insensitive)
            var uc = val.ToUpperInvariant();
            // Aliases are checked only after enum-name parsing fails, so full member names take
            // precedence.
            switch (uc)
            {
                case "GTC":
                    return TCTimeInForce.GoodTillCancel;

                case "IOC":
                    return TCTimeInForce.ImmediateOrCancel;

                case "FOK":
                    return TCTimeInForce.FillOrKill;

                case "GTD":
                    return TCTimeInForce.GoodTillDate;

                // Unknown text falls back to Day rather than failing, so typos silently become day
                // orders.
                default:
                    return TCTimeInForce.Day;
            }
        }
    }

    public static class TCTimeInForceExtensions
    {
        // Returns FIX tag 59 numeric representation for the TIF.
        // Note: This is a protocol/wire value, not a .NET integer representation.
        public static string ToFix59String(this TCTimeInForce tif)
        {
            // The enum's numeric value is sent as the wire code, so each member's underlying value
            // must equal its FIX code; renumbering the enum changes what goes on the wire.
            return ((byte)tif).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

}
