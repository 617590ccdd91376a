// Stand-in for the wrapper package LightweightCharts.Blazor: a series and the time scale, each call handed to
// wwwroot/lightweightChartsBlazor.js.
using LightweightCharts.Blazor.Charts;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Models;

namespace LightweightCharts.Blazor.Series;

internal sealed class SeriesApi<O>(ChartComponent chart, int id) : ISeriesApi<long, O>
{
    public int Id { get; } = id;

    public Task ApplyOptions(O options) => chart.Call("seriesApplyOptions", Id, ChartJson.Write(options!));

    public Task SetData(IEnumerable<ISeriesData<long>> data) =>
        chart.Call("setData", Id, ChartJson.Write(data.Cast<object>().ToArray()));

    public Task Update(ISeriesData<long> item) => chart.Call("update", Id, ChartJson.Write(item));

    public Task SetLineFlat(double[] timeValuePairs) => chart.Call("setLineFlat", Id, timeValuePairs);

    public Task AppendLineFlat(double[] timeValuePairs) => chart.Call("appendLineFlat", Id, timeValuePairs);
}

internal sealed class TimeScaleApi(ChartComponent chart) : ITimeScaleApi<long>
{
    private EventHandler<LogicalRange>? _visibleLogicalRangeChanged;

    public event EventHandler<LogicalRange> VisibleLogicalRangeChanged
    {
        add
        {
            _visibleLogicalRangeChanged += value;
            _ = chart.Listen("range");
        }
        remove => _visibleLogicalRangeChanged -= value;
    }

    internal void Raise(LogicalRange? range) => _visibleLogicalRangeChanged?.Invoke(this, range!);

    public Task ScrollToRealTime() => chart.Call("scrollToRealTime");

    public Task FitContent() => chart.Call("fitContent");

    public Task SetVisibleLogicalRange(LogicalRange range) => chart.Call("setVisibleLogicalRange", range);

    public Task<LogicalRange?> GetVisibleLogicalRange() => chart.Get<LogicalRange?>("getVisibleLogicalRange");
}
