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
    /// afterRowid is passed through unchanged for the sink's paging. Filters and the limit pass
    /// through as given.
    /// </summary>
    public TcLogPage ReadTcLogs(long afterRowid, IReadOnlyCollection<int> types, IReadOnlyCollection<string> symbols, string? query, long? account, int limit)
        => duck.ReadTcLogs(afterRowid, types, symbols, query, account, limit);
    public List<(DateTime Ts, long Ticks)> ReadMelroroRates(string itable, long account, string symbol, DateTime fromUtc)
        => duck.ReadMelroroRates(itable, account, symbol, fromUtc);
    public List<(string Symbol, DateTime Ts, long Ticks)> ReadMelroroSymbolRates(string itable, long account, DateTime fromUtc)
        => duck.ReadMelroroSymbolRates(itable, account, fromUtc);
    public List<long> MelroroRateAccounts() => duck.MelroroRateAccounts();
    public TcOrderPage ReadTcOrders(long account, string? symbol, IReadOnlyCollection<string> states, int limit)
        => duck.ReadTcOrders(account, symbol, states, limit);
}
