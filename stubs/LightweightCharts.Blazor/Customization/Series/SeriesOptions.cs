// Stand-in for the wrapper package LightweightCharts.Blazor: series options. Every field is nullable and only set
// fields reach the chart, so ApplyOptions changes just what is set.
using System.Drawing;
using System.Text.Json.Serialization;
using LightweightCharts.Blazor.Customization.Enums;

namespace LightweightCharts.Blazor.Customization.Series;

public class LineStyleOptions
{
    public Color? Color { get; set; }
    public int? LineWidth { get; set; }
    public bool? CrosshairMarkerVisible { get; set; }
    public bool? Visible { get; set; }
    public string? Title { get; set; }
    public PriceFormatOptions? PriceFormat { get; set; }
    public bool? PriceLineVisible { get; set; }
    public bool? LastValueVisible { get; set; }
}

public class CandlestickStyleOptions
{
    public Color? UpColor { get; set; }
    public Color? DownColor { get; set; }
    public Color? BorderUpColor { get; set; }
    public Color? BorderDownColor { get; set; }
    public Color? WickUpColor { get; set; }
    public Color? WickDownColor { get; set; }
    public PriceFormatOptions? PriceFormat { get; set; }
    public bool? PriceLineVisible { get; set; }
}

public class PriceFormatOptions
{
    public PriceFormatType? Type { get; set; }
    public int? Precision { get; set; }
    [JsonPropertyName("minMove")] public double? MinimumMove { get; set; }
}
