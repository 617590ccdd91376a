using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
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
