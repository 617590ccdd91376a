// Stand-in for the wrapper package LightweightCharts.Blazor: a JS function given to the chart by its global path.
namespace LightweightCharts.Blazor.Customization;

public sealed class JsDelegate(string jsPath)
{
    public string JsPath { get; } = jsPath;
}
