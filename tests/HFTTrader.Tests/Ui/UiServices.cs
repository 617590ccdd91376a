using Bunit;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Microsoft.AspNetCore.Components;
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
        h.Register(ctx.Services)
            .AddScoped<AppState>().AddScoped<QueryTabs>()
            .AddScoped<IWindowChrome, NativeWindowChrome>().AddScoped<IFileDialog, NullFileDialog>();
        return ctx;
    }

    /// <summary>Acts on the renderer's thread, so a component's own timer cannot re-render in between.</summary>
    public static void Do<T>(this IRenderedComponent<T> cut, Action act) where T : IComponent =>
        cut.InvokeAsync(act).GetAwaiter().GetResult();

    public static void Click<T>(this IRenderedComponent<T> cut, string selector) where T : IComponent =>
        cut.Do(() => cut.Find(selector).Click());
}
