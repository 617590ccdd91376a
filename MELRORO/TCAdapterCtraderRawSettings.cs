/*
 * JSON-bound adapter settings, with one group of connection fields for the quote session under md_
 * keys and a parallel group for the trade session under td_ keys. The constructor ties the
 * settings to TCAdapterCtraderRaw and enables automatic reconnect every 5 seconds.
 */
using System.Text.Json.Serialization;

namespace MELRORO;

public class TCAdapterCtraderRawSettings : TCAdapterBaseSettings
{
    /// <summary>
    /// Reconnect defaults are set in the constructor, so values read from JSON afterwards can still
    /// override them.
    /// </summary>
    public TCAdapterCtraderRawSettings() : base(typeof(TCAdapterCtraderRaw))
    {
        AutoReconnectEnabled = true;
        AutoReconnectSecInterval = 5;
    }

    [JsonPropertyName("md_host")]
    public string MdHost { get; set; } = "";
    [JsonPropertyName("md_port")]
    public int MdPort { get; set; } = 5211;
    [JsonPropertyName("md_useSSL")]
    public bool MdUseSSL { get; set; } = true;
    [JsonPropertyName("md_heartbeatIntervalSec")]
    public int MdHeartbeatIntervalSec { get; set; } = 30;

    [JsonPropertyName("md_username")]
    public string MdUsername { get; set; } = "";
    [JsonPropertyName("md_password")]
    public string MdPassword { get; set; } = "";
    [JsonPropertyName("md_senderID")]
    public string MdSenderID { get; set; } = "";
    /// <summary>
    /// Sub IDs default to QUOTE for the quote group and TRADE for the trade group; QUOTE also
    /// matches the defaults of MDSessionCtraderRaw.Connect.
    /// </summary>
    [JsonPropertyName("md_senderSubID")]
    public string MdSenderSubID { get; set; } = "QUOTE";
    [JsonPropertyName("md_targetID")]
    public string MdTargetID { get; set; } = "";
    [JsonPropertyName("md_targetSubID")]
    public string MdTargetSubID { get; set; } = "QUOTE";

    /// <summary>
    /// Leaving td_host empty or whitespace runs the adapter without a trade session, so orders are
    /// refused.
    /// </summary>
    [JsonPropertyName("td_host")]
    public string TdHost { get; set; } = "";
    [JsonPropertyName("td_port")]
    public int TdPort { get; set; } = 5212;
    [JsonPropertyName("td_useSSL")]
    public bool TdUseSSL { get; set; } = true;
    [JsonPropertyName("td_heartbeatIntervalSec")]
    public int TdHeartbeatIntervalSec { get; set; } = 30;

    [JsonPropertyName("td_username")]
    public string TdUsername { get; set; } = "";
    [JsonPropertyName("td_password")]
    public string TdPassword { get; set; } = "";
    [JsonPropertyName("td_senderID")]
    public string TdSenderID { get; set; } = "";
    [JsonPropertyName("td_senderSubID")]
    public string TdSenderSubID { get; set; } = "TRADE";
    [JsonPropertyName("td_targetID")]
    public string TdTargetID { get; set; } = "";
    [JsonPropertyName("td_targetSubID")]
    public string TdTargetSubID { get; set; } = "TRADE";
    [JsonPropertyName("td_account")]
    public string TdAccount { get; set; } = "";
}
