// Stands in for the mtapi MT5 client library (namespace mtapi.mt5) and the MetaTrader 5 broker server it
// talks to: MT5API works against the in-process StandInBroker. Only the types and members TCAdapterT5 calls
// are here.
using System.Collections.Concurrent;
using MtApi;

namespace mtapi.mt5;

/// <summary>
/// Connect logs in to StandInBroker and starts a timer that polls every StepMilliseconds. It raises
/// OnQuote for moved prices and OnOrderBook for the book symbols from timer threads rather than
/// from a server connection. Tick history blocks and order results are raised from thread-pool
/// tasks.
/// </summary>
public delegate void OnConnectProgress(MT5API sender, ConnectEventArgs args);
public delegate void OnQuote(MT5API sender, Quote quote);
public delegate void OnOrderProgress(MT5API sender, OrderProgress progress);
public delegate void OnOrderUpdate(MT5API sender, OrderUpdate update);
public delegate void OnOrderBook(MT5API sender, SymbolBook book);
public delegate void OnTickHistory(MT5API sender, TickHistoryEventArgs args);

public enum ConnectProgress { Connected, Disconnect }
public enum AccountType { Demo, Real }
public enum OrderType { Buy, Sell }
public enum OrderSort { OpenTime }
public enum FillPolicy { FOK }
public enum TradeType { Market }
public enum PlacedType { Default }
public enum BookBarType { BookLastSell, BookSellMarket, BookLastBuy, BookBuyMarket }
public enum Msg { REQUEST_ACCEPTED, REQUEST_EXECUTED, REQUEST_REJECT }

/// <summary>Raised by <see cref="MT5API.Connect"/> when the server refuses or cannot be reached.</summary>
public class ConnectException(string message) : Exception(message);

public class ConnectEventArgs { public ConnectProgress Progress { get; init; } }

public class Quote
{
    public string Symbol { get; init; }
    public double Bid { get; init; }
    public double Ask { get; init; }
}

public class OrderProgress
{
    public TradeResult TradeResult { get; init; }
    public OrderUpdate OrderUpdate { get; init; }
    public TradeRequest TradeRequest { get; init; }
}

public class TradeResult
{
    public Msg Status { get; init; }
    public long TicketNumber { get; init; }
    public long PositionId { get; init; }
    public double OpenPrice { get; init; }
    /// <summary>Lots × 10⁸.</summary>
    public ulong Volume { get; init; }
    public string Comment { get; init; }
}

public class TradeRequest
{
    public int RequestId { get; init; }
    public OrderType OrderType { get; init; }
    public string Comment { get; init; }
    /// <summary>0 opens, 1 closes.</summary>
    public int Flags { get; init; }
    /// <summary>The symbol.</summary>
    public string Currency { get; init; }
    public double Price { get; init; }
}

public class OrderUpdate;

public class Order
{
    public long Ticket { get; init; }
    public string Symbol { get; init; }
    public OrderType OrderType { get; init; }
    public double Lots { get; init; }
    public double Volume => Lots;
    public double OpenPrice { get; init; }
    public DateTime OpenTime { get; init; }
    public double ClosePrice { get; init; }
    public DateTime CloseTime { get; init; }
    public string Comment { get; init; }

    internal static Order From(StandInBroker.Position p) => new()
    {
        Ticket = p.Ticket, Symbol = p.Symbol, OrderType = p.Buy ? OrderType.Buy : OrderType.Sell, Lots = p.Lots,
        OpenPrice = p.OpenPrice, OpenTime = p.OpenTime, ClosePrice = p.ClosePrice, CloseTime = p.CloseTime, Comment = p.Comment,
    };
}

public class Bar
{
    public DateTime Time { get; init; }
    public double OpenPrice { get; init; }
    public double HighPrice { get; init; }
    public double LowPrice { get; init; }
    public double ClosePrice { get; init; }
    public long Volume { get; init; }
    public long TickVolume { get; init; }
}

public class BookBar
{
    public BookBarType Type { get; init; }
    public double Price { get; init; }
    public double Volume { get; init; }
}

public class SymbolBook
{
    public string Symbol { get; init; }
    public Dictionary<double, BookBar> Bars { get; init; }
}

public class HistoryTick
{
    public DateTime Time { get; init; }
    public double Bid { get; init; }
    public double Ask { get; init; }
}

public class TickHistoryEventArgs
{
    public string Symbol { get; init; }
    /// <summary>One block of ticks; empty marks the end of the data.</summary>
    public HistoryTick[] Bars { get; init; }
}

public class SymbolInfo
{
    public int Digits { get; init; }
    public double ContractSize { get; init; }
    public int DepthOfMarket { get; init; }
}

public class Symbols
{
    public Dictionary<string, SymbolInfo> Infos { get; init; }
}

/// <summary>The library's process-wide diagnostics.</summary>
public static class Logger
{
    public enum MsgType { None, Trace, Info, Warning, Error, Critical }

    public delegate void MsgHandler(object sender, string msg, MsgType type, Exception ex);

    public static event MsgHandler OnMsgEx;

    internal static void Write(object sender, string msg, MsgType type, Exception ex = null) => OnMsgEx?.Invoke(sender, msg, type, ex);
}

/// <summary>One MT5 login: quotes, depth, orders, bar and tick history.</summary>
public class MT5API(ulong user, string password, string host, int port)
{
    const int TickBlock = 4096;
    StandInBroker.Account _account;
    Timer _feed;
    int _lastRequestId;
    readonly Dictionary<string, (double Bid, double Ask)> _quotes = new(StringComparer.Ordinal);
    readonly HashSet<string> _books = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, CancellationTokenSource> _tickRequests = new(StringComparer.Ordinal);

    public int ConnectTimeout { get; set; } = 30000;

    public event OnConnectProgress OnConnectProgress;
    public event OnQuote OnQuote;
    public event OnOrderProgress OnOrderProgress;
    public event OnOrderUpdate OnOrderUpdate;
    public event OnOrderBook OnOrderBook;
    public event OnTickHistory OnTickHistory;

    public void Connect()
    {
        _account = StandInBroker.Login(5, (long)user, password, host, port, out var error);
        if (_account == null)
        {
            Logger.Write(this, error, Logger.MsgType.Error);
            throw new ConnectException(error);
        }

        Logger.Write(this, $"Connected to {host}:{port} as {user}", Logger.MsgType.Info);
        _feed = new Timer(_ => Feed(), null, StandInBroker.StepMilliseconds, StandInBroker.StepMilliseconds);
        OnConnectProgress?.Invoke(this, new ConnectEventArgs { Progress = ConnectProgress.Connected });
    }

    public void Disconnect()
    {
        if (_account == null) return;
        _feed.Dispose();
        _account = null;
        foreach (var request in _tickRequests.Values) request.Cancel();
        OnConnectProgress?.Invoke(this, new ConnectEventArgs { Progress = ConnectProgress.Disconnect });
    }

    public bool Connected => _account != null;

    StandInBroker.Account Session => _account ?? throw new ConnectException("Not connected");

    public int ServerTimeZoneInMinutes => StandInBroker.ServerTimeZoneMinutes;

    public double AccountBalance => Session.Balance;
    public double AccountEquity => Math.Round(Session.Equity, 2);
    public double AccountMargin => Math.Round(Session.Margin, 2);
    public double AccountFreeMargin => Math.Round(Session.Equity - Session.Margin, 2);
    public int AccountLeverage => Session.Leverage;
    public string AccountCurrency => Session.Currency;
    public AccountType AccountType => Session.Demo ? AccountType.Demo : AccountType.Real;

    public Symbols Symbols => Connected
        ? new Symbols
        {
            Infos = StandInBroker.Instruments.Values.ToDictionary(s => s.Name,
                s => new SymbolInfo { Digits = s.Digits, ContractSize = s.ContractSize, DepthOfMarket = 5 }),
        }
        : null;

    /// <summary>
    /// sort and withMtOrders are ignored, and positions always come ordered by open time.
    /// </summary>
    public Order[] GetOpenedOrders(OrderSort sort, bool withMtOrders) =>
        StandInBroker.OpenPositions(Session).OrderBy(p => p.OpenTime).Select(Order.From).ToArray();

    /// <summary>Positions closed within [from, to] server time.</summary>
    public Order[] DownloadOrderHistory(DateTime from, DateTime to) => StandInBroker.ClosedPositions(Session)
        .Where(p => p.CloseTime >= from && p.CloseTime <= to).Select(Order.From).ToArray();

    public void Subscribe(string symbol)
    {
        lock (_quotes) _quotes.TryAdd(symbol, default);
    }

    public void Unsubscribe(string symbol)
    {
        lock (_quotes) _quotes.Remove(symbol);
    }

    public void SubscribeOrderBook(string symbol)
    {
        StandInBroker.Find(symbol);
        lock (_quotes) _books.Add(symbol);
    }

    public void UnsubscribeOrderBook(string symbol)
    {
        lock (_quotes) _books.Remove(symbol);
    }

    /// <summary>M1 bars in [from, to) server time; only M1 (timeframe 1) is served.</summary>
    public Bar[] DownloadQuoteHistory(string symbol, DateTime from, DateTime to, int timeFrame)
    {
        _ = Session;
        if (timeFrame != 1) throw new NotSupportedException($"Timeframe {timeFrame} is not served, only M1");
        return StandInBroker.MinuteBars(StandInBroker.Find(symbol), from, to)
            .Select(b => new Bar
            {
                Time = b.Time, OpenPrice = b.Open, HighPrice = b.High, LowPrice = b.Low, ClosePrice = b.Close, TickVolume = b.Ticks,
            })
            .ToArray();
    }

    /// <summary>Streams the symbol's ticks from the given server day up to now as OnTickHistory blocks, then an empty block.</summary>
    public void TickHistoryRequest(string symbol, int year, int month, int day)
    {
        var instrument = StandInBroker.Find(symbol);
        _ = Session;
        var cancel = new CancellationTokenSource();
        _tickRequests.AddOrUpdate(symbol, cancel, (_, old) => { old.Cancel(); return cancel; });
        Task.Run(() =>
        {
            var ticks = StandInBroker.Ticks(instrument, new DateTime(year, month, day), DateTime.MaxValue)
                .Select(t => new HistoryTick { Time = t.Time, Bid = t.Bid, Ask = t.Ask });
            foreach (var block in ticks.Chunk(TickBlock).Append(Array.Empty<HistoryTick>()))
            {
                if (cancel.IsCancellationRequested) return;
                OnTickHistory?.Invoke(this, new TickHistoryEventArgs { Symbol = symbol, Bars = block });
            }
        });
    }

    public void TickHistoryStop(string symbol)
    {
        if (_tickRequests.TryRemove(symbol, out var request)) request.Cancel();
    }

    public int GetRequestId() => Interlocked.Increment(ref _lastRequestId);

    /// <summary>Fills a market order at the current price (a refusal throws); the fill also comes as OnOrderProgress.</summary>
    public Order OrderSend(string symbol, OrderType cmd, double volume, double price, double sl, double tp, long ticket,
        string comment, int magic, FillPolicy fillType, TradeType tradeType, int slippage, DateTime? expiration, int expert,
        PlacedType placedType)
    {
        var request = new TradeRequest
        {
            RequestId = GetRequestId(), OrderType = cmd, Comment = comment, Flags = 0, Currency = symbol, Price = price,
        };
        var position = StandInBroker.Open(Session, symbol, cmd == OrderType.Buy, volume, comment);
        Report(request, Msg.REQUEST_EXECUTED, position, "Done");
        return Order.From(position);
    }

    /// <summary>Closes a whole position at the current price; the result comes as OnOrderProgress.</summary>
    public void OrderCloseAsync(int requestId, long ticket, string symbol, double price, double lots, OrderType type,
        long position, FillPolicy fillPolicy, int slippage, string comment, int expertId, PlacedType placedType)
    {
        var account = Session;
        var request = new TradeRequest
        {
            RequestId = requestId, OrderType = type, Comment = comment, Flags = 1, Currency = symbol, Price = price,
        };
        Task.Run(() =>
        {
            try
            {
                Report(request, Msg.REQUEST_EXECUTED, StandInBroker.Close(account, ticket), "Done");
            }
            catch (InvalidOperationException ex)
            {
                Report(request, Msg.REQUEST_REJECT, null, ex.Message);
            }
        });
    }

    void Report(TradeRequest request, Msg status, StandInBroker.Position position, string comment)
    {
        var result = new TradeResult
        {
            Status = status, TicketNumber = position?.Ticket ?? 0, PositionId = position?.Ticket ?? 0,
            OpenPrice = position == null ? 0 : request.Flags == 0 ? position.OpenPrice : position.ClosePrice,
            Volume = (ulong)Math.Round((position?.Lots ?? 0) * 1e8), Comment = comment,
        };
        Task.Run(() => OnOrderProgress?.Invoke(this, new OrderProgress
        {
            TradeResult = result, OrderUpdate = new OrderUpdate(), TradeRequest = request,
        }));
    }

    /// <summary>Raises OnQuote for each subscribed symbol whose price moved, then OnOrderBook for the book symbols.</summary>
    void Feed()
    {
        List<Quote> moved = new();
        List<SymbolBook> books = new();
        lock (_quotes)
        {
            foreach (var symbol in _quotes.Keys.ToArray())
            {
                if (!StandInBroker.Instruments.TryGetValue(symbol, out var s)) continue;
                var quote = StandInBroker.Quote(s);
                if (quote == _quotes[symbol]) continue;
                _quotes[symbol] = quote;
                moved.Add(new Quote { Symbol = symbol, Bid = quote.Bid, Ask = quote.Ask });
            }

            foreach (var symbol in _books)
            {
                var s = StandInBroker.Instruments[symbol];
                books.Add(new SymbolBook
                {
                    Symbol = symbol,
                    Bars = StandInBroker.Depth(s, StandInBroker.Quote(s)).ToDictionary(l => l.Price, l => new BookBar
                    {
                        Type = l.Ask ? BookBarType.BookLastSell : BookBarType.BookLastBuy, Price = l.Price, Volume = l.Volume,
                    }),
                });
            }
        }

        foreach (var quote in moved) OnQuote?.Invoke(this, quote);
        foreach (var book in books) OnOrderBook?.Invoke(this, book);
    }
}
