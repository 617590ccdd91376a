// Stand-in for the wrapper package LightweightCharts.Blazor: the chart component. It draws with the npm package
// lightweight-charts through wwwroot/lightweightChartsBlazor.js; the page loads both scripts
// (_content/LightweightCharts.Blazor/lightweight-charts.standalone.production.js, then lightweightChartsBlazor.js).
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Customization.Enums;
using LightweightCharts.Blazor.DataItems;
using LightweightCharts.Blazor.Models;
using LightweightCharts.Blazor.Models.Events;
using LightweightCharts.Blazor.Series;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace LightweightCharts.Blazor.Charts;

public class ChartComponent : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = default!;

    private readonly TaskCompletionSource _initialization = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Dictionary<int, ISeriesApi<long>> _series = [];
    private readonly HashSet<string> _listening = [];
    private ElementReference _element;
    private DotNetObjectReference<ChartComponent>? _self;
    private TimeScaleApi? _timeScale;
    private EventHandler<MouseEventParams<long>>? _crosshairMoved;
    private int _id;

    /// <summary>Completes once the chart exists in the page; faults when it could not be made.</summary>
    public Task InitializationCompleted => _initialization.Task;

    public event EventHandler<MouseEventParams<long>> CrosshairMoved
    {
        add
        {
            _crosshairMoved += value;
            _ = Listen("crosshair");
        }
        remove => _crosshairMoved -= value;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "width:100%;height:100%");
        builder.AddElementReferenceCapture(2, element => _element = element);
        builder.CloseElement();
    }

    // The chart draws into the div itself; re-rendering it would add nothing.
    protected override bool ShouldRender() => false;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;
        try
        {
            _self = DotNetObjectReference.Create(this);
            _id = await Js.InvokeAsync<int>("lightweightChartsBlazor.createChart", _element, _self);
            _initialization.TrySetResult();
        }
        catch (Exception e)
        {
            _initialization.TrySetException(e);
        }
    }

    public Task ApplyOptions(ChartOptions options) => Call("applyOptions", ChartJson.Write(options));

    public async Task<ISeriesApi<long, O>> AddSeries<O>(SeriesType seriesType, O options, int paneIndex = 0)
    {
        var id = await Get<int>("addSeries", seriesType.ToString(), ChartJson.Write(options!), paneIndex);
        var series = new SeriesApi<O>(this, id);
        _series[id] = series;
        return series;
    }

    public async Task RemoveSeries(ISeriesApi<long> seriesApi)
    {
        foreach (var (id, series) in _series)
        {
            if (!ReferenceEquals(series, seriesApi))
                continue;
            _series.Remove(id);
            await Call("removeSeries", id);
            return;
        }
    }

    public Task<ITimeScaleApi<long>> TimeScale() => Task.FromResult<ITimeScaleApi<long>>(_timeScale ??= new TimeScaleApi(this));

    internal Task Call(string function, params object?[] args) =>
        Js.InvokeVoidAsync("lightweightChartsBlazor." + function, [_id, .. args]).AsTask();

    internal Task<T> Get<T>(string function, params object?[] args) =>
        Js.InvokeAsync<T>("lightweightChartsBlazor." + function, [_id, .. args]).AsTask();

    /// <summary>Asks the script to report an event kind ("crosshair", "range") once someone handles it.</summary>
    internal async Task Listen(string kind)
    {
        try
        {
            await InitializationCompleted;
            if (_listening.Add(kind))
                await Call("listen", kind);
        }
        catch
        {
            // no chart in the page: nothing to report
        }
    }

    /// <summary>
    /// <paramref name="values"/> holds, per series in <paramref name="seriesIds"/>, [value] for a line or
    /// [open, high, low, close] for candles.
    /// </summary>
    [JSInvokable]
    public void OnCrosshairMoved(long? time, int[] seriesIds, double[][] values)
    {
        var prices = new List<SeriesPrice<long>>(seriesIds.Length);
        for (int i = 0; i < seriesIds.Length; i++)
        {
            if (!_series.TryGetValue(seriesIds[i], out var series))
                continue;
            ISeriesData<long> item = values[i] is [var value]
                ? new SingleValueData<long> { Time = time ?? 0, Value = value }
                : new CandlestickData<long> { Time = time ?? 0, Open = values[i][0], High = values[i][1], Low = values[i][2], Close = values[i][3] };
            prices.Add(new SeriesPrice<long> { SeriesApi = series, DataItem = item });
        }
        _crosshairMoved?.Invoke(this, new MouseEventParams<long> { Time = time, SeriesPrices = [.. prices] });
    }

    [JSInvokable]
    public void OnVisibleLogicalRangeChanged(double? from, double? to) =>
        _timeScale?.Raise(from is { } f && to is { } t ? new LogicalRange { From = f, To = t } : null);

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_id != 0)
                await Js.InvokeVoidAsync("lightweightChartsBlazor.remove", _id);
        }
        catch (Exception e) when (e is JSDisconnectedException or JSException or TaskCanceledException)
        {
            // the page is already gone
        }
        _self?.Dispose();
    }
}
