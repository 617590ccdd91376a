// Stand-in for the wrapper package LightweightCharts.Blazor: a crosshair move, with each series' item under it.
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Series;

namespace LightweightCharts.Blazor.Models.Events;

public class MouseEventParams<H> where H : struct
{
    /// <summary>Null when the crosshair is off the data.</summary>
    public H? Time { get; set; }
    public SeriesPrice<H>[] SeriesPrices { get; set; } = [];
}

public class SeriesPrice<H>
{
    /// <summary>The same instance AddSeries returned.</summary>
    public ISeriesApi<H> SeriesApi { get; set; } = default!;
    /// <summary>SingleValueData for a line, CandlestickData for candles.</summary>
    public ISeriesData<H> DataItem { get; set; } = default!;
}
