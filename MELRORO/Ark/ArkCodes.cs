/*
 * Holds fixed codes for Ark: service name strings, integer token constants, enums for margin,
 * fill, refresh, hedge, order, position and spread kinds, and a Quote struct that Newtonsoft.Json
 * fills from JSON. None of it holds logic or state. Every enum member has an explicit number, so
 * reordering members keeps their values, while editing a number changes them.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace MELRORO.Ark
{
    /// <summary>
    /// The values are lower camel case while the member names are Pascal case, e.g.
    /// FinancialStandings holds financialStandings.
    /// </summary>
    internal static class ArkServices
    {
        internal const string Login = "login";
        internal const string Admin = "admin";
        internal const string Trading = "trading";
        internal const string Chart = "chart";
        internal const string FinancialStandings = "financialStandings";
    }

    /// <summary>
    /// Starts at 1, so default(ArkMarginType), which is 0, matches no named member; the same holds
    /// for ArkHedgeCalculation, ArkOrderType, ArkPosType and ArkSpreadType.
    /// </summary>
    internal enum ArkMarginType
    {
        Fixed = 1,
        Percentage = 2
    }

    /// <summary>
    /// Constants are grouped loosely by topic and leave gaps; 24 and 63 are declared last, out of
    /// numeric order, and C# allows two constants to share a value, so check the whole list before
    /// adding one.
    /// </summary>
    internal static class ArkAccountTokens
    {
        internal const int UpdateClientOffice = 3;

        internal const int NewMoneyTransaction = 11;
        internal const int UpdateMoneyTransaction = 12;
        internal const int DeleteMoneyTransaction = 13;

        internal const int UpdateClientCurrenciesPolicy = 21;

        internal const int UpdateCurrency = 31;

        internal const int ManualOpenPosition = 35;
        internal const int UpdateOpenPosition = 36;
        internal const int DeleteOpenPosition = 37;

        internal const int ManualClosePosition = 38;
        internal const int UpdateClosePosition = 39;
        internal const int DeleteClosePosition = 40;

        /// <summary>
        /// 41, 42 and 43 reappear in ArkReflectionTokens under the same names, so a bare number
        /// cannot tell which class it came from.
        /// </summary>
        internal const int NewMarket = 41;
        internal const int CloseMarket = 42;
        internal const int CloseMarketByHedge = 43;

        internal const int NewEntry = 47;
        internal const int UpdateEntry = 48;
        internal const int DeleteEntry = 49;
        internal const int NewSltp = 50;
        internal const int UpdateSltp = 51;
        internal const int DeleteSltp = 52;

        internal const int EntryOrderHit = 57;
        internal const int SltpOrderHit = 58;
        internal const int UserLiquidated = 59;

        internal const int ReachedMarginCall = 92;
        internal const int UnreachedMarginCall = 93;

        internal const int PendingPositionBeforeHandling = 104;
        internal const int PendingPositionAfterHandling = 105;
        internal const int UpdatePendingPosition = 106;

        internal const int TradingStatusChanged = 141;

        internal const int UpdateClientGenericPolicy = 24;
        internal const int UpdateSpaceStationSetting = 63;
    }

    /// <summary>
    /// A separate token set from ArkAccountTokens; only 41 to 43 overlap with it.
    /// </summary>
    internal static class ArkReflectionTokens
    {
        internal const int LoginClientOffice = 7;
        internal const int LogoutClientOffice = 9;

        internal const int DisconnectClientOffice = 14;
        internal const int DisconnectInsideClientOffice = 16;

        internal const int NewMarket = 41;
        internal const int CloseMarket = 42;
        internal const int CloseMarketByHedge = 43;
    }

    /// <summary>
    /// Starts at 0, so an unset ArkFillKind reads as Open; ArkRefresh, ArkOrderKind and
    /// ArkOrderOperation likewise default to their 0 member.
    /// </summary>
    internal enum ArkFillKind
    {
        Open = 0,
        Close = 1,
        CloseByHedge = 2
    }

    internal enum ArkRefresh
    {
        None = 0,
        OpenPositions = 1,
        Financials = 2
    }

    internal enum ArkHedgeCalculation
    {
        DontComputeHedgePositions = 1,
        ComputeOneOfTwoHedgePositions = 2,
        ComputeBothHedgePositions = 3
    }

    internal enum ArkOrderKind
    {
        Entry = 0,
        Sltp = 1,
        PendingOpen = 2,
        PendingClose = 3
    }

    internal enum ArkOrderOperation
    {
        Place = 0,
        Modify = 1,
        Cancel = 2,
        SetProtection = 3,
        ModifyProtection = 4,
        RemoveProtection = 5
    }

    internal enum ArkOrderType
    {
        BuyLimit = 1,
        BuyStop = 2,
        SellLimit = 3,
        SellStop = 4,
        SLTP = 5,
        Robo = 6
    }

    internal enum ArkPosType
    {
        Buy = 1,
        Sell = 2
    }

    internal enum ArkSpreadType
    {
        Fixed = 1,
        SourcePlus = 2
    }

    /// <summary>
    /// Every field is a string, so prices and TickTime stay as text and must be parsed by the
    /// reader; a property missing from the JSON leaves its field null. The JsonProperty attributes
    /// let Newtonsoft.Json bind these internal fields, which it skips by default.
    /// </summary>
    internal struct Quote
    {
        [Newtonsoft.Json.JsonProperty("ID")] internal string ID; [Newtonsoft.Json.JsonProperty("Bid")] internal string Bid;
        [Newtonsoft.Json.JsonProperty("Ask")] internal string Ask; [Newtonsoft.Json.JsonProperty("High")] internal string High;
        [Newtonsoft.Json.JsonProperty("Low")] internal string Low; [Newtonsoft.Json.JsonProperty("LastPrice")] internal string LastPrice;
        [Newtonsoft.Json.JsonProperty("Open")] internal string Open; [Newtonsoft.Json.JsonProperty("Close")] internal string Close;
        [Newtonsoft.Json.JsonProperty("TickTime")] internal string TickTime; [Newtonsoft.Json.JsonProperty("FeederName")] internal string FeederName;
    }
}
