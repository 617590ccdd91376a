using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// An order book, drawn as a ladder — one symbol of one account; the parent supplies both. Store changes arrive
/// on <see cref="TcAccountStore.Changed"/>; the book itself is polled on its own beat, below.
/// </summary>
public class DepthLadder : ComponentBase, IDisposable
{
    [Inject] private TcAccountStore Tc { get; set; } = default!;

    /// <summary>Which account — <see cref="TCAccountRecord.Id"/>.</summary>
    [Parameter] public long AccountId { get; set; }

    /// <summary>Which symbol. Changing it is a different subject, so it clears <see cref="_frozen"/> and the
    /// last error.</summary>
    [Parameter] public string? SymbolKey { get; set; }

    // Ten rows a side unless the parent asks for one of OrderBookFmt.LevelChoices.
    [Parameter] public int InitialLevels { get; set; } = 10;
    private int _levels = 10;

    private bool _frozen;
    private TcAccountStore.TcOrderBookRow? _frozenRow;
    private DateTime _frozenAt;
    private bool _busy;
    private string? _err;

    // ── the book, read from the store every render: no event carries it ────────────────────────────
    private TCAccountRecord? Rec => Tc.ByItaid(AccountId);

    /// <summary>
    /// Null when the account is gone or no symbol is chosen; otherwise whatever the store holds for
    /// that pair, which may itself be null.
    /// </summary>
    private TcAccountStore.TcOrderBookRow? Live
    {
        get
        {
            var rec = Rec;
            return rec is null || string.IsNullOrEmpty(SymbolKey)
                ? null : Tc.OrderBookRow(rec.Id, SymbolKey);
        }
    }

    /// <summary>What the ladder paints — the frozen snapshot when paused, else the live book.</summary>
    private TcAccountStore.TcOrderBookRow? Shown => _frozen && _frozenRow is not null ? _frozenRow : Live;

    /// <summary>The adapter cannot serve this symbol, and says so — an empty catalogue (symbols not yet loaded)
    /// cannot say <i>no</i>.</summary>
    private bool BrokerHasNoBook(TCAccountRecord rec)
    {
        // An adapter that is absent or has an empty symbol catalogue returns false, so "no book"
        // is only claimed when the catalogue is loaded and rejects the symbol.
        var a = Tc.Adapter(rec.Id);
        return a is not null && a.Symbols.Count > 0 && !a.SymbolSupportsOrderBook(SymbolKey);
    }

    // ── the control ────────────────────────────────────────────────────────────────────────────────
    private void Unfreeze()
    {
        _frozen = false;
        _frozenRow = null;
    }

    /// <summary>Turns the book's subscription on or off, off the render thread; a failure's message is kept
    /// for display.</summary>
    private async Task Stream(bool on)
    {
        var rec = Rec;
        // _busy drops a second click while a request is in flight; no account or no symbol means
        // nothing to subscribe.
        if (_busy || rec is null || string.IsNullOrEmpty(SymbolKey)) return;

        _busy = true;
        _err = null;
        // The key is captured before the await so a SymbolKey change mid-request cannot switch
        // which symbol the call targets.
        var key = SymbolKey;
        try
        {
            // Task.Run keeps the possibly blocking subscription call off the render thread.
            var done = await Task.Run(() => Tc.SetOrderBookSubscription(rec.Id, key, on));

            if (!done.Ok) _err = done.Message;
            // Unfreezing runs even when the unsubscribe failed.
            if (!on) Unfreeze();   // unsubscribed: nothing stays frozen
        }
        finally { _busy = false; }
    }

    // ── the render ─────────────────────────────────────────────────────────────────────────────────
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
#pragma warning disable 219, 414
        var rec = Rec;
        if (rec is null || string.IsNullOrEmpty(SymbolKey))
        {
            __builder.AddMarkupContent(0, "<div class=\"uempty\">Select a symbol to see its order book.</div>");
            return;
        }
        var live = Live;
        var row = Shown;
        var b = row?.Last;
        bool streaming = live is not null;
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "class", "l2");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "l2-tools");
        foreach (var n in OrderBookFmt.LevelChoices)
        {
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "class", "mpill " + ((_levels == n) ? "active" : null));
            __builder.AddAttribute(7, "title", n + " levels a side");
            __builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _levels = n));
            __builder.AddContent(9, n);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(10, "<span class=\"sp\"></span>");
        // Freezing needs a book to hold; once frozen the button always leads back to the live book.
        if (_frozen || b is not null)
        {
            __builder.OpenElement(11, "button");
            __builder.AddAttribute(12, "class", "uact " + ((_frozen) ? "on" : null));
            __builder.AddAttribute(13, "title", _frozen ? "Back to the live book" : "Hold the ladder as it is now");
            __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                if (_frozen) { Unfreeze(); return; }
                _frozenRow = Live;
                _frozenAt = DateTime.UtcNow;
                _frozen = _frozenRow is not null;
            }));
            __builder.AddContent(15, _frozen ? "▶ LIVE" : "❚❚ FREEZE");
            __builder.CloseElement();
        }
        __builder.OpenElement(16, "button");
        __builder.AddAttribute(17, "class", "sub-pill " + (streaming ? "on" : "off"));
        __builder.AddAttribute(18, "disabled", _busy);
        __builder.AddAttribute(19, "title", streaming ? "Stop streaming this book" : "Stream this book");
        __builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Stream(!streaming)));
        __builder.AddContent(21, _busy ? "…" : streaming ? "STREAM ON" : "STREAM OFF");
        __builder.CloseElement();
        __builder.CloseElement();
        if (_err is not null)
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "err");
            __builder.AddContent(24, _err);
            __builder.CloseElement();
        }
        if (BrokerHasNoBook(rec))
        {
            __builder.OpenElement(25, "div");
            __builder.AddAttribute(26, "class", "uempty");
            __builder.AddContent(27, "The broker publishes no order book for " + SymbolKey + ".");
            __builder.CloseElement();
        }
        else if (row is null)
            __builder.AddMarkupContent(28, "<div class=\"uempty\">This book is not streaming.</div>");
        else if (b is null)
            __builder.AddMarkupContent(29, "<div class=\"uempty pending\">waiting for the first book…</div>");
        else
        {
            var age = OrderBookFmt.Age(b, DateTime.UtcNow);
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "l2-sum");
            __builder.AddContent(32, "SPREAD ");
            __builder.OpenElement(33, "b");
            __builder.AddContent(34, OrderBookFmt.Spread(b));
            __builder.CloseElement();
            __builder.AddContent(35, " · LEVELS ");
            __builder.OpenElement(36, "b");
            __builder.AddContent(37, OrderBookFmt.Levels(b));
            __builder.CloseElement();
            __builder.AddContent(38, " · BID ");
            __builder.OpenElement(39, "b");
            __builder.AddContent(40, OrderBookFmt.SharePct(b) + "%");
            __builder.CloseElement();
            __builder.OpenElement(41, "span");
            if (_frozen)
            {
                __builder.AddAttribute(42, "class", "warn");
                __builder.AddContent(43, "FROZEN " + _frozenAt.ToLocalTime().Clock());
            }
            else
            {
                __builder.AddAttribute(44, "class", "o-age " + ((ConnHealth.IsStale(age)) ? "stale" : null));
                __builder.AddContent(45, ConnHealth.AgeText(age));
            }
            __builder.CloseElement();
            __builder.CloseElement();
            var max = OrderBookFmt.MaxVolume(b, _levels);
            int asks = Math.Min(_levels, b.Asks.Length), bids = Math.Min(_levels, b.Bids.Length);
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "l2-ladder");
            // Asks run from the deepest shown level down to the best, so both best prices meet at the spread.
            for (int i = asks - 1; i >= 0; i--)
                Level(__builder, "ask", b.Asks[i], b.Digits, max);
            __builder.OpenElement(48, "div");
            __builder.AddAttribute(49, "class", "l2-spread");
            __builder.AddContent(50, "spread " + OrderBookFmt.Spread(b));
            __builder.CloseElement();
            for (int i = 0; i < bids; i++)
                Level(__builder, "bid", b.Bids[i], b.Digits, max);
            __builder.CloseElement();
        }
        __builder.CloseElement();
#pragma warning restore 219, 414
    }

    /// <summary>One ladder row: price, lots and the depth bar scaled to the deepest shown level.</summary>
    private static void Level(RenderTreeBuilder __builder, string side, TCBookLevel l, int digits, double max)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "l2-row " + side);
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "l2-depth");
        __builder.AddAttribute(4, "style", "width:" + OrderBookFmt.BarPct(l.Volume, max) + "%");
        __builder.CloseElement();
        __builder.OpenElement(5, "span");
        __builder.AddAttribute(6, "class", "l2-px c-" + side);
        __builder.AddContent(7, OrderBookFmt.Price(l.Price, digits));
        __builder.CloseElement();
        __builder.OpenElement(8, "span");
        __builder.AddAttribute(9, "class", "l2-lots");
        __builder.AddContent(10, OrderBookFmt.Lots(l.Volume));
        __builder.CloseElement();
        __builder.CloseElement();
    }

    // ── life ───────────────────────────────────────────────────────────────────────────────────────
    private string? _lastKey;

    protected override void OnParametersSet()
    {
        // _lastKey is null only before the first parameter set, so InitialLevels is read once; a
        // value outside LevelChoices falls back to 10.
        if (_lastKey == null)
            _levels = OrderBookFmt.LevelChoices.Contains(InitialLevels) ? InitialLevels : 10;
        if (_lastKey != SymbolKey) { Unfreeze(); _err = null; _lastKey = SymbolKey; }   // a different subject: its freeze and its error go
    }

    protected override void OnInitialized()
    {
        Tc.Changed += OnStoreChanged;
        // Polls every 120 ms on a thread-pool thread, so Beat must not touch render state
        // directly.
        _beat = new Timer(_ => Beat(), null, 120, 120);
    }

    private long _paintedSeq = -1;
    private long _paintedTick;     // TickCount64 of the last paint

    private void Beat()
    {
        // Frozen paints the snapshot; there is nothing to poll.
        if (_frozen || _disposed) return;

        // -1 stands for no book, matching the initial _paintedSeq, so a missing book repaints only
        // on the one-second fallback.
        long seq = -1;
        try
        {
            var rec = Rec;
            if (rec is not null && !string.IsNullOrEmpty(SymbolKey)
                && Tc.Adapter(rec.Id) is { } a
                && a.OrderBooks.TryGetValue(SymbolKey, out var item))
                seq = item.Processed;
        }
        catch { return; }       // the next beat retries

        // Repaint when the book advanced, and at least once a second regardless.
        var now = Environment.TickCount64;
        // With an unchanged sequence, a repaint still happens once 1000 ms have passed since the
        // last one.
        if (seq == _paintedSeq && now - _paintedTick < 1000) return;
        _paintedSeq = seq;
        _paintedTick = now;

        // Marshals the repaint onto the renderer's context; the disposed check covers a beat
        // queued just before disposal.
        InvokeAsync(() => { if (!_disposed) StateHasChanged(); });
    }

    private void OnStoreChanged() => InvokeAsync(() => { if (!_disposed) StateHasChanged(); });

    private Timer? _beat;
    private volatile bool _disposed;

    /// <summary>
    /// The flag is set before the timer is disposed so a beat already running sees it and skips its
    /// repaint.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        _beat?.Dispose();
        Tc.Changed -= OnStoreChanged;
    }
}
