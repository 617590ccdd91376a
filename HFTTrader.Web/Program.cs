/*
 * Starts the web host for the trading app. It runs Velopack's startup handling, installs crash
 * logging, registers the services and builds the app. Before serving, it connects the capture sink
 * to the trading API manager, starts the MCP host and starts the auto-start accounts. Once the
 * host shuts down, it disposes the long-lived services by hand in a fixed order and shuts the
 * trading API down last.
 */
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using HFTTrader.Mcp;
using HFTTrader.Ui;
using HFTTrader.Web.Components;
using MELRORO;
using Velopack;

// Velopack expects this call before any other startup work, because it may handle an install or
// update event and exit the process.
VelopackApp.Build().Run();
CrashLogger.Install(AppPaths.LogDir);

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.Logging.AddProvider(new AppLogLoggerProvider(AppLogBuffer.Instance));
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var services = builder.Services;
services.AddSingleton(_ => new ConfigDb(AppPaths.ConfigDbPath));
services.AddSingleton<MarketDataStore>();
services.AddSingleton(sp => new DuckDbSink(sp.GetRequiredService<MarketDataStore>(), AppPaths.DuckDbPath));
services.AddSingleton<TcAccountStore>();
services.AddSingleton<TcValidationService>();
services.AddSingleton(sp => new TradingService(sp.GetRequiredService<TcAccountStore>(), sp.GetRequiredService<DuckDbSink>()));
services.AddSingleton<MarketHistoryService>();
services.AddSingleton<TickChartService>();
services.AddSingleton<SymbolChartService>();
services.AddSingleton<SymbolMapCatalog>();
services.AddSingleton<UpdateService>();
services.AddSingleton(AppLogBuffer.Instance);
services.AddSingleton<McpControl>();
services.AddSingleton<ICaptureReads, DuckCaptureReads>();
// Scoped services get one instance per interactive server circuit, so each connection has its own
// AppState and QueryTabs while the singletons are shared.
services.AddScoped<AppState>();
services.AddScoped<QueryTabs>();
services.AddScoped<IWindowChrome, NativeWindowChrome>();
services.AddScoped<IFileDialog, NullFileDialog>();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

// Resolving these singletons here creates them before the host starts and keeps the references
// used for the explicit disposal after shutdown.
var db = app.Services.GetRequiredService<ConfigDb>();
var md = app.Services.GetRequiredService<MarketDataStore>();
var sink = app.Services.GetRequiredService<DuckDbSink>();
var tc = app.Services.GetRequiredService<TcAccountStore>();
sink.AttachMelroro(TCAPI.GetManager(), tc.NameOf);
// The account store pulls cached log lines from the sink through this delegate.
tc.LogCapture = sink.DrainCachedLogs;
var trading = app.Services.GetRequiredService<TradingService>();
var history = app.Services.GetRequiredService<MarketHistoryService>();
var sampler = new MelroroRateSampler(tc, sink, md);
var mcp = new McpHost(app.Services);
await mcp.StartAsync();
tc.StartAutoStartAccounts();

await app.StartAsync();
await app.WaitForShutdownAsync();

// The sink is disposed after the services that were built on it or attached to it, and the market
// data store after the sink that wraps it. Shutting down TCAPI comes after every store that uses
// its manager.
await mcp.DisposeAsync();
trading.Dispose();
history.Dispose();
tc.Dispose();
sampler.Dispose();
sink.Dispose();
md.Dispose();
db.Dispose();
TCAPI.Shutdown();
