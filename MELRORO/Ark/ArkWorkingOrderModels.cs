namespace MELRORO.Ark
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>One sub-row of the ARK exit <c>multiSLTPOrderForm</c>.</summary>
    internal sealed class ArkMultiSltp
    {
        /// <summary>
        /// Null properties are left out of the JSON, so a row carries only the fields that were
        /// set.
        /// </summary>
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
        internal string? Message { get; set; }

        [JsonProperty("openPositionTicketId", NullValueHandling = NullValueHandling.Ignore)]
        internal long? OpenPositionTicketId { get; set; }

        [JsonProperty("orderAmount", NullValueHandling = NullValueHandling.Ignore)]
        internal decimal? OrderAmount { get; set; }

        [JsonProperty("orderComment", NullValueHandling = NullValueHandling.Ignore)]
        internal string? OrderComment { get; set; }

        [JsonProperty("orderSLPrice", NullValueHandling = NullValueHandling.Ignore)]
        internal decimal? OrderSlPrice { get; set; }

        [JsonProperty("orderTPPrice", NullValueHandling = NullValueHandling.Ignore)]
        internal decimal? OrderTpPrice { get; set; }

        [JsonProperty("orderId", NullValueHandling = NullValueHandling.Ignore)]
        internal long? OrderId { get; set; }

        [JsonProperty("expiryDate", NullValueHandling = NullValueHandling.Ignore)]
        internal string? ExpiryDate { get; set; }
    }

    /// <summary>ARK exit-order body: the SL/TP rows under "multiSLTPOrderForm".</summary>
    internal sealed class ArkNewExitOrderModel
    {
        [JsonProperty("multiSLTPOrderForm")]
        internal List<ArkMultiSltp> MultiSltpOrderForm { get; set; } = new();
    }

    /// <summary>ARK order-delete body for entry orders; the ids live under "entryOrderIds".</summary>
    internal sealed class ArkDeleteEntryOrderModel
    {
        [JsonProperty("entryOrderIds")]
        internal List<long> EntryOrderIds { get; set; } = new();
    }

    /// <summary>
    /// ARK order-delete body for exit orders; unlike the entry variant, the ids go under
    /// "orderIds".
    /// </summary>
    internal sealed class ArkDeleteExitOrderModel
    {
        [JsonProperty("orderIds")]
        internal List<long> ExitOrderIds { get; set; } = new();
    }

    /// <summary>One row of the ARK <c>multiCloseMarketHedgeForm</c>: closes two tickets against each other.</summary>
    internal sealed class ArkMultiCloseByHedge
    {
        /// <summary>
        /// These fields have no null-ignore setting, so an unset comment or message is sent as an
        /// explicit null.
        /// </summary>
        [JsonProperty("closeAmount")]
        internal decimal CloseAmount { get; set; }

        [JsonProperty("closeComment")]
        internal string? CloseComment { get; set; }

        [JsonProperty("message")]
        internal string? Message { get; set; }

        [JsonProperty("openTicketID1")]
        internal long OpenTicketId1 { get; set; }

        [JsonProperty("openTicketID2")]
        internal long OpenTicketId2 { get; set; }
    }

    /// <summary>
    /// ARK close-by-hedge body: the rows under "multiCloseMarketHedgeForm".
    /// </summary>
    internal sealed class ArkCloseMarketByHedgeModel
    {
        [JsonProperty("multiCloseMarketHedgeForm")]
        internal List<ArkMultiCloseByHedge> MultiCloseMarketHedgeForm { get; set; } = new();
    }

    /// <summary>Parsed working-order reply: HTTP success plus the per-row message scan — ARK
    /// collects row errors, so a 200 can still carry refused rows.</summary>
    internal sealed class ArkWorkingOrderReply
    {
        /// <summary>HTTP status (null when the response carried none).</summary>
        internal int? HttpCode { get; init; }
        /// <summary>No response arrived or the request failed in transport.</summary>
        internal bool TransportFailed { get; init; }
        /// <summary>Authorized success, and (when row-checked) every collected row's message
        /// passes the success scan.</summary>
        internal bool Accepted { get; init; }
        internal string? Message { get; init; }
        internal string? ErrorCode { get; init; }
        internal string? RejectReason { get; init; }
        /// <summary>The parsed <c>data</c> rows (empty when absent).</summary>
        internal IReadOnlyList<JObject> Rows { get; init; } = Array.Empty<JObject>();

        /// <summary>Parses a response. Auth (401/403) is a rejection. When
        /// <paramref name="rowsAreFailures"/> is true, every row of "data" must carry a success
        /// message, otherwise the row messages become the reject reason; when false, only the
        /// top-level verdict counts.</summary>
        internal static ArkWorkingOrderReply Parse(ArkApiResponse resp, bool rowsAreFailures = true)
        {
            // A null response and a transport failure both count as TransportFailed and never as
            // Accepted, so callers can tell "never reached ARK" apart from "ARK said no".
            if (resp is null)
                return new ArkWorkingOrderReply { TransportFailed = true, RejectReason = "no response from ARK" };
            if (resp.Failed)
            {
                return new ArkWorkingOrderReply
                {
                    TransportFailed = true,
                    RejectReason = $"ARK request failed: {resp.Error}"
                };
            }

            // StatusCode is cast to its numeric value; when it is absent, HttpCode stays null and
            // the reject text shows an empty code.
            int? httpCode = resp.StatusCode is null ? null : (int)resp.StatusCode.Value;
            JObject? root = resp.Json;
            // A reply with no JSON body is rejected even on HTTP success, because there is no
            // message or row to judge it by.
            if (root is null)
                return new ArkWorkingOrderReply { HttpCode = httpCode, RejectReason = $"ARK returned HTTP {httpCode} with no JSON body" };
            // "data" may be absent, null or an object, in which case there are no rows
            // to scan and the top-level verdict stands alone.
            string? topMessage = root["message"] is JValue { Type: JTokenType.Null } ? null : root["message"]?.ToString();
            // An explicit JSON null is mapped to C# null so it is not rendered as an empty string
            // in the reason or the code tail.
            string? errorCode = root["errorCode"] is JValue { Type: JTokenType.Null } ? null : root["errorCode"]?.ToString();
            // Non-object entries inside the "data" array are dropped silently, so they can neither
            // accept nor reject the request.
            List<JObject> rows = root["data"] as JArray is { } dataRows
                ? dataRows.OfType<JObject>().ToList()
                : new List<JObject>();
            // The error code is appended to every reject reason, e.g. "Bad price (errorCode 12)";
            // a blank code adds nothing.
            string codeTail = string.IsNullOrWhiteSpace(errorCode) ? string.Empty : $" (errorCode {errorCode})";

            string? rejectReason = null;
            // Auth is checked before general success, so a 401 or 403 always reads as a session
            // problem rather than a plain refusal.
            if (resp.IsUnauthorized)
            {
                rejectReason = $"ARK session unauthorized{(string.IsNullOrWhiteSpace(topMessage) ? "" : $": {topMessage}")}{codeTail}";
            }
            else if (!resp.Success)
            {
                rejectReason = $"{(string.IsNullOrWhiteSpace(topMessage) ? $"ARK rejected the request (HTTP {httpCode})" : topMessage)}{codeTail}";
            }
            else if (rowsAreFailures)
            {
                // With zero rows nothing can fail here, so an HTTP success with empty or missing
                // "data" counts as accepted.
                var rejectedRows = rows.Where(r => !ArkSuccessMessages.IsSuccess(ArkJson.Str(r, "message"))).ToList();
                if (rejectedRows.Count > 0)
                {
                    // All refused rows are reported together, e.g. two bad rows give "msgA; msgB
                    // (errorCode 7)".
                    rejectReason = string.Join("; ", rejectedRows.Select(r =>
                    {
                        string rowMessage = ArkJson.Str(r, "message");
                        // A blank row message still counts as a refusal, so it gets placeholder
                        // text instead of an empty entry in the joined reason.
                        return string.IsNullOrEmpty(rowMessage) ? "ARK refused the request (empty row message)" : rowMessage!;
                    })) + codeTail;
                }
            }

            // Accepted is derived only from the absence of a reject reason, so every rejecting
            // branch above must set one.
            return new ArkWorkingOrderReply
            {
                HttpCode = httpCode,
                Accepted = rejectReason is null,
                Message = topMessage,
                ErrorCode = errorCode,
                Rows = rows,
                RejectReason = rejectReason
            };
        }

        public override string ToString() =>
            Accepted ? $"accepted (HTTP {HttpCode}, rows={Rows.Count})" : $"rejected (HTTP {HttpCode}): {RejectReason}";
    }

    /// <summary>Domain result of one ARK order operation.</summary>
    internal sealed class ArkOrderResult
    {
        internal ArkOrderOperation Operation { get; init; }
        /// <summary>REST request accepted.</summary>
        internal bool Success { get; init; }
        internal string Message { get; init; } = string.Empty;
        /// <summary>
        /// Set apart from Success, since an accepted REST request does not by itself confirm the
        /// operation.
        /// </summary>
        internal bool Confirmed { get; init; }
        internal string? ErrorCode { get; init; }

        /// <summary>ARK order id the operation is correlated on.</summary>
        internal long OrderId { get; init; }
        /// <summary>Position ticket returned by the ARK request.</summary>
        internal long PositionTicket { get; init; }
        internal ArkOrder? Order { get; init; }
        /// <summary>Parsed working-order reply.</summary>
        internal ArkWorkingOrderReply? Reply { get; init; }
        /// <summary>Raw response body.</summary>
        internal string? Body { get; init; }
        /// <summary>The outcome of the operation is unknown, so it must not fire again.</summary>
        internal bool OutcomeUnknown { get; init; }
    }
}
