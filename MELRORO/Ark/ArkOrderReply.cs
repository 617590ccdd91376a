using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace MELRORO.Ark
{
    /// <summary>
    /// One order row as echoed back by ARK: user, currency, ticket, amount, side, comment and
    /// the row's own result message (success when it contains one of ArkSuccessMessages).
    /// </summary>
    internal sealed class ArkOrderRow
    {
        internal long UserId { get; init; }
        internal long CurrencyId { get; init; }
        internal long OpenTicketId { get; init; }
        internal decimal Amount { get; init; }
        internal int PosType { get; init; }
        internal string Comment { get; init; }
        internal string Message { get; init; }

        /// <summary>True when ARK reports this row as placed / closed by hedge.</summary>
        internal bool Success => ArkSuccessMessages.IsSuccess(Message);
    }

    /// <summary>
    /// The verdict on one order confirmation. The body is a shell (message, httpStatus,
    /// errorCode) with the order rows under "data", each with its own result message. The order
    /// is rejected on a transport failure, a missing JSON body, an unauthorized session, a failed
    /// shell, or when no row reports success. The fill itself is never in this body.
    /// </summary>
    internal sealed class ArkOrderReply
    {
        internal int? HttpCode { get; init; }          // the HTTP status code
        internal bool TransportFailed { get; init; }   // the REST call itself failed
        internal bool EnvelopeSuccess { get; init; }   // the shell's success flag
        internal string HttpStatus { get; init; }      // the shell's httpStatus
        internal string Message { get; init; }         // the shell message
        internal string ErrorCode { get; init; }       // the shell's errorCode
        internal IReadOnlyList<ArkOrderRow> Rows { get; init; } = Array.Empty<ArkOrderRow>();
        internal bool Accepted { get; init; }
        internal IReadOnlyList<ArkOrderRow> FailedRows
            => Rows.Where(r => !r.Success).ToList();
        internal string RejectReason { get; init; }    // why Accepted is false, otherwise null

        internal static ArkOrderReply Parse(ArkApiResponse resp)
        {
            if (resp == null)
                return Reject(null, "no response from ARK");
            if (resp.Failed)
                return new ArkOrderReply { TransportFailed = true, RejectReason = "ARK request failed: " + resp.Error };

            // The HTTP code is kept only when the response carries an HttpStatusCode; otherwise it
            // stays null.
            int? code = resp.StatusCode is HttpStatusCode hsc ? (int?)hsc : null;
            JObject json = resp.Json;
            if (json == null)
                return new ArkOrderReply { HttpCode = code, RejectReason = $"ARK returned HTTP {code} with no JSON body" };

            bool envelope = resp.Success;
            // A JSON null message or errorCode becomes a C# null, not the string "null", so the
            // whitespace checks below treat it as absent.
            string msg = json["message"]?.Type == JTokenType.Null ? null : json["message"]?.ToString();
            string errorCode = json["errorCode"]?.Type == JTokenType.Null ? null : json["errorCode"]?.ToString();
            string httpStatus = json["httpStatus"]?.ToString();
            List<ArkOrderRow> rows = ReadRows(json["data"]);

            string reject = null;
            // Order of checks matters: an unauthorized session wins over a failed shell, and row
            // messages are only read when the shell succeeded.
            if (resp.IsUnauthorized)
                reject = "ARK session unauthorized" + Suffix(msg, errorCode);
            else if (!envelope)
                reject = (string.IsNullOrWhiteSpace(msg) ? $"ARK rejected the order (HTTP {code})" : msg) + ErrorSuffix(errorCode);
            else if (rows.Count > 0 && !rows.Any(r => r.Success))
                reject = string.Join("; ", rows.Select(r => string.IsNullOrWhiteSpace(r.Message) ? "ARK rejected the order (empty row message)" : r.Message))
                         + ErrorSuffix(errorCode);

            return new ArkOrderReply
            {
                HttpCode = code,
                EnvelopeSuccess = envelope,
                HttpStatus = httpStatus,
                Message = msg,
                ErrorCode = errorCode,
                Rows = rows,
                Accepted = reject == null,
                RejectReason = reject,
            };
        }

        private static ArkOrderReply Reject(int? code, string reason)
            => new ArkOrderReply { HttpCode = code, RejectReason = reason };

        private static string ErrorSuffix(string errorCode)
            => string.IsNullOrWhiteSpace(errorCode) ? string.Empty : " (errorCode " + errorCode + ")";

        private static string Suffix(string message, string errorCode)
            => (string.IsNullOrWhiteSpace(message) ? string.Empty : ": " + message) + ErrorSuffix(errorCode);

        private static List<ArkOrderRow> ReadRows(JToken data)
        {
            var list = new List<ArkOrderRow>();
            // data may be an array of rows or a single object; anything else yields no rows.
            IEnumerable<JToken> tokens = data is JArray arr ? arr : (data is JObject one ? (IEnumerable<JToken>)new[] { one } : Array.Empty<JToken>());
            foreach (JToken t in tokens)
            {
                // Non-object entries in the array are skipped, not treated as failures.
                if (t is not JObject o)
                    continue;
                list.Add(new ArkOrderRow
                {
                    UserId = ArkJson.Long(o, "userId"),
                    CurrencyId = ArkJson.Long(o, "posCurrencyId"),
                    OpenTicketId = ArkJson.Long(o, "openTicketID", "openTicketId"),
                    Amount = ArkJson.Dec(o, "posAmount", "closeAmount"),
                    PosType = (int)ArkJson.Long(o, "posType"),
                    Comment = ArkJson.Str(o, "posComment", "closeComment"),
                    Message = ArkJson.Str(o, "message"),
                });
            }
            return list;
        }

        public override string ToString() => Accepted
            ? $"accepted (HTTP {HttpCode}, rows={Rows.Count}: {string.Join(" | ", Rows.Select(r => r.Message))})"
            : $"rejected (HTTP {HttpCode}): {RejectReason}";
    }
}
