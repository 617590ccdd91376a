// Stand-in for the wrapper package LightweightCharts.Blazor: the data items of a series, at time H.
namespace LightweightCharts.Blazor.DataItems;

public interface ISeriesData<H>
{
    H Time { get; set; }
}

/// <summary>A time with no value: the line breaks there.</summary>
public class WhitespaceData<H> : ISeriesData<H>
{
    public H Time { get; set; } = default!;
}

public class SingleValueData<H> : WhitespaceData<H>
{
    public double Value { get; set; }
}

public class LineData<H> : SingleValueData<H>
{
}

public class CandlestickData<H> : WhitespaceData<H>
{
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
}
