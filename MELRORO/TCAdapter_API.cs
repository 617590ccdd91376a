/*
 * Enums shared by adapters for connection status, startup progress and the result of each stage,
 * account type, log level and origin, bar timeframes, and order type, status, direction, origin
 * and time in force.
 */
using System.Collections.Concurrent;

namespace MELRORO
{
    // ================================================================
    //  Connection object
    // ================================================================
    public enum TCConnectionStatus { NOT_STARTED, CONNECTING, CONNECTED, DISCONNECTING, DISCONNECTED, ERROR, FATAL }
    /// <summary>
    /// Stages run from STARTING to READY, with FAILED_TO_START declared last; ITCAdapter keeps a
    /// timestamp for eight of them.
    /// </summary>
    public enum TCConnectionProgressStatus { NOT_STARTED, STARTING, CONNECTED, ACCOUNT_LOADED, SYMBOLS_LOADED, TRADES_LOADED, TRADES_HISTORY_LOADED, SUBSCRIBED_QUOTES, READY, FAILED_TO_START }
    public enum TCConnectionProgressResult { NOT_STARTED, DISABLED, SUCCESS, FAILED }

    // ================================================================
    //  Account object
    // ================================================================
    public enum TCAccountType { NOT_DEFINED, DEMO, LIVE }

    // ================================================================
    //  Logs object
    // ================================================================
    public enum TCLogLevel { DEBUG, INFO, WARN, ERROR, FATAL }
    public enum TCLogOrigin { SYS, MD, TD }

    // ================================================================
    //  Candles (OHLCV) object
    // ================================================================
    public enum TCBarTimeframe
    {
        /// <summary>
        /// Each value is the bar length in minutes, e.g. H4 = 4 × 60 = 240 and D1 = 24 × 60 = 1440,
        /// so casting to int gives the minutes directly.
        /// </summary>
        M1 = 1,
        M5 = 5,
        M15 = 15,
        M30 = 30,
        H1 = 60,
        H4 = 240,
        D1 = 1440
    }

    // ================================================================
    //  Order object
    // ================================================================
    public enum TCOrderType { NONE, OPEN, CLOSE }
    public enum TCOrderStatus { NONE, PENDING, FILLED, CANCELED, REJECTED, NOT_IMPLEMENTED, ERROR }
    public enum TCTradeDirection { NONE, BUY, SELL, BUY_LIMIT, SELL_LIMIT, BUY_STOP, SELL_STOP }
    public enum OrderOriginSourceEnum { Unknown, Manual, Client, Algo, Engine }

    /// <summary>
    /// Order time-in-force, numbered like FIX tag 59.
    /// </summary>
    public enum TCTimeInForce : byte
    {
        /// <summary>
        /// The numbers skip 2 and 5, so casting a byte of 2 or 5 yields a value that matches no
        /// named member.
        /// </summary>
        Day = 0,
        GoodTillCancel = 1,
        ImmediateOrCancel = 3,
        FillOrKill = 4,
        GoodTillDate = 6
    }
}
