using Bunit;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Microsoft.Extensions.DependencyInjection;

namespace HFTTrader.Tests.Ui;

/// <summary>A bUnit context holding the registrations of HFTTrader.Web/Program.cs over a <see cref="CoreHost"/>;
/// the browser scripts are not there, so JS interop answers loosely.</summary>
public static class UiServices
{
    public static BunitContext Context(CoreHost h)
    {
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var chart = new TickChartService(h.Sink, h.Md);
        ctx.Services.AddSingleton(h.Db).AddSingleton(h.Md).AddSingleton(h.Sink).AddSingleton(h.Tc)
            .AddSingleton(new TcValidationService()).AddSingleton(h.Trading).AddSingleton(h.History)
            .AddSingleton(chart).AddSingleton(new SymbolChartService(chart, h.Tc)).AddSingleton(new SymbolMapCatalog())
            .AddSingleton(new UpdateService(h.Db)).AddSingleton(AppLogBuffer.Instance).AddSingleton(new McpControl(h.Db))
            .AddSingleton<ICaptureReads>(new DuckCaptureReads(h.Sink))
            .AddScoped<AppState>().AddScoped<QueryTabs>()
            .AddScoped<IWindowChrome, NativeWindowChrome>().AddScoped<IFileDialog, NullFileDialog>();
        return ctx;
    }
}
