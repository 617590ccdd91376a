/*
 * Registers a .NET callback with the page's hftTheme.watch script so that a theme change invokes
 * the supplied handler, and unregisters that callback on disposal.
 */
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

public sealed class ChartThemeWatch(IJSRuntime js, Func<Task> onChange) : IAsyncDisposable
{
    private readonly IJSRuntime _js = js;
    private readonly Func<Task> _onChange = onChange;
    private DotNetObjectReference<ChartThemeWatch>? _ref;
    private int _id;

    public async Task StartAsync()
    {
        _ref = DotNetObjectReference.Create(this);
        try { _id = await _js.InvokeAsync<int>("hftTheme.watch", _ref); }
        catch { }
    }

    [JSInvokable]
    public Task ThemeChanged() => _onChange();

    public async ValueTask DisposeAsync()
    {
        try
        {
            // An id of zero means StartAsync was never run or its interop call failed, so no
            // unwatch call is made.
            if (_id != 0)
                await _js.InvokeVoidAsync("hftTheme.unwatch", _id);
        }
        catch { }
        _ref?.Dispose();
        _ref = null;
    }
}
