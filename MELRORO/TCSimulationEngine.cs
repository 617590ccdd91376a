using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;

namespace MELRORO;

/// <summary>
/// TCSimulationEngine emulates a trading session for a set of symbols.
/// </summary>
public class TCSimulationEngine : IDisposable
{
    private const string Benchmark1KSymbolKey = "BENCHMARK1K";
    private const string Benchmark10KSymbolKey = "BENCHMARK10K";
    private const string Benchmark100KSymbolKey = "BENCHMARK100K";
    private const string Benchmark500KSymbolKey = "BENCHMARK500K";
    private const string Benchmark1MLNSymbolKey = "BENCHMARK1MLN";
    private const int DefaultTicksPerSecond = 10;

    private bool _disposed = false;

    // Maximum number of trades to keep in history to prevent memory leaks
    private const int MaxTradesHistorySize = 10000;

    // Maximum order-book frames emitted per second per symbol, regardless of
    // the symbol's tick rate.
    public const double MaxBooksPerSecond = 100.0;

    // Subscriber handlers (quotes, books) run on the generator thread.
    public Action<TCOrderResponse>? OnOrderResponse { get; set; }

    // Guards the symbol and trade state.
    private readonly object _lockObject = new object();

    public int QuoteIntervalMs { get; set; } = 100; // Default 100ms = 10 quotes/sec per symbol

    // Generator wiring. Created once and never replaced, so Stop() can safely
    // Set() it even after the generator thread has exited.
    private readonly AutoResetEvent _wake = new AutoResetEvent(false);
    private Thread? _generatorThread;
    private volatile bool _generatorStop;

    // Immutable snapshot of the currently active symbols (subscribed, or wanted
    // as an order-book stream). Rebuilt under _lockObject when subscriptions
    // change; the generator only ever reads it.
    private volatile TCSimulationQuote[] _active = Array.Empty<TCSimulationQuote>();

    // Backlog caps per symbol: the BACKLOG cap bounds the catch-up debt after a
    // stall (older due ticks are skipped), the SLICE cap bounds how many ticks
    // one symbol emits in a single generator pass.
    private const double MaxBacklogSeconds = 0.1;
    private const double MaxSliceSeconds = 0.002;

    // Upper bound of a generator rest; Subscribe's Set() wakes it early.
    private const int MaxIdleSleepMs = 50;

    public Dictionary<string, TCSimulationTrade> Trades { get; } = new Dictionary<string, TCSimulationTrade>
    {
        { "T1", new TCSimulationTrade { TradeID = "T1", SymbolKey = "EURUSD", SymbolName = "Euro vs US Dollar", Direction = TCTradeDirection.BUY, LotSize = 1.0, OpenPrice = 1.0842, OpenTime = DateTime.UtcNow.AddHours(-1) } },
        { "T2", new TCSimulationTrade { TradeID = "T2", SymbolKey = "GBPUSD", SymbolName = "British Pound vs US Dollar", Direction = TCTradeDirection.SELL, LotSize = 0.5, OpenPrice = 1.2715, OpenTime = DateTime.UtcNow.AddHours(-2) } }
    };

    public Dictionary<string, TCSimulationTrade> TradesHistory { get; } = new Dictionary<string, TCSimulationTrade>
    {
        { "TH1", new TCSimulationTrade { TradeID = "TH1", SymbolKey = "EURUSD", SymbolName = "Euro vs US Dollar", Direction = TCTradeDirection.BUY, LotSize = 1.0, OpenPrice = 1.0785, OpenTime = DateTime.UtcNow.AddHours(-5), ClosePrice = 1.0835, CloseTime = DateTime.UtcNow.AddHours(-4), ProfitLoss = 500.0, Comment = "Test Buy Trade" } },
        { "TH2", new TCSimulationTrade { TradeID = "TH2", SymbolKey = "GBPUSD", SymbolName = "British Pound vs US Dollar", Direction = TCTradeDirection.SELL, LotSize = 0.5, OpenPrice = 1.272, OpenTime = DateTime.UtcNow.AddHours(-3), ClosePrice = 1.267, CloseTime = DateTime.UtcNow.AddHours(-2), ProfitLoss = 250.0, Comment = "Test Sell Trade" } },
        { "TH3", new TCSimulationTrade { TradeID = "TH3", SymbolKey = "USDJPY", SymbolName = "US Dollar vs Japanese Yen", Direction = TCTradeDirection.BUY, LotSize = 1.0, OpenPrice = 149.5, OpenTime = DateTime.UtcNow.AddHours(-2), ClosePrice = 150.0, CloseTime = DateTime.UtcNow.AddHours(-1), ProfitLoss = 333.33, Comment = "Test Buy Trade" } },
        { "TH4", new TCSimulationTrade { TradeID = "TH4", SymbolKey = "XAUUSD", SymbolName = "Gold vs US Dollar", Direction = TCTradeDirection.SELL, LotSize = 0.1, OpenPrice = 2305.0, OpenTime = DateTime.UtcNow.AddHours(-1), ClosePrice = 2300.0, CloseTime = DateTime.UtcNow, ProfitLoss = 50.0, Comment = "Test Sell Trade" } }
    };

    public TCSimulationEngine(bool enableBenchmark1K = false, bool enableBenchmark10K = false, bool enableBenchmark100K = false, bool enableBenchmark500K = false, bool enableBenchmark1MLN = false)
    {
        Symbols = BuildSymbols(enableBenchmark1K, enableBenchmark10K, enableBenchmark100K, enableBenchmark500K, enableBenchmark1MLN);

    }

    public Dictionary<string, TCSimulationQuote> Symbols { get; }

    private static Dictionary<string, TCSimulationQuote> BuildSymbols(
        bool enableBenchmark1K,
        bool enableBenchmark10K,
        bool enableBenchmark100K,
        bool enableBenchmark500K,
        bool enableBenchmark1MLN)
    {
        var symbols = new Dictionary<string, TCSimulationQuote>
        {
            { "WS30", new TCSimulationQuote { SymbolKey = "WS30", SymbolName = "Wall Street 30", Digits = 0 } },
            { "SPX500", new TCSimulationQuote { SymbolKey = "SPX500", SymbolName = "S&P 500", Digits = 1 } },
            { "XAUUSD", new TCSimulationQuote { SymbolKey = "XAUUSD", SymbolName = "Gold vs US Dollar", Digits = 2 } },
            { "USDJPY", new TCSimulationQuote { SymbolKey = "USDJPY", SymbolName = "US Dollar vs Japanese Yen", Digits = 3 } },
            { "USDCHF", new TCSimulationQuote { SymbolKey = "USDCHF", SymbolName = "US Dollar vs Swiss Franc", Digits = 4 } },
            { "EURUSD", new TCSimulationQuote { SymbolKey = "EURUSD", SymbolName = "Euro vs US Dollar", Digits = 5 } },
            { "GBPUSD", new TCSimulationQuote { SymbolKey = "GBPUSD", SymbolName = "British Pound vs US Dollar", Digits = 5 } },
            { "AUDUSD", new TCSimulationQuote { SymbolKey = "AUDUSD", SymbolName = "Australian Dollar vs US Dollar", Digits = 5 } },
            { "USDCAD", new TCSimulationQuote { SymbolKey = "USDCAD", SymbolName = "US Dollar vs Canadian Dollar", Digits = 5 } },
            { "NZDUSD", new TCSimulationQuote { SymbolKey = "NZDUSD", SymbolName = "New Zealand Dollar vs US Dollar", Digits = 5 } },
            { "EURGBP", new TCSimulationQuote { SymbolKey = "EURGBP", SymbolName = "Euro vs British Pound", Digits = 5 } },
            { "EURJPY", new TCSimulationQuote { SymbolKey = "EURJPY", SymbolName = "Euro vs Japanese Yen", Digits = 3 } },
            { "GBPJPY", new TCSimulationQuote { SymbolKey = "GBPJPY", SymbolName = "British Pound vs Japanese Yen", Digits = 3 } },
            { "AUDJPY", new TCSimulationQuote { SymbolKey = "AUDJPY", SymbolName = "Australian Dollar vs Japanese Yen", Digits = 3 } },
            { "EURCHF", new TCSimulationQuote { SymbolKey = "EURCHF", SymbolName = "Euro vs Swiss Franc", Digits = 4 } },
            { "GBPCHF", new TCSimulationQuote { SymbolKey = "GBPCHF", SymbolName = "British Pound vs Swiss Franc", Digits = 4 } },
            { "BTCUSD", new TCSimulationQuote { SymbolKey = "BTCUSD", SymbolName = "Bitcoin vs US Dollar", Digits = 2 } },
            { "ETHUSD", new TCSimulationQuote { SymbolKey = "ETHUSD", SymbolName = "Ethereum vs US Dollar", Digits = 2 } }
        };

        AddBenchmarkSymbolIfEnabled(symbols, enableBenchmark1K, Benchmark1KSymbolKey, "Benchmark 1K");
        AddBenchmarkSymbolIfEnabled(symbols, enableBenchmark10K, Benchmark10KSymbolKey, "Benchmark 10K");
        AddBenchmarkSymbolIfEnabled(symbols, enableBenchmark100K, Benchmark100KSymbolKey, "Benchmark 100K");
        AddBenchmarkSymbolIfEnabled(symbols, enableBenchmark500K, Benchmark500KSymbolKey, "Benchmark 500K");
        AddBenchmarkSymbolIfEnabled(symbols, enableBenchmark1MLN, Benchmark1MLNSymbolKey, "Benchmark 1MLN");

        return symbols;
    }

    private static void AddBenchmarkSymbolIfEnabled(
        Dictionary<string, TCSimulationQuote> symbols,
        bool isEnabled,
        string symbolKey,
        string symbolName)
    {
        if (!isEnabled)
        {
            return;
        }

        symbols[symbolKey] = new TCSimulationQuote
        {
            SymbolKey = symbolKey,
            SymbolName = symbolName,
            Digits = 2
        };
    }

    public bool IsRunning { get; set; }
    public System.Threading.Timer? QuoteTimer { get; set; }

    // Called once per generated tick, for a symbol to which at least one product is subscribed.
    public Action<TCSimulationQuote>? OnQuoteGenerated { get; set; }
    // Called on each throttled depth-of-market refresh for order-book subscribers.
    public Action<TCSimulationQuote, TCBookLevel[], TCBookLevel[]>? OnBookGenerated { get; set; }


    public void Start()
    {
        lock (_lockObject)
        {
            // Both conditions, under the same lock Stop() uses to clear the
            // pair: two generators would emit every paced quote twice.
            if (IsRunning && _generatorThread != null) return;

            IsRunning = true;
            _generatorStop = false;

            // Every admitted symbol starts a fresh, randomly phased pace.
            foreach (var sym in Symbols.Values)
            {
                // Clearing every pace forces RebuildActive to give each admitted symbol a new
                // origin. Without it, a restart would meet the whole pause as backlog.
                sym.PaceActive = false;
            }
            RebuildActive();

            var generator = new Thread(GeneratorLoop)
            {
                IsBackground = true,
                Name = "TCSimulationEngine.Generator",
                Priority = ThreadPriority.AboveNormal
            };
            _generatorThread = generator;
            generator.Start();
        }
    }

    public void Stop()
    {
        Thread? generator;
        lock (_lockObject)
        {
            IsRunning = false;
            _generatorStop = true;
            // The thread is taken and the field cleared under the lock. A Start() racing this call
            // then sees no generator and creates its own.
            generator = _generatorThread;
            _generatorThread = null;
        }

        _wake.Set();
        // Never self-join: Stop() reached from a subscriber handler (which runs on
        // the generator thread) must not wait on itself.
        if (generator is not null && !ReferenceEquals(generator, Thread.CurrentThread))
        {
            // The wait is bounded at 2 s. A handler that blocks cannot hang Stop() forever.
            generator.Join(2000);
        }
    }

    internal bool GeneratorAlive
    {
        get
        {
            // False when never started or after Stop() cleared the field.
            return _generatorThread?.IsAlive == true;
        }
    }

    private void RebuildActive()
    {
        // Called with _lockObject held. An already ticking symbol keeps its
        // pace across the rebuild; a newly admitted one starts a fresh pace.
        var active = new List<TCSimulationQuote>();
        long now = Clock.ElapsedTicks;
        foreach (var sym in Symbols.Values)
        {
            // A symbol is paced while it has either a quote or a book subscriber. Dropping the
            // last of the two stops its pace, and the next admission starts a fresh one.
            bool admitted = sym.IsSubscribed || sym.IsBookSubscribed;
            if (!admitted)
            {
                sym.PaceActive = false;
                continue;
            }

            if (!sym.PaceActive)
            {
                sym.TicksPerSecond = GetTicksPerSecond(sym.SymbolKey);
                // At the default 10 ticks/sec the step is one tenth of Stopwatch.Frequency.
                double step = Stopwatch.Frequency / sym.TicksPerSecond;
                // Random phase within one tick period, so the first tick is
                // due at once or within one period.
                sym.PaceOriginTicks = now - (long)(Random.Shared.NextDouble() * step);
                sym.PaceEmitted = 0;
                sym.PaceActive = true;
            }

            active.Add(sym);
        }
        // The array is replaced whole and never changed in place. The generator's local copy stays
        // consistent while a rebuild runs.
        _active = active.ToArray();
    }

    private void GeneratorLoop()
    {
        // Pace arithmetic runs in Stopwatch ticks.
        double swTicksPerSecond = Stopwatch.Frequency;

        while (!_generatorStop)
        {
            // The snapshot is read once per pass. A rebuild during the pass takes effect on the
            // next one.
            var active = _active;
            long now = Clock.ElapsedTicks;
            long nextDue = long.MaxValue;

            // A throwing tick must never kill this background thread: one fault
            // in the generator would freeze every symbol permanently.
            try
            {
                for (int i = 0; i < active.Length; i++)
                {
                    var symbol = active[i];
                    // A symbol dropped by a concurrent rebuild can still be in this snapshot. Its
                    // cleared PaceActive flag stops it at once.
                    if (!symbol.PaceActive) continue;

                    double ticksPerSec = symbol.TicksPerSecond;
                    long elapsed = now - symbol.PaceOriginTicks;
                    // Ticks owed since the pace origin, truncated. With the default 10 ticks/sec,
                    // 0.35 s elapsed gives due = 3; the fourth tick falls due only at 0.4 s.
                    long due = (long)(elapsed / swTicksPerSecond * ticksPerSec);
                    long backlog = due - symbol.PaceEmitted;

                    // A symbol stale by more than the cap skips the hole forward —
                    // a stall becomes a bounded burst, never a fast-forward.
                    long maxBacklog = Math.Max(1, (long)(ticksPerSec * MaxBacklogSeconds));
                    if (backlog > maxBacklog)
                    {
                        // Moving PaceEmitted forward drops the skipped ticks for good. At 1,000
                        // ticks/sec the cap is 100, so a backlog of 400 emits 100 and forgets 300.
                        symbol.PaceEmitted = due - maxBacklog;
                        backlog = maxBacklog;
                    }

                    // At 1,000,000 ticks/sec the slice is 2,000 ticks. At the default 10 ticks/sec
                    // it rounds to 0 and is raised to 1, so a slow symbol emits one tick per pass.
                    long maxSlice = Math.Max(1, (long)(ticksPerSec * MaxSliceSeconds));
                    if (backlog > maxSlice) backlog = maxSlice;

                    // Book-stream frame cadence: every Nth tick of the SYMBOL's own
                    // pace sequence (PaceEmitted + gen), so the stride is constant in
                    // time across slice boundaries.
                    long bookStride = Math.Max(1L, (long)Math.Ceiling(ticksPerSec / MaxBooksPerSecond));
                    for (long gen = 0; gen < backlog; gen++)
                    {
                        symbol.GenerateQuote();
                        if (symbol.IsSubscribed)
                        {
                            OnQuoteGenerated?.Invoke(symbol);
                        }
                        // The check uses PaceEmitted + gen and not gen alone. A slice that ends
                        // partway through a stride must not restart the count at the next slice.
                        if (symbol.IsBookSubscribed && (symbol.PaceEmitted + gen) % bookStride == 0)
                        {
                            var (bids, asks) = symbol.GenerateBook();
                            OnBookGenerated?.Invoke(symbol, bids, asks);
                        }
                    }
                    // This is advanced only after the whole slice has been emitted. If a handler
                    // throws partway through, the slice is generated again on the next pass.
                    symbol.PaceEmitted += backlog;

                    // Time of the next tick after this slice, rounded up. Waking a fraction early
                    // would find due unchanged and spin an empty pass.
                    long tickDue = symbol.PaceOriginTicks + (long)Math.Ceiling((symbol.PaceEmitted + 1) / ticksPerSec * swTicksPerSecond);
                    if (tickDue < nextDue) nextDue = tickDue;
                }
            }
            catch (Exception)
            {
                // The generator keeps running; the pace catches up on the next pass.
            }

            if (_generatorStop) break;

            // Rest until the next due tick, bounded by MaxIdleSleepMs; with
            // nothing paced the generator parks until Subscribe's Set().
            long sleepTicks = nextDue == long.MaxValue ? MaxIdleSleepMs * TicksPerMs : nextDue - Clock.ElapsedTicks;
            if (sleepTicks <= 0) continue; // past due: pace the late tick immediately

            // Waits are capped at 50 ms, so a Stop() that sets _generatorStop is noticed within
            // that bound even without a Set().
            int sleepMs = (int)Math.Min(MaxIdleSleepMs, Math.Max(1, sleepTicks / TicksPerMs));
            // A wait of 1 ms or less sleeps briefly rather than blocking on the event. Each pass
            // therefore still yields the CPU.
            if (sleepMs <= 1) Thread.Sleep(1);
            else _wake.WaitOne(sleepMs);
        }
    }

    private static readonly long TicksPerMs = Stopwatch.Frequency / 1000;
    // Monotonic pace clock, started once per process.
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    private static double GetTicksPerSecond(string symbolKey)
    {
        // Benchmark symbols tick at their own fixed rates; all others at the default.

        return symbolKey switch
        {
            Benchmark1KSymbolKey => 1_000,
            Benchmark10KSymbolKey => 10_000,
            Benchmark100KSymbolKey => 100_000,
            Benchmark500KSymbolKey => 500_000,
            Benchmark1MLNSymbolKey => 1_000_000,
            _ => DefaultTicksPerSecond
        };
    }

    // --- Subscription API ---

    // Flipping IsSubscribed arms (or disarms) the push stream of a symbol.
    public void SubscribeSymbol(string symbolKey)
    {
        lock (_lockObject)
        {
            if (Symbols.TryGetValue(symbolKey, out var sym))
            {
                sym.IsSubscribed = true;
                // A subscriber must never see zero prices: prime a still
                // quoteless symbol with one real quote.
                if (sym.Ask == 0 && sym.Bid == 0)
                {
                    sym.GenerateQuote();
                }
                // A newly admitted symbol gets a fresh pace origin; a symbol
                // that is already ticking keeps its origin.
                RebuildActive();
            }
        }
        // Wakes a generator that may be resting for up to MaxIdleSleepMs, so the new symbol's
        // first tick is not delayed.
        _wake.Set(); // an idle generator re-arms at once
    }

    public void UnsubscribeSymbol(string symbolKey)
    {
        lock (_lockObject)
        {
            if (Symbols.TryGetValue(symbolKey, out var sym))
            {
                sym.IsSubscribed = false;
                // The symbol leaves the generator unless an order-book
                // subscription still holds it.
                RebuildActive();
            }
        }
    }

    // --- Depth-of-market (order book) push API ---

    // Registers an order-book listener. Synthesises an initial quote if the symbol is quoteless - matching
    // SubscribeSymbol - so the first book frame is never derived from a zero-price snapshot.
    public void SubscribeOrderBook(string symbolKey)
    {
        lock (_lockObject)
        {
            // Unlike SubscribeSymbol, an unknown key throws here instead of being ignored.
            if (!Symbols.TryGetValue(symbolKey, out var sym))
                throw new KeyNotFoundException($"Simulation has no symbol '{symbolKey}'.");
            sym.IsBookSubscribed = true;
            if (sym.Ask == 0 && sym.Bid == 0)
                sym.GenerateQuote();
            // Admission gate = IsSubscribed || IsBookSubscribed, so this flag
            // alone puts the symbol on the generator.
            RebuildActive();
        }
        _wake.Set();
    }

    // Cancels a previously registered order-book listener.
    public void UnsubscribeOrderBook(string symbolKey)
    {
        lock (_lockObject)
        {
            if (Symbols.TryGetValue(symbolKey, out var sym))
            {
                sym.IsBookSubscribed = false;
                RebuildActive();
            }
        }
    }

    public (bool success, string tradeId, double executionPrice, double volume, string errorMessage) OpenTrade(string symbolKey, double lotSize, bool isBuy)
    {
        TCSimulationQuote symbol;

        lock (_lockObject)
        {
            if (!IsRunning)
                return (false, "", 0.0, 0.0, "Simulation engine not running.");
            if (!Symbols.ContainsKey(symbolKey))
                return (false, "", 0.0, 0.0, "Symbol not found.");
            symbol = Symbols[symbolKey];
            if (symbol.Ask == 0 && symbol.Bid == 0)
                symbol.GenerateQuote();
        }

        if (lotSize <= 0)
            return (false, "", 0.0, 0.0, "Invalid lot size.");

        // Prices are read outside the lock while the generator may be updating them. A buy fills
        // at Ask and a sell at Bid.
        double price = isBuy ? symbol.Ask : symbol.Bid;

        var tradeId = Guid.NewGuid().ToString();
        var trade = new TCSimulationTrade
        {
            TradeID = tradeId,
            SymbolKey = symbolKey,
            SymbolName = symbol.SymbolName,
            Direction = isBuy ? TCTradeDirection.BUY : TCTradeDirection.SELL,
            LotSize = lotSize,
            OpenPrice = price,
            OpenTime = DateTime.UtcNow,
            Comment = "Simulated Trade"
        };

        lock (_lockObject)
        {
            Trades[tradeId] = trade;
        }

        var orderResponse = new TCOrderResponse
        {
            IsSuccess = true,
            OrderType = TCOrderType.OPEN,
            OrderID = tradeId,
            SymbolKey = symbolKey,
            LotSize = lotSize,
            Price = price,
            Direction = trade.Direction,
            Comment = trade.Comment,
            ErrorMessage = ""
        };
        OnOrderResponse?.Invoke(orderResponse);

        return (true, tradeId, price, lotSize, "");
    }

    public (bool success, string tradeId, double executionPrice, string errorMessage) CloseTrade(string tradeId)
    {
        TCSimulationTrade trade;
        TCSimulationQuote symbol;
        double closePrice;

        lock (_lockObject)
        {
            if (!IsRunning)
                return (false, "", 0.0, "Simulation engine not running.");
            if (!Trades.ContainsKey(tradeId))
                return (false, "", 0.0, "Trade not found.");

            trade = Trades[tradeId];

            if (!Symbols.ContainsKey(trade.SymbolKey))
                return (false, "", 0.0, "Symbol not found.");

            symbol = Symbols[trade.SymbolKey];
        }

        // A position closes on the opposite side: a buy exits at Bid, a sell at Ask.
        closePrice = trade.Direction == TCTradeDirection.BUY ? symbol.Bid : symbol.Ask;

        // Update trade
        trade.ClosePrice = closePrice;
        trade.CloseTime = DateTime.UtcNow;
        // P&L is the price move times lots times a fixed 100,000 units. A 1-lot buy from 1.0842 to
        // 1.0852 gives 0.0010 × 1 × 100000 = 100.
        trade.ProfitLoss = (trade.Direction == TCTradeDirection.BUY ?
            (closePrice - trade.OpenPrice) :
            (trade.OpenPrice - closePrice)) * trade.LotSize * 100000;

        lock (_lockObject)
        {
            // Remove from active trades
            Trades.Remove(tradeId);

            // Add to history with memory leak protection
            if (TradesHistory.Count >= MaxTradesHistorySize)
            {
                // Remove oldest trade to prevent unlimited growth
                var oldestTradeId = TradesHistory.MinBy(kv => kv.Value.CloseTime).Key;
                TradesHistory.Remove(oldestTradeId);
            }
            TradesHistory[tradeId] = trade;
        }

        var orderResponse = new TCOrderResponse
        {
            IsSuccess = true,
            OrderID = tradeId,
            OrderType = TCOrderType.CLOSE,
            SymbolKey = trade.SymbolKey,
            LotSize = trade.LotSize,
            Price = closePrice,
            Direction = trade.Direction,
            Comment = trade.Comment,
            ErrorMessage = "ALL OK"
        };
        OnOrderResponse?.Invoke(orderResponse);

        return (true, tradeId, closePrice, "");
    }

    // --- Tick history ---

    // Seeded from symbol + UTC hour: deterministic and reproducible. One tick
    // per second, 3600 ticks for the hour.
    public TCQuote[] GetTicks(string symbolKey, DateTime hourUtc)
    {
        TCSimulationQuote symbol;
        lock (_lockObject)
        {
            // An unknown symbol yields an empty array, not an exception.
            if (!Symbols.TryGetValue(symbolKey, out symbol!))
                return Array.Empty<TCQuote>();
        }

        // Truncates to the start of the hour, so any time within an hour gives the same seed and
        // series. 10:37:12 becomes 10:00:00.
        var hourStart = new DateTime(hourUtc.Ticks - hourUtc.Ticks % TimeSpan.TicksPerHour, DateTimeKind.Utc);
        var profile = TCSimulationProfiles.Get(symbolKey, symbol.Digits);
        // HashCode.Combine is randomised per process. The series repeats within one run but can
        // differ between runs.
        var rng = new Random(HashCode.Combine(symbolKey, hourStart.Ticks));
        double pointSize = Math.Pow(10, -symbol.Digits);
        // Step size as a fraction of the profile price. With Digits 5 the point is 0.00001, and 10
        // step points at price 1.0 gives theta 0.0001.
        var theta = profile.StepPoints * pointSize / profile.Price;
        double g = (rng.NextDouble() - .5) * profile.Band;
        // At least one point of spread, so ask stays above bid even when the profile spread is
        // zero.
        double spread = Math.Max(1, profile.SpreadPoints) * pointSize;

        var ticks = new TCQuote[3600];
        for (int i = 0; i < 3600; i++)
        {
            // Uniform noise on [-0.5, 0.5) has standard deviation 1/√12. Multiplying by √3 makes
            // it theta/2 per step. The log offset g is held within ±4 bands.
            g = Math.Clamp(g + theta * (rng.NextDouble() - .5) * Math.Sqrt(3), -4 * profile.Band, 4 * profile.Band);
            double bid = Math.Round(profile.Price * Math.Exp(g), symbol.Digits);
            ticks[i] = new TCQuote(
                hourStart.AddSeconds(i), symbolKey, symbol.SymbolName ?? symbolKey, bid, Math.Round(bid + spread, symbol.Digits));
        }
        return ticks;
    }

    // --- OHLCV generation ---
    // 1440 one-minute bars per day, 4 sub-samples per bar: High/Low are the
    // sub-walk's own extrema, so the OHLC relation holds by construction. Seeded
    // from symbol + day - a reproducible series instead of fresh randomness per call.
    public TCOHLCV GetOHLCV(string symbolKey, DateTime day)
    {
        // The search returns early for an unknown symbol with no bars and an empty name.
        TCSimulationQuote symbol = null!;
        lock (_lockObject)
        {
            if (!Symbols.ContainsKey(symbolKey))
                return new TCOHLCV(symbolKey, "", day, Array.Empty<TCOHLCVPrice>());
            symbol = Symbols[symbolKey];
        }

        var profile = TCSimulationProfiles.Get(symbolKey, symbol.Digits);
        var rng = new Random(HashCode.Combine(symbolKey, day.Date.Ticks));
        double pointSize = Math.Pow(10, -symbol.Digits);
        // Step is 25 times the tick step, and each bar takes four of these sub-steps.
        var theta = profile.StepPoints * pointSize / profile.Price * 25;
        // Pull back toward the profile price each sub-step, capped at 0.2. If the cap is not hit,
        // the walk's long-run spread stays near one Band.
        double lambda = Math.Min(.2, theta * theta / (2 * profile.Band * profile.Band));
        double gClamp = 4 * profile.Band;

        double g = (rng.NextDouble() - .5) * profile.Band;

        var bars = new TCOHLCVPrice[1440];
        double open = Math.Round(profile.Price * Math.Exp(g), symbol.Digits);
        for (int bar = 0; bar < 1440; bar++)
        {
            // The bar starts from the previous close, so consecutive bars join without gaps. High
            // and Low include the open.
            double hh = open, lo = open, close = open;
            for (int s = 0; s < 4; s++)
            {
                g += -lambda * g + theta * (rng.NextDouble() - .5) * Math.Sqrt(3);
                g = Math.Clamp(g, -gClamp, gClamp);
                double p = Math.Round(profile.Price * Math.Exp(g), symbol.Digits);
                if (p > hh) hh = p;
                if (p < lo) lo = p;
                close = p;
            }
            bars[bar] = new TCOHLCVPrice(day.AddMinutes(bar), open, hh, lo, close, rng.Next(100, 1000));
            // The rounded close becomes the next bar's open, while the walk continues from the
            // unrounded g.
            open = close;
        }
        return new TCOHLCV(symbolKey, symbol.SymbolName, day, bars);
    }

    // Dispose stops the generator (Stop() joins it).
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                Stop();
            }
            // Set even when disposing is false, so a second Dispose() never calls Stop() again.
            _disposed = true;
        }
    }

}
