// Stand-in for the wrapper package LightweightCharts.Blazor: chart options. Every field is nullable and only set
// fields reach the chart, so ApplyOptions changes just what is set.
using System.Drawing;
using System.Text.Json.Serialization;

namespace LightweightCharts.Blazor.Customization.Chart;

public class ChartOptions
{
    /// <summary>Times given to the chart are Unix milliseconds (else seconds).</summary>
    public bool? TimeInMilliseconds { get; set; }
    public LocalizationOptions? Localization { get; set; }
    public bool? AutoSize { get; set; }
    public TimeScaleOptions? TimeScale { get; set; }
    public LayoutOptions? Layout { get; set; }
    public GridOptions? Grid { get; set; }
    public CrosshairOptions? Crosshair { get; set; }
    public PriceScaleOptions? RightPriceScale { get; set; }
}

public class LocalizationOptions
{
    public JsDelegate? TimeFormatter { get; set; }
}

public class TimeScaleOptions
{
    public bool? TimeVisible { get; set; }
    public bool? SecondsVisible { get; set; }
    public JsDelegate? TickMarkFormatter { get; set; }
    public int? TickMarkMaxCharacterLength { get; set; }
    public double? RightOffset { get; set; }
    public double? MinBarSpacing { get; set; }
    public Color? BorderColor { get; set; }
}

public class LayoutOptions
{
    public Background? Background { get; set; }
    public Color? TextColor { get; set; }
    public int? FontSize { get; set; }
    public string? FontFamily { get; set; }
    public bool? AttributionLogo { get; set; }
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(SolidColor), "solid")]
public abstract class Background
{
}

public class SolidColor : Background
{
    public Color? Color { get; set; }
}

public class GridOptions
{
    [JsonPropertyName("vertLines")] public GridLineOptions? VerticalLines { get; set; }
    [JsonPropertyName("horzLines")] public GridLineOptions? HorizontalLines { get; set; }
}

public class GridLineOptions
{
    public Color? Color { get; set; }
}

public class CrosshairOptions
{
    [JsonPropertyName("vertLine")] public CrosshairLineOption? VerticalLine { get; set; }
    [JsonPropertyName("horzLine")] public CrosshairLineOption? HorizontalLine { get; set; }
}

public class CrosshairLineOption
{
    public Color? Color { get; set; }
    public Color? LabelBackgroundColor { get; set; }
}

public class PriceScaleOptions
{
    public Color? BorderColor { get; set; }
}
