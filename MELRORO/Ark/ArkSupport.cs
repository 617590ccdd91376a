/*
 * Small static helpers shared by the ARK session code: a log sink carried by the async context,
 * invariant number and server-time parsing and formatting, lot and server-amount conversion, a
 * fill check, aliases for reflection tokens, the login device string, and a gate for encrypted
 * bodies and Redis passwords. ArkRedisStream.BuildOptions passes the stored Redis password through
 * Encryption.decryptString, so an empty password connects without AUTH and any other value throws
 * before connecting. Every parser here uses the invariant culture, so results do not depend on the
 * machine's locale.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark;

/// <summary>
/// ARK session log. The sink (level, message) flows with the async context of the facade that set
/// it; Redis callback threads re-install it (ArkRedisStream.WithSink).
/// </summary>
internal static class ArkLog
{
    /// <summary>
    /// AsyncLocal lets the sink flow into awaited continuations and child tasks, but a value set
    /// inside a child does not flow back to the caller; library threads start without it, so they
    /// must set it again.
    /// </summary>
    private static readonly AsyncLocal<Action<string, string>?> _current = new();

    /// <summary>
    /// Setting null clears the sink for the current async context only.
    /// </summary>
    internal static Action<string, string>? Current { get => _current.Value; set => _current.Value = value; }

    /// <summary>
    /// With no sink installed, each of these three calls does nothing rather than throwing.
    /// </summary>
    internal static void Info(string message) => Current?.Invoke("Info", message);
    internal static void Warn(string message) => Current?.Invoke("Warn", message);
    internal static void Error(string message) => Current?.Invoke("Error", message);

    /// <summary>Removes the secret (the password) from a message before it is logged or thrown.</summary>
    internal static string? Scrub(string? message, string? secret)
        => string.IsNullOrEmpty(message) || string.IsNullOrEmpty(secret) ? message : message.Replace(secret, "***");
}

/// <summary>Invariant number parsing and the server's wall-time format ("yyyy-MM-dd HH:mm:ss[.fff]").</summary>
internal static class ArkFormat
{
    /// <summary>
    /// Seconds precision, used for wall times sent to the server; FormatLastPriceDateTime appends
    /// milliseconds to it.
    /// </summary>
    private const string ServerDateTime = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// The uppercase F digits make the fraction optional, so tick times parse with zero to seven
    /// fractional digits, or with minutes only; the result has an unspecified DateTimeKind.
    /// </summary>
    private static readonly string[] TickTimeFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm" };

    /// <summary>
    /// Leading and trailing spaces are trimmed first; null or an empty string returns false with
    /// value 0.
    /// </summary>
    internal static bool TryParseInt(string? s, out int value)
        => int.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    internal static bool TryParseLong(string? s, out long value)
        => long.TryParse(s?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    internal static bool TryParseDouble(string? s, out double value)
        => double.TryParse(s?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Any text that matches neither format returns false rather than throwing.
    /// </summary>
    internal static bool TryParseTickTime(string? s, out DateTime value)
        => DateTime.TryParseExact(s?.Trim(), TickTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    internal static string FormatServerDateTime(DateTime value) => value.ToString(ServerDateTime, CultureInfo.InvariantCulture);

    /// <summary>
    /// This appends ".fff", so the value carries exactly three millisecond digits.
    /// </summary>
    internal static string FormatLastPriceDateTime(DateTime value) => value.ToString(ServerDateTime + ".fff", CultureInfo.InvariantCulture);

    /// <summary>GMT offset in hours ("+5:30" gives 5.5).</summary>
    internal static double ParseGmtOffset(string? text) => ArkServerClock.ParseGmtOffset(text).TotalHours;
}

/// <summary>Lots and server amounts: the server amount is lots times the currency's amount unit.</summary>
internal static class ArkAmounts
{
    /// <summary>The admin/amountUnit row's value for the id (e.g. 100000: 0.5 lot gives 50000); 1 when unknown.</summary>
    internal static decimal UnitFactor(JToken? amountUnits, long amountUnitId)
    {
        // If amountUnits is not an array, no row has this id, or the value is 0 or negative, the
        // factor falls back to 1, so amounts pass through unscaled.
        decimal value = (amountUnits as JArray)?.FirstOrDefault(u => ArkJson.Long(u, "id") == amountUnitId) is JToken row
            ? ArkJson.Dec(row, "value") : 0;
        return value > 0 ? value : 1;
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so 0.125 lots at scale 2 gives 0.12, not 0.13.
    /// A NaN or infinite lots value throws OverflowException in the cast.
    /// </summary>
    internal static decimal LotsToRequest(double lots, int scale) => Math.Round((decimal)lots, Scale(scale));

    /// <summary>
    /// For example, 50000 with factor 100000 at scale 2 gives 0.5 lots; a zero factor divides by 1
    /// instead of throwing.
    /// </summary>
    internal static double ServerToLots(decimal amount, decimal factor, int scale)
        => (double)Math.Round(amount / (factor == 0 ? 1 : factor), Scale(scale));

    /// <summary>
    /// A scale outside 0 to 8 falls back to 2 decimals.
    /// </summary>
    private static int Scale(int scale) => scale is >= 0 and <= 8 ? scale : 2;
}

internal static class TradeExecutionResult
{
    /// <summary>
    /// A price of zero, a negative price or NaN counts as no fill even when a ticket id is present.
    /// </summary>
    internal static bool IsFilled(string ticketId, double price) => !string.IsNullOrEmpty(ticketId) && price > 0;

    internal static string NoFillPriceMessage(string fill, string ticketId)
        => $"ARK execution without a ticket or fill price (ticket '{ticketId}'): {fill}";
}

internal static class ArkNumberExtensions
{
    /// <summary>
    /// This throws OverflowException for NaN, infinity or magnitudes beyond decimal's range.
    /// </summary>
    internal static decimal ToDec(this double value) => (decimal)value;
}

/// <summary>The reflection token names the account book reads, over the wire codes of ArkAccountTokens.</summary>
internal static class ArkBookTokens
{
    /// <summary>
    /// These are compile-time constants, so each one takes the value of its ArkAccountTokens code;
    /// changing a wire code there also changes the name here.
    /// </summary>
    internal const int RefreshUserCurrencyPolicy = ArkAccountTokens.UpdateClientOffice;
    internal const int WSPClientMoneyMarketing = ArkAccountTokens.NewMoneyTransaction;
    internal const int WSPClientMoneyMarketingUpdate = ArkAccountTokens.UpdateMoneyTransaction;
    internal const int WSPClientMoneyMarketingDel = ArkAccountTokens.DeleteMoneyTransaction;
    internal const int CurrencyPolicyUpdated = ArkAccountTokens.UpdateClientCurrenciesPolicy;
    internal const int GenericPolicyUpdated = ArkAccountTokens.UpdateClientGenericPolicy;
    internal const int PoliciesUpdateCurrency = ArkAccountTokens.UpdateCurrency;
    internal const int WSPPosAddLocked = ArkAccountTokens.ManualOpenPosition;
    internal const int WSPPosMarketingUpdate = ArkAccountTokens.UpdateOpenPosition;
    internal const int WSPPosMarketingClose = ArkAccountTokens.DeleteOpenPosition;
    internal const int WSPCLosePositionLocked = ArkAccountTokens.ManualClosePosition;
    internal const int ClosePositionUpdate = ArkAccountTokens.UpdateClosePosition;
    internal const int ClosePositionDelete = ArkAccountTokens.DeleteClosePosition;
    internal const int AddNewPosition = ArkAccountTokens.NewMarket;
    internal const int WSPCLosePosition = ArkAccountTokens.CloseMarket;
    internal const int WSPCloseByHedgePos = ArkAccountTokens.CloseMarketByHedge;
    internal const int AddOrderReflection = ArkAccountTokens.NewEntry;
    internal const int OrderReflectionUpdate = ArkAccountTokens.UpdateEntry;
    internal const int OrderReflectionDelete = ArkAccountTokens.DeleteEntry;
    internal const int AddSltpOrderReflection = ArkAccountTokens.NewSltp;
    internal const int SltpOrderReflectionUpdate = ArkAccountTokens.UpdateSltp;
    internal const int SltpOrderReflectionDelete = ArkAccountTokens.DeleteSltp;
    internal const int OrderTaken = ArkAccountTokens.EntryOrderHit;
    internal const int OrderSLTaken = ArkAccountTokens.SltpOrderHit;
    internal const int UserClosedByServer = ArkAccountTokens.UserLiquidated;
    internal const int PrivateAccountSetting = ArkAccountTokens.UpdateSpaceStationSetting;
    internal const int ClientPendingOrderReflection = ArkAccountTokens.PendingPositionBeforeHandling;
    internal const int ClientPendingOrderDelete = ArkAccountTokens.PendingPositionAfterHandling;
    internal const int ClientPendingOrderUpdate = ArkAccountTokens.UpdatePendingPosition;
    internal const int TradingStatusUpdated = ArkAccountTokens.TradingStatusChanged;
}

/// <summary>
/// Resolve composes "device vVersion@MAC" when either the version or the MAC is non-empty, leaving
/// the missing part blank, as in "X v@mac". When both are empty it returns the device text as it
/// is, or an empty string.
/// </summary>
internal static class ArkDeviceIdentity
{
    /// <summary>The login deviceType "type vVersion@MAC"; a type given already composed is sent as it is.</summary>
    internal static string Resolve(string? apiDevice, string? apiVersion, string? apiMacAddress, string? brokerName, string? username)
        => string.IsNullOrEmpty(apiVersion) && string.IsNullOrEmpty(apiMacAddress)
            ? apiDevice ?? string.Empty
            : $"{apiDevice} v{apiVersion}@{apiMacAddress}";
}

/// <summary>
/// The product's body and Redis-password cipher is not available: plain (non-secure) brokers pass
/// through, a secure broker is refused.
/// </summary>
internal static class Encryption
{
    internal const string SecureNotSupported =
        "Secure ARK brokers (v2 API with encrypted request bodies) are not supported by this build";

    /// <summary>
    /// A non-secure body is returned unchanged; any secure broker fails on its first request body.
    /// </summary>
    internal static string PrepareBody(string json, bool isSecure)
        => isSecure ? throw new NotSupportedException(SecureNotSupported) : json;

    /// <summary>An empty stored password means no Redis AUTH.</summary>
    internal static string? decryptString(string? encrypted)
        => string.IsNullOrEmpty(encrypted) ? null
            : throw new NotSupportedException("Encrypted ARK Redis passwords are not supported by this build");
}
