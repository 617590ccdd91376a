using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using HFTTrader.Ui;
using MELRORO;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Core;

/// <summary>The Core tests share the process-wide TCAPI manager, so they run alone, one after another.</summary>
[CollectionDefinition("Core", DisableParallelization = true)]
public sealed class CoreCollection { }

/// <summary>
/// The Core services wired as the program wires them, over a fresh data folder.
/// AppPaths caches the data folder on first read, so the services get their paths from that folder explicitly;
/// HFTTRADER_DATADIR / HFTTRADER_EXPORTDIR point at it as well.
/// </summary>
public sealed class CoreHost : IDisposable
{
    public readonly string Dir;
    public readonly ConfigDb Db;
    public readonly MarketDataStore Md = new();
    public readonly DuckDbSink Sink;
    public readonly TcAccountStore Tc;
    public readonly TradingService Trading;
    public readonly MarketHistoryService History;
    /// <summary>Leaves the data folder in place on Dispose, for a second host on the same folder.</summary>
    public bool KeepDir;

    public CoreHost(string? dir = null)
    {
        Dir = dir ?? Path.Combine(Path.GetTempPath(), "hft-core-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("HFTTRADER_DATADIR", Dir);
        Environment.SetEnvironmentVariable("HFTTRADER_EXPORTDIR", Path.Combine(Dir, "exports"));
        Db = new ConfigDb(Path.Combine(Dir, AppPaths.ConfigDbFileName));
        Db.SetSetting("telemetry.enabled", "0");
        Sink = new DuckDbSink(Md, Path.Combine(Dir, AppPaths.DuckDbFileName));
        Tc = new TcAccountStore(Db, Md);
        Sink.AttachMelroro(TCAPI.GetManager(), Tc.NameOf);
        Tc.LogCapture = Sink.DrainCachedLogs;
        Trading = new TradingService(Tc, Sink);
        History = new MarketHistoryService(Tc, Sink);
    }

    /// <summary>The program's singletons (HFTTrader.Web/Program.cs) over these services.</summary>
    public IServiceCollection Register(IServiceCollection s)
    {
        var chart = new TickChartService(Sink, Md);
        return s.AddSingleton(Db).AddSingleton(Md).AddSingleton(Sink).AddSingleton(Tc)
            .AddSingleton(new TcValidationService()).AddSingleton(Trading).AddSingleton(History)
            .AddSingleton(chart).AddSingleton(new SymbolChartService(chart, Tc)).AddSingleton(new SymbolMapCatalog())
            .AddSingleton(new UpdateService(Db)).AddSingleton(AppLogBuffer.Instance).AddSingleton(new McpControl(Db))
            .AddSingleton<ICaptureReads>(new DuckCaptureReads(Sink));
    }

    /// <summary>A Simulation account, started and waited for until READY.</summary>
    public TCAccountRecord StartSimulation(string name = "sim")
    {
        var rec = Tc.CreateAccount("TCAdapterSimulation", name, "{}");
        Tc.Start(rec.Id);
        Wait.For(() => Tc.State(rec.Id).Progress == TCConnectionProgressStatus.READY, "READY");
        return rec;
    }

    /// <summary>Rows of a capture table (with an optional WHERE), after draining the writer queues.</summary>
    public long Count(string tableAndWhere)
    {
        Sink.Flush();
        var r = Sink.Query("SELECT count(*) FROM " + tableAndWhere);
        return r.Ok ? long.Parse(r.Rows[0][0]) : throw new InvalidOperationException(r.Error);
    }


    public void Dispose()
    {
        Trading.Dispose();
        History.Dispose();
        Tc.Dispose();
        Sink.Dispose();
        Md.Dispose();
        Db.Dispose();
        if (!KeepDir) try { Directory.Delete(Dir, true); } catch { }
    }
}
