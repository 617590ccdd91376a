/*
 * A plain mutable order object: the request fields describe what to send, and the Response*,
 * IsSuccess, ErrorMessage, Slippage and OrderDuration fields hold the outcome, all as settable
 * properties with no validation or logic.
 */
using System;

namespace MELRORO
{
    /// <summary>
    /// An order request and its result.
    /// </summary>
    public class TCOrder
    {
        /// <summary>
        /// Nullable, unlike SymbolKey and BrokerTradeId, which have no initializer and so stay null
        /// until they are assigned.
        /// </summary>
        public string ? OrderID { get; set; }
        public string SymbolKey { get; set; }
        public TCOrderType OrderType { get; set; }
        public TCTradeDirection Direction { get; set; }
        public double LotSize { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
        public long SequenceNumber { get; set; }
        public TCOrderStatus Status { get; set; }
        public string? Comment { get; set; }
        public OrderOriginSourceEnum OrderOriginSource { get; set; }
        public string? OrderOriginSubSource { get; set; }
        public string? OrderOriginSubSourceID { get; set; }
        public TCTimeInForce TimeInForce { get; set; }
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public double ResponsePrice { get; set; }
        public double ResponseLotSize { get; set; }
        public DateTime ResponseTime { get; set; }
        public double Slippage { get; set; }
        /// <summary>
        /// Starts at zero, and nothing in this class computes it.
        /// </summary>
        public TimeSpan OrderDuration { get; set; } = TimeSpan.Zero;
        public bool IsSimulation { get; set; } = false;
        public string BrokerTradeId { get; set; }

        public string AdapterID { get; set; } = "<adapter_id>";
        public string AdapterType { get; set; } = "<adapter_type>";
    }
}
