// Stand-in for the wrapper package LightweightCharts.Blazor: a series on the chart and the chart's time scale.
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Models;

namespace LightweightCharts.Blazor.Series;

/// <summary>
/// Times are those of the chart (Unix ms with TimeInMilliseconds). Items at a time not after the previous one are
/// merged into it (same time: the later item wins) or dropped (earlier time) before they reach the chart.
/// </summary>
public interface ISeriesApi<H>
{
    Task SetData(IEnumerable<ISeriesData<H>> data);
    Task Update(ISeriesData<H> item);
    /// <summary>Replaces the line's points with <c>[time0, value0, time1, value1, …]</c>.</summary>
    Task SetLineFlat(double[] timeValuePairs);
    /// <summary>Adds <c>[time0, value0, time1, value1, …]</c> after the line's last point.</summary>
    Task AppendLineFlat(double[] timeValuePairs);
}

public interface ISeriesApi<H, O> : ISeriesApi<H>
{
    /// <summary>Only the set fields of <paramref name="options"/> change.</summary>
    Task ApplyOptions(O options);
}

public interface ITimeScaleApi<H>
{
    Task ScrollToRealTime();
    Task FitContent();
    Task SetVisibleLogicalRange(LogicalRange range);
    Task<LogicalRange?> GetVisibleLogicalRange();
    /// <summary>Raised with null when the chart has no data in view.</summary>
    event EventHandler<LogicalRange> VisibleLogicalRangeChanged;
}
