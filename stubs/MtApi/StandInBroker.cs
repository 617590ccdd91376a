// Stands in for a MetaTrader 4/5 broker server, in-process: the stand-in mtapi libraries of this folder
// (TradingAPI.MT4Server, mtapi.mt5) talk to it instead of a real server. It keeps a small account list,
// a handful of symbols whose prices move on their own along a path computed from time (so live quotes,
// M1 bars, tick history and depth all agree), and fills market orders at the current price.
namespace MtApi;

internal static class StandInBroker
{
    /// <summary>The stand-in broker keeps its server clock on UTC.</summary>
    internal const int ServerTimeZoneMinutes = 0;

    /// <summary>The price path moves every 250 ms; history ticks sample it once a second.</summary>
    internal const int StepMilliseconds = 250;

    internal static DateTime ServerNow => DateTime.UtcNow.AddMinutes(ServerTimeZoneMinutes);

    internal sealed record Instrument(string Name, int Digits, double ContractSize, double BasePrice,
        int SpreadPoints, string Currency, string MarginCurrency, int Seed)
    {
        public double Point => Math.Round(Math.Pow(10, -Digits), Digits);
    }

    internal static readonly Dictionary<string, Instrument> Instruments = new[]
    {
        new Instrument("EURUSD", 5, 100000, 1.08500, 12, "USD", "EUR", 1),
        new Instrument("GBPUSD", 5, 100000, 1.27000, 16, "USD", "GBP", 2),
        new Instrument("USDJPY", 3, 100000, 151.200, 14, "JPY", "USD", 3),
        new Instrument("XAUUSD", 2, 100, 2350.00, 30, "USD", "XAU", 4),
    }.ToDictionary(i => i.Name, StringComparer.Ordinal);

    internal sealed class Position
    {
        public long Ticket;
        public string Symbol = "";
        public bool Buy;
        public double Lots, OpenPrice, ClosePrice;
        public DateTime OpenTime, CloseTime;
        public string Comment = "";
    }

    internal sealed class Account
    {
        public long Login;
        public string Password = "";
        public int Platform;
        public bool Demo;
        public int Leverage;
        public string Currency = "USD";
        public double Balance = 10000;
        public readonly List<Position> Open = new();
        public readonly List<Position> Closed = new();

        public double Margin { get { lock (this) return Open.Sum(PositionMargin); } }
        public double Equity { get { lock (this) return Balance + Open.Sum(p => Profit(p, CloseQuote(p))); } }

        double PositionMargin(Position p)
        {
            var s = Instruments[p.Symbol];
            var units = p.Lots * s.ContractSize;
            return (s.MarginCurrency == Currency ? units : units * Mid(s)) / Leverage;
        }
    }

    static readonly Account[] Accounts =
    {
        new() { Login = 40001, Password = "demo4", Platform = 4, Demo = true, Leverage = 100 },
        new() { Login = 40002, Password = "live4", Platform = 4, Demo = false, Leverage = 50 },
        new() { Login = 50001, Password = "demo5", Platform = 5, Demo = true, Leverage = 100 },
        new() { Login = 50002, Password = "live5", Platform = 5, Demo = false, Leverage = 50 },
    };

    static long _lastTicket = 100000;

    /// <summary>Checks the login against the account list; the error says why it was refused.</summary>
    internal static Account? Login(int platform, long login, string password, string host, int port, out string error)
    {
        error = "";
        if (host is not ("127.0.0.1" or "localhost"))
        {
            error = $"Cannot connect to {host}:{port}: no MetaTrader server answers there (the stand-in broker is on 127.0.0.1)";
            return null;
        }

        var account = Accounts.FirstOrDefault(a => a.Platform == platform && a.Login == login && a.Password == password);
        if (account == null)
            error = $"Invalid account: login {login} or its password was not accepted";
        return account;
    }

    internal static Instrument Find(string symbol) =>
        Instruments.TryGetValue(symbol ?? "", out var s) ? s : throw new InvalidOperationException($"Unknown symbol {symbol}");

    // ───── price path ─────

    static long Step(DateTime time) => time.Ticks / TimeSpan.TicksPerMillisecond / StepMilliseconds;

    static double Noise(int seed, long step)
    {
        ulong z = (ulong)step * 0x9E3779B97F4A7C15UL + (ulong)seed * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return ((z ^ (z >> 31)) >> 11) / (double)(1UL << 53) - 0.5;
    }

    static double MidAt(Instrument s, long step)
    {
        double t = step * StepMilliseconds / 1000.0;
        double wave = 0.004 * Math.Sin(t / 5400 + s.Seed) + 0.0015 * Math.Sin(t / 911 + 2 * s.Seed)
                      + 0.0004 * Math.Sin(t / 97 + 3 * s.Seed);
        return s.BasePrice * (1 + wave + 0.0001 * Noise(s.Seed, step));
    }

    static (double Bid, double Ask) QuoteAt(Instrument s, long step)
    {
        double bid = Math.Round(MidAt(s, step) - s.SpreadPoints * s.Point / 2, s.Digits);
        return (bid, Math.Round(bid + s.SpreadPoints * s.Point, s.Digits));
    }

    /// <summary>The quote at a server time (now when omitted).</summary>
    internal static (double Bid, double Ask) Quote(Instrument s, DateTime? serverTime = null) =>
        QuoteAt(s, Step((serverTime ?? ServerNow).AddMinutes(-ServerTimeZoneMinutes)));

    static double Mid(Instrument s) { var q = Quote(s); return (q.Bid + q.Ask) / 2; }

    /// <summary>Ticks once a second in server time, from <paramref name="from"/> up to <paramref name="to"/> or now.</summary>
    internal static IEnumerable<(DateTime Time, double Bid, double Ask)> Ticks(Instrument s, DateTime from, DateTime to)
    {
        var end = to < ServerNow ? to : ServerNow;
        for (var time = new DateTime(from.Ticks - from.Ticks % TimeSpan.TicksPerSecond); time < end; time = time.AddSeconds(1))
        {
            if (time < from) continue;
            var q = Quote(s, time);
            yield return (time, q.Bid, q.Ask);
        }
    }

    /// <summary>Closed M1 bars (bid prices, tick volume) in server time within [from, to) and before now.</summary>
    internal static IEnumerable<(DateTime Time, double Open, double High, double Low, double Close, int Ticks)> MinuteBars(
        Instrument s, DateTime from, DateTime to)
    {
        var minute = new DateTime(from.Ticks - from.Ticks % TimeSpan.TicksPerMinute);
        if (minute < from) minute = minute.AddMinutes(1);
        for (; minute < to && minute.AddMinutes(1) <= ServerNow; minute = minute.AddMinutes(1))
        {
            var bids = Ticks(s, minute, minute.AddMinutes(1)).Select(t => t.Bid).ToArray();
            yield return (minute, bids[0], bids.Max(), bids.Min(), bids[^1], bids.Length);
        }
    }

    /// <summary>Five depth levels a side around the quote; volumes in contract units.</summary>
    internal static IEnumerable<(bool Ask, double Price, double Volume)> Depth(Instrument s, (double Bid, double Ask) quote)
    {
        long step = Step(DateTime.UtcNow);
        for (int level = 0; level < 5; level++)
        {
            double gap = level * s.SpreadPoints * s.Point;
            double volume = s.ContractSize * Math.Round((level + 1) * (1.5 + Noise(s.Seed + level, step)), 2);
            yield return (true, Math.Round(quote.Ask + gap, s.Digits), volume);
            yield return (false, Math.Round(quote.Bid - gap, s.Digits), volume);
        }
    }

    // ───── trading ─────

    /// <summary>Profit of a position in the account currency at the given close price.</summary>
    static double Profit(Position p, double closePrice)
    {
        var s = Instruments[p.Symbol];
        double profit = (closePrice - p.OpenPrice) * (p.Buy ? 1 : -1) * p.Lots * s.ContractSize;
        return s.Currency == "USD" ? profit : profit / Mid(s);
    }

    static double CloseQuote(Position p)
    {
        var q = Quote(Instruments[p.Symbol]);
        return p.Buy ? q.Bid : q.Ask;
    }

    /// <summary>Opens a market position at the current ask (buy) or bid (sell).</summary>
    internal static Position Open(Account account, string symbol, bool buy, double lots, string comment)
    {
        var s = Find(symbol);
        if (lots <= 0 || lots > 100)
            throw new InvalidOperationException($"Invalid volume {lots}");
        var q = Quote(s);
        var position = new Position
        {
            Ticket = Interlocked.Increment(ref _lastTicket), Symbol = s.Name, Buy = buy, Lots = lots,
            OpenPrice = buy ? q.Ask : q.Bid, OpenTime = ServerNow, Comment = comment ?? "",
        };
        lock (account)
        {
            account.Open.Add(position);
            if (account.Equity - account.Margin < 0)
            {
                account.Open.Remove(position);
                throw new InvalidOperationException("Not enough money");
            }
        }
        return position;
    }

    /// <summary>Closes a whole position at the current bid (buy) or ask (sell) and books its profit.</summary>
    internal static Position Close(Account account, long ticket)
    {
        lock (account)
        {
            var position = account.Open.FirstOrDefault(p => p.Ticket == ticket)
                           ?? throw new InvalidOperationException($"Position {ticket} not found");
            position.ClosePrice = CloseQuote(position);
            position.CloseTime = ServerNow;
            account.Balance += Math.Round(Profit(position, position.ClosePrice), 2);
            account.Open.Remove(position);
            account.Closed.Add(position);
            return position;
        }
    }

    internal static Position[] OpenPositions(Account account) { lock (account) return account.Open.ToArray(); }

    internal static Position[] ClosedPositions(Account account) { lock (account) return account.Closed.ToArray(); }
}
