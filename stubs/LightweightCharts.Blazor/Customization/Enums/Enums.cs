// Stand-in for the wrapper package LightweightCharts.Blazor: the enums the UI uses.
namespace LightweightCharts.Blazor.Customization.Enums;

public enum SeriesType
{
    Line,
    Candlestick,
}

public enum PriceFormatType
{
    Price,
}
