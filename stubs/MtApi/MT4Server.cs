// Stands in for the mtapi MT4 client library (namespace TradingAPI.MT4Server) and the MetaTrader 4 broker
// server it talks to: QuoteClient/OrderClient work against the in-process StandInBroker. Only the types
// and members TCAdapterT4 calls are here.
using MtApi;

namespace TradingAPI.MT4Server;

/// <summary>
/// Connect logs in to StandInBroker and starts a timer that polls prices every StepMilliseconds, so
/// quotes arrive as OnQuote calls on timer threads instead of over a server connection; each order
/// call runs on the thread pool and answers with one OnOrderProgress.
/// </summary>
public delegate void QuoteEventHandler(object sender, QuoteEventArgs args);
public delegate void DisconnectEventHandler(object sender, DisconnectEventArgs args);
public delegate void OrderProgressEventHandler(object sender, OrderProgressEventArgs args);

public enum Op { Buy, Sell }

public enum Timeframe { M1 = 1 }

public enum AccountType { Demo, Contest, Real }

public enum ProgressType { Accepted, InProcess, Opened, Closed, Modified, ClosedBy, MultipleClosedBy, Exception, Timeout, Rejected }

/// <summary>Raised by <see cref="QuoteClient.Connect"/> when the server refuses or cannot be reached.</summary>
public class ConnectException(string message) : Exception(message);

public class QuoteEventArgs : EventArgs
{
    public string Symbol { get; init; }
    public double Bid { get; init; }
    public double Ask { get; init; }
}

public class DisconnectEventArgs : EventArgs;

public class OrderProgressEventArgs : EventArgs
{
    public Order Order { get; init; }
    public ProgressType Type { get; init; }
}

public class Order
{
    public int Ticket { get; init; }
    public string Symbol { get; init; }
    public Op Type { get; init; }
    public double Lots { get; init; }
    public double OpenPrice { get; init; }
    public double ClosePrice { get; init; }
    public DateTime OpenTime { get; init; }
    public DateTime CloseTime { get; init; }
    public string Comment { get; set; }

    internal static Order From(StandInBroker.Position p) => new()
    {
        Ticket = (int)p.Ticket, Symbol = p.Symbol, Type = p.Buy ? Op.Buy : Op.Sell, Lots = p.Lots,
        OpenPrice = p.OpenPrice, ClosePrice = p.ClosePrice, OpenTime = p.OpenTime, CloseTime = p.CloseTime, Comment = p.Comment,
    };
}

public class Bar
{
    public DateTime Time { get; init; }
    public double Open { get; init; }
    public double High { get; init; }
    public double Low { get; init; }
    public double Close { get; init; }
    public double Volume { get; init; }
}

public class SymbolInfo
{
    public SymbolInfoEx Ex { get; init; }
    public int Digits { get; init; }
    public double ContractSize { get; init; }
    public double Point { get; init; }
    public string Currency { get; init; }
    public string MarginCurrency { get; init; }
    public int Spread { get; init; }
}

public class SymbolInfoEx
{
    public double contract_size;
    public double point;
    public double bid_tickvalue;
}

public class Account
{
    public string currency;
}

/// <summary>Quotes, account figures, orders lists and bar history of one MT4 login.</summary>
public class QuoteClient
{
    int _user;
    string _password, _host;
    int _port;
    StandInBroker.Account _account;
    Timer _feed;
    readonly Dictionary<string, (double Bid, double Ask)> _subscribed = new(StringComparer.Ordinal);

    public event QuoteEventHandler OnQuote;
    public event DisconnectEventHandler OnDisconnect;

    public void Init(int user, string password, string host, int port) =>
        (_user, _password, _host, _port) = (user, password, host, port);

    public void Connect()
    {
        _account = StandInBroker.Login(4, _user, _password, _host, _port, out var error) ?? throw new ConnectException(error);
        _feed = new Timer(_ => Feed(), null, StandInBroker.StepMilliseconds, StandInBroker.StepMilliseconds);
    }

    public void Disconnect()
    {
        if (_account == null) return;
        _feed.Dispose();
        _account = null;
        OnDisconnect?.Invoke(this, new DisconnectEventArgs());
    }

    public bool Connected => _account != null;

    internal StandInBroker.Account Session => _account ?? throw new ConnectException("Not connected");

    public double AccountBalance => Session.Balance;
    public double AccountEquity => Math.Round(Session.Equity, 2);
    public double AccountMargin => Math.Round(Session.Margin, 2);
    public double AccountFreeMargin => Math.Round(Session.Equity - Session.Margin, 2);
    public int AccountLeverage => Session.Leverage;
    public Account Account => new() { currency = Session.Currency };
    public AccountType AccountType => Session.Demo ? AccountType.Demo : AccountType.Real;

    public int ServerTimeZone => StandInBroker.ServerTimeZoneMinutes;

    /// <summary>The server's clock; default until connected.</summary>
    public DateTime ServerTime => Connected ? StandInBroker.ServerNow : default;

    public string[] Symbols => Connected ? StandInBroker.Instruments.Keys.ToArray() : null;

    public SymbolInfo GetSymbolInfo(string symbol)
    {
        var s = StandInBroker.Find(symbol);
        double tickValue = s.Currency == Session.Currency ? s.ContractSize * s.Point : s.ContractSize * s.Point / StandInBroker.Quote(s).Bid;
        return new SymbolInfo
        {
            Digits = s.Digits, ContractSize = s.ContractSize, Point = s.Point, Currency = s.Currency,
            MarginCurrency = s.MarginCurrency, Spread = s.SpreadPoints,
            Ex = new SymbolInfoEx { contract_size = s.ContractSize, point = s.Point, bid_tickvalue = tickValue },
        };
    }

    public Order[] GetOpenedOrders() => StandInBroker.OpenPositions(Session).Select(Order.From).ToArray();

    /// <summary>Orders closed between <paramref name="from"/> and <paramref name="to"/> (server time).</summary>
    public Order[] DownloadOrderHistory(DateTime from, DateTime to) => StandInBroker.ClosedPositions(Session)
        .Where(p => p.CloseTime >= from && p.CloseTime <= to).Select(Order.From).ToArray();

    public void Subscribe(string symbol)
    {
        lock (_subscribed) _subscribed.TryAdd(symbol, default);
    }

    public void Unsubscribe(string symbol)
    {
        lock (_subscribed) _subscribed.Remove(symbol);
    }

    /// <summary>M1 bars from <paramref name="from"/> (server time): <paramref name="count"/> of them, or up to now when 0.</summary>
    public Bar[] DownloadQuoteHistory(string symbol, Timeframe timeframe, DateTime from, int count)
    {
        _ = Session;
        // timeframe is ignored and minute bars always come back, while a MetaTrader 4 server also
        // serves the longer chart periods.
        var to = count > 0 ? from.AddMinutes(count) : DateTime.MaxValue;
        return StandInBroker.MinuteBars(StandInBroker.Find(symbol), from, to)
            .Select(b => new Bar { Time = b.Time, Open = b.Open, High = b.High, Low = b.Low, Close = b.Close, Volume = b.Ticks })
            .ToArray();
    }

    /// <summary>Raises OnQuote for each subscribed symbol whose price moved since the last one sent.</summary>
    void Feed()
    {
        List<QuoteEventArgs> moved = new();
        lock (_subscribed)
        {
            foreach (var symbol in _subscribed.Keys.ToArray())
            {
                if (!StandInBroker.Instruments.TryGetValue(symbol, out var s)) continue;
                var quote = StandInBroker.Quote(s);
                if (quote == _subscribed[symbol]) continue;
                _subscribed[symbol] = quote;
                moved.Add(new QuoteEventArgs { Symbol = symbol, Bid = quote.Bid, Ask = quote.Ask });
            }
        }

        foreach (var args in moved)
            OnQuote?.Invoke(this, args);
    }
}

/// <summary>Sends market orders of a connected <see cref="QuoteClient"/>'s login; results come as OnOrderProgress.</summary>
public class OrderClient(QuoteClient client)
{
    public event OrderProgressEventHandler OnOrderProgress;

    public void OrderSendAsync(string symbol, Op type, double volume, double price, int slippage,
        double stoploss, double takeprofit, string comment, int magic) =>
        Task.Run(() => Report(() => StandInBroker.Open(client.Session, symbol, type == Op.Buy, volume, comment),
            ProgressType.Opened, new Order { Symbol = symbol, Type = type, Lots = volume, OpenPrice = price }));

    /// <summary>
    /// lots and price are ignored: StandInBroker.Close shuts the whole ticket at its own price,
    /// while MetaTrader 4 can close part of a position by giving fewer lots.
    /// </summary>
    public void OrderCloseAsync(string symbol, int ticket, double lots, double price, int slippage) =>
        Task.Run(() => Report(() => StandInBroker.Close(client.Session, ticket),
            ProgressType.Closed, new Order { Ticket = ticket, Symbol = symbol, Lots = lots, ClosePrice = price }));

    void Report(Func<StandInBroker.Position> execute, ProgressType done, Order request)
    {
        OrderProgressEventArgs args;
        try
        {
            args = new OrderProgressEventArgs { Order = Order.From(execute()), Type = done };
        }
        catch (Exception ex)
        {
            request.Comment = ex.Message;
            args = new OrderProgressEventArgs { Order = request, Type = ProgressType.Rejected };
        }

        OnOrderProgress?.Invoke(this, args);
    }
}
