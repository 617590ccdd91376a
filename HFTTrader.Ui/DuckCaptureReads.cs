using System.Text.Json.Nodes;
using HFTTrader.Core;
using HFTTrader.Core.Services;
using LightweightCharts.Blazor;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

/// <summary>The capture reads served straight from the engine's DuckDB sink — the seam that
/// keeps DuckDbSink references out of the razor pages.</summary>
public sealed class DuckCaptureReads : ICaptureReads
{
    /// <summary>
    /// Every member below forwards straight to the sink; no caching or argument checks happen here.
    /// </summary>
    private readonly DuckDbSink duck;
    public DuckCaptureReads(DuckDbSink duck) => this.duck = duck;
    public bool Enabled => duck.Enabled;
    public long TcLogsPersisted => duck.TcLogsPersisted;
    /// <summary>
    /// beforeSeq is passed through unchanged for the sink's paging. Filters and the limit pass
    /// through as given.
    /// </summary>
    public TcLogPage ReadTcLogs(long accountId, IReadOnlyCollection<int> levelCodes, IReadOnlyCollection<string> origins, string? search, long? beforeSeq, int limit)
        => duck.ReadTcLogs(accountId, levelCodes, origins, search, beforeSeq, limit);
    public List<(DateTime Ts, long Ticks)> ReadMelroroRates(string table, long accountId, string symbol, DateTime fromUtc)
        => duck.ReadMelroroRates(table, accountId, symbol, fromUtc);
    public List<(string Symbol, DateTime Ts, long Ticks)> ReadMelroroSymbolRates(string table, long accountId, DateTime fromUtc)
        => duck.ReadMelroroSymbolRates(table, accountId, fromUtc);
    public List<long> MelroroRateAccounts() => duck.MelroroRateAccounts();
    public TcOrderPage ReadTcOrders(long accountId, string? search, IReadOnlyCollection<string> events, int limit)
        => duck.ReadTcOrders(accountId, search, events, limit);
}
