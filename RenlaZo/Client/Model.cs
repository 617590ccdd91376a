using System;

namespace RenlaZo.Client;

/// <summary>State of the FIX session as the client reports it through OnConnectionStatus.</summary>
public enum ConnectionStatus
{
    DISCONNECTED,
    CONNECTED,
}

/// <summary>One Level-1 tick from a MarketDataSnapshotFullRefresh (35=W).</summary>
public sealed class Md
{
    /// <summary>The symbol key as advertised in the SecurityList (tag 55).</summary>
    public string Symbol { get; set; }
    public double Bid { get; set; }
    public double Ask { get; set; }
    /// <summary>Tag 271 of the bid entry; 0 when the server left it out.</summary>
    public double BidSize { get; set; }
    /// <summary>Tag 271 of the offer entry; 0 when the server left it out.</summary>
    public double AskSize { get; set; }
    /// <summary>The price source (tag 1010).</summary>
    public ushort SourceId { get; set; }
    /// <summary>Tags 272 + 273 of the entries; default when the server left them out.</summary>
    public DateTime EntryTimeUtc { get; set; }
}

/// <summary>One instrument of the SecurityList (35=y).</summary>
public sealed class RenlaZoSymbol
{
    /// <summary>Tag 55: the key used to subscribe.</summary>
    public string SymbolKey { get; set; }
    /// <summary>Tag 1007.</summary>
    public string SymbolName { get; set; }
    /// <summary>Tag 1008: price decimals.</summary>
    public long Digits { get; set; }
    /// <summary>Tag 1009: the source currently feeding the instrument.</summary>
    public string ActiveSource { get; set; }
}
