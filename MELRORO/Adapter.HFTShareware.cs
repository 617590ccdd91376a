using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace MELRORO;

/// <summary>Configuration of the HFT Shareware quote-only adapter.</summary>
public class TCAdapterHFTSharewareSettings : TCAdapterBaseSettings
{
    public String Host { get; set; } = "203.0.113.10";
    public Int32 Port { get; set; } = 9336;

    /// <summary>The Shareware password — the whole logon.</summary>
    public String Token { get; set; } = "";

    /// <summary>How long right after the logon to watch the stream to learn which
    /// symbols it carries. No symbol catalogue of the account exists on this protocol.</summary>
    public Int32 SymbolDiscoverySeconds { get; set; } = 3;

    public Int32 ConnectTimeoutSeconds { get; set; } = 5;
    public Int32 LogonTimeoutSeconds { get; set; } = 10;

    public TCAdapterHFTSharewareSettings()
        : base(typeof(TCAdapterHFTShareware))
    {
        // This adapter turns auto-reconnect on by default, so the reader retries after failures
        // unless the user turns it off.
        this.AutoReconnectEnabled = true;
    }
}

/// <summary>
/// Quote-only connection to a HFT Shareware feed.
///
/// The whole surface is one TCP connection carrying one text quote line per tick, the
/// Shareware token as its only authentication, Bid/Ask precision discovered per symbol
/// from the wire, and no trading of any kind. One reader thread opens, logs on and
/// streams. On any failure — timeout, socket error — it closes and, when allowed,
/// retries after AutoReconnectSecInterval; a refused logon goes FATAL.
/// </summary>
public class TCAdapterHFTShareware : TCAdapterBase
{
    /// <summary>Above every digit count the protocol can send: "%.8f" is its only number
    /// format. A value whose 8-digit rendering is not exact is simply invalid.</summary>
    private const int MaxDigits = 8;

    public TCAdapterHFTSharewareSettings Settings { get; }

    private CancellationTokenSource? _stop;
    private Thread? _reader;
    private volatile Socket? _socket;
    private Int64 _logonTimestamp;                                   // stopwatch ticks of the logon ack
    private Int64 _pings, _invalid, _reconnects, _bytes;             // Interlocked

    /// <summary>Keep-alive frames ("Symbol=Ping") read so far. DIAGNOSTIC.</summary>
    public Int64 PingFrames => Interlocked.Read(ref _pings);

    /// <summary>Quote values rejected by the quality gates, across all reconnects. DIAGNOSTIC</summary>
    public Int64 InvalidPrices => Interlocked.Read(ref _invalid);

    /// <summary>Reconnects after the first logon. DIAGNOSTIC.</summary>
    public Int64 Reconnects => Interlocked.Read(ref _reconnects);

    /// <summary>Bytes read off the wire, Ping frames included. DIAGNOSTIC.</summary>
    public Int64 ReceivedBytes => Interlocked.Read(ref _bytes);

    /// <summary>symbol name → its precision, as learned from incoming frames.</summary>
    private readonly ConcurrentDictionary<String, Int32> _seen = new();
    private readonly Object _catalogGate = new();

    public TCAdapterHFTShareware(TCAdapterHFTSharewareSettings settings)
        : base(settings)
    {
        // This must run before any settings are applied, because it resets shared defaults that
        // would otherwise overwrite them.
        this.LoadFeatureFlagsFromConfig();   // resets the shared defaults, so it goes first
        this.Settings = settings;
    }

    /// <inheritdoc/>
    public override String GetIpOrHostForGeoLocationCheck() => this.Settings.Host;

    /// <inheritdoc/>
    public override Int32 GetPortForPing() => this.Settings.Port;

    protected override void Connect()
    {
        this.LogInfo(
            $"Starting HFT Shareware connection · {this.Settings.Host}:{this.Settings.Port} · " +
            $"token {(String.IsNullOrEmpty(this.Settings.Token) ? "NOT SET" : "set")} · " +
            $"auto-reconnect {(this.Settings.AutoReconnectEnabled ? "on" : "off")}");

        // With no token the logon cannot succeed, so the adapter goes FATAL and no reader thread
        // is started.
        if (String.IsNullOrEmpty(this.Settings.Token))
        {
            this.LogFatal("Token is not set — edit the account and enter the Shareware token");
            this.SetStatus(TCConnectionStatus.FATAL);
            throw new TCHFTSharewareProtocolException("Token is not set — edit the account and enter the Shareware token");
        }
        if (String.IsNullOrWhiteSpace(this.Settings.Host) || this.Settings.Port is < 1 or > 65535)
            throw new ArgumentException("Host and a Port between 1 and 65535 are required.");

        // Any earlier reader is stopped and the learned symbols are cleared, so a reconnect by the
        // platform starts discovery over.
        this.Disconnect();
        this._seen.Clear();

        var stop = new CancellationTokenSource();
        // RunContinuationsAsynchronously keeps the blocked Connect caller from running its
        // continuation on the reader thread inside the logon callback.
        var firstLogon = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        this._stop = stop;
        this._reader = new(() => this.ReadLoop(stop.Token, firstLogon))
        {
            IsBackground = true,
            Name = "HFTShareware " + this.Settings.ID,
            Priority = ThreadPriority.AboveNormal
        };
        this._reader.Start();

        try
        {
            // Connect blocks until the first session has logged on or failed; later reconnects
            // happen only on the reader thread.
            firstLogon.Task.GetAwaiter().GetResult();   // resolves on logon ack, throws on a dead first logon
        }
        catch (TCHFTSharewareProtocolException died)
        {
            this.LogFatal("HFT Shareware logon failed: " + died.Message);
            this.Disconnect();
            this.SetStatus(TCConnectionStatus.FATAL);   // a dead token will not heal
            throw;
        }
        catch (Exception ex)
        {
            this.LogFatal($"Failed to connect to HFT Shareware ({ex.GetType().Name}): {ex.Message}");
            this.Disconnect();
            throw;
        }
    }

    protected override void Disconnect()
    {
        // The exchange lets only one caller stop the connection; a second call, or a call before
        // any Connect, returns at once.
        var stop = Interlocked.Exchange(ref this._stop, null);
        if (stop == null)
            return;
        this.LogInfo("Stopping HFT Shareware connection...");
        stop.Cancel();
        try
        {
            this._socket?.Dispose();   // unblocks the reader's Receive
        }
        catch { }
        var reader = Interlocked.Exchange(ref this._reader, null);
        // Join is skipped when Disconnect runs on the reader itself, since a thread waiting on
        // itself would always time out.
        if (reader != null && reader != Thread.CurrentThread
            && !reader.Join(TimeSpan.FromSeconds(3)))
            this.LogWarn("HFT Shareware reader thread did not stop within 3 s");
        stop.Dispose();
        this.LogInfo("HFT Shareware connection stopped");
    }

    /// <summary>
    /// The one reader thread: open, stream, and — when the stream collapses and auto-reconnect
    /// is allowed — open again. A dead logon on a reconnect or a local Disconnect ends it.
    /// </summary>
    private void ReadLoop(CancellationToken token, TaskCompletionSource firstLogon)
    {
        var decoder = new TCHFTSharewareDecoder();
        var buffer = new Byte[65536];
        // The interval has a 1 s floor, so a setting of 0 cannot make a busy reconnect loop.
        var reconnectEvery = TimeSpan.FromSeconds(Math.Max(1, this.Settings.AutoReconnectSecInterval));
        while (!token.IsCancellationRequested)
        {
            var loggedOn = false;
            try
            {
                this.RunSession(decoder, buffer, token, () =>
                                                {
                                                    loggedOn = true;
                                                    // The first successful logon completes Connect; each
                                                    // later one counts as a reconnect and sets the
                                                    // status itself, since Connect is no longer waiting.
                                                    if (firstLogon.Task.IsCompleted)
                                                    {
                                                        Interlocked.Increment(ref this._reconnects);
                                                        this.SetStatus(TCConnectionStatus.CONNECTED);
                                                        this.LogInfo("HFT Shareware reconnected");
                                                    }
                                                    else
                                                        firstLogon.TrySetResult();
                                                });
                // RunSession returns normally only when the stop token is set, so a normal return
                // means a local Disconnect.
                break;                                            // ended by a local Disconnect
            }
            catch (Exception ex) when (token.IsCancellationRequested)
            {
                this.LogDebug($"HFT Shareware reader stopped ({ex.GetType().Name})");
                break;
            }
            catch (TCHFTSharewareProtocolException died) when (!loggedOn)
            {
                if (firstLogon.TrySetException(died))
                    break;                                        // first logon: Connect reports it, no retry
                this.LogFatal("HFT Shareware refused the logon on reconnect: " + died.Message);
                this.SetStatus(TCConnectionStatus.FATAL);          // a dead token will not heal
                break;
            }
            catch (Exception ex)
            {
                // TrySetException succeeds only while the first logon is pending, so the first
                // failure goes to Connect and later ones are retried here.
                if (firstLogon.TrySetException(ex))
                    break;                                        // first connect: Connect reports it, no retry
                this.LogWarn($"HFT Shareware connection lost ({ex.GetType().Name}): {ex.Message}");
            }
            finally
            {
                // A frame cut off by the dropped connection is discarded, so the next session does
                // not join its bytes to new data.
                if (decoder.PendingBytes != 0)
                    this.LogWarn($"HFT Shareware: {decoder.PendingBytes} byte(s) of a partial frame dropped");
                decoder.Reset();
            }

            if (token.IsCancellationRequested)
                break;
            if (!this.CanAttemptNativeTransportReconnect)
            {
                this.LogError("HFT Shareware connection ended; auto-reconnect is off or not allowed now");
                this.SetStatus(TCConnectionStatus.ERROR);
                return;
            }
            this.SetStatus(TCConnectionStatus.ERROR);
            this.LogInfo($"HFT Shareware reconnecting in {reconnectEvery.TotalSeconds:0} s...");
            // WaitOne returns true when Disconnect sets the stop token, which ends the wait and
            // the loop early.
            if (token.WaitHandle.WaitOne(reconnectEvery))
                break;
            this.SetStatus(TCConnectionStatus.CONNECTING);
        }
        // A local Disconnect before the first logon still releases the waiting Connect.
        firstLogon.TrySetCanceled();
    }

    /// <summary>One TCP session: connect, logon, stream until the peer or a local Disconnect ends it.</summary>
    private void RunSession(
        TCHFTSharewareDecoder decoder, Byte[] buffer, CancellationToken token,
        Action onLoggedOn)
    {
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        this._socket = socket;
        // Disposing the socket on stop is what interrupts a blocked Connect or Receive; the
        // registration ends with the session.
        using var stopWithSocket = token.Register(() =>
                                                  {
                                                      try
                                                      {
                                                          socket.Dispose();   // unblocks Connect/Receive
                                                      }
                                                      catch { }
                                                  });
        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(1, this.Settings.ConnectTimeoutSeconds)));
            try
            {
                socket.ConnectAsync(this.Settings.Host, this.Settings.Port, connectTimeout.Token)
                      .AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"No TCP connection to {this.Settings.Host}:{this.Settings.Port} within {this.Settings.ConnectTimeoutSeconds} s");
            }
        }
        this.LogInfo($"HFT Shareware TCP connected to {socket.RemoteEndPoint}; sending logon");

        var logon = Encoding.ASCII.GetBytes("User Logon=" + this.Settings.Token + "\r\n");
        // The send timeout has a 1 s floor; Send may write only part of the buffer, so the loop
        // repeats until every byte is sent.
        socket.SendTimeout = Math.Max(1000, this.Settings.LogonTimeoutSeconds * 1000);
        for (var sent = 0; sent < logon.Length;)
        {
            var n = socket.Send(logon, sent, logon.Length - sent, SocketFlags.None);
            if (n == 0)
                throw new IOException("Logon send failed.");
            sent += n;
        }

        // The short timeout turns a blocking Receive into a 250 ms poll until logon, so the logon
        // deadline and the stop token are checked often.
        socket.ReceiveTimeout = 250;   // lets the loop watch the deadlines and the stop token
        var logonDeadline = Stopwatch.GetTimestamp()
                          + (Int64)(Math.Max(1, this.Settings.LogonTimeoutSeconds) * (Double)Stopwatch.Frequency);
        var loggedOn = false;
        while (!token.IsCancellationRequested)
        {
            Int32 received;
            try
            {
                received = socket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
            }
            catch (SocketException ex) when (ex.SocketErrorCode is SocketError.WouldBlock or SocketError.TimedOut)
            {
                // Only the logon has a deadline; after logon, a timeout of 0 means the receive
                // waits without a limit.
                if (!loggedOn && Stopwatch.GetTimestamp() > logonDeadline)
                    throw new TimeoutException(
                        $"No logon acknowledgement or quote within {this.Settings.LogonTimeoutSeconds} s");
                continue;
            }
            if (received == 0)
                throw new IOException("The server closed the connection.");
            Interlocked.Add(ref this._bytes, received);
            decoder.Feed(buffer, received, this.OnWireQuote);
            // Frames are decoded before the logon check, so quotes in the same read as the ack are
            // already handed to OnWireQuote.
            if (!loggedOn && decoder.Authenticated)
            {
                loggedOn = true;
                socket.ReceiveTimeout = 0;
                // The logon time is stored once per session; LoadSymbolInfo measures its discovery
                // window from this value.
                Volatile.Write(ref this._logonTimestamp, Stopwatch.GetTimestamp());
                this.LogInfo("HFT Shareware logon accepted; streaming");
                onLoggedOn();
            }
        }
    }

    /// <summary>Validate and publish one quote. The precision rule is the protocol's
    /// contract: "%.8f" is the only number format, so the digit count is the smallest
    /// at which both values are exact.</summary>
    private void OnWireQuote(String symbol, Single bid, Single ask)
    {
        if (symbol == "Ping")
        {
            Interlocked.Increment(ref this._pings);
            return;
        }
        if (!IsUsablePrice(bid) || !IsUsablePrice(ask))
        {
            Interlocked.Increment(ref this._invalid);
            return;
        }
        var known = this._seen.TryGetValue(symbol, out var prev);
        // The precision only grows: a symbol once seen at 5 digits keeps at least 5 even when a
        // later tick would fit in 2.
        var digits = DigitsOf(bid, ask, prev);
        if (!known || digits != prev)
            this._seen[symbol] = digits;
        if (!this.Symbols.ContainsKey(symbol))
        {
            // Before the catalogue is published, symbols are only recorded in _seen;
            // LoadSymbolInfo then reports them.
            if (!this.IsCatalogPublished())
                return;                          // discovery in progress: seen, reported at once
            this.AddLateSymbol(symbol, digits);  // a new symbol appeared after the catalogue closed
        }
        if (this.Quotes.ContainsKey(symbol))     // subscribed symbols only
            this.UpdateQuote(symbol, Math.Round(bid, digits), Math.Round(ask, digits));
    }

    private static Boolean IsUsablePrice(Single p) => Single.IsFinite(p) && p > 0f;

    /// <summary>Smallest digit count (at least the known one) at which both values are
    /// exactly what "%.8f" would have sent them as.</summary>
    internal static Int32 DigitsOf(Single bid, Single ask, Int32 atLeast)
    {
        var digits = Math.Clamp(atLeast, 0, TCAdapterHFTShareware.MaxDigits);
        // The loop stops at 8 digits even when a value is still not exact, so the result always
        // lies between 0 and 8.
        while (digits < TCAdapterHFTShareware.MaxDigits && (!Exact(bid, digits) || !Exact(ask, digits)))
            digits++;
        return digits;
    }

    private static Boolean Exact(Single p, Int32 digits)
        => (Single)Math.Round(p, digits) == p;

    /// <summary>The catalogue is closed once the progress has reached SYMBOLS_LOADED.</summary>
    private Boolean IsCatalogPublished() => Array.IndexOf(TCAdapterHFTShareware.CatalogPublished, this.ProgressStatus) >= 0;

    private static readonly TCConnectionProgressStatus[] CatalogPublished =
    {
        TCConnectionProgressStatus.SYMBOLS_LOADED, TCConnectionProgressStatus.TRADES_LOADED,
        TCConnectionProgressStatus.TRADES_HISTORY_LOADED, TCConnectionProgressStatus.SUBSCRIBED_QUOTES,
        TCConnectionProgressStatus.READY
    };

    private void AddLateSymbol(String symbol, Int32 digits)
    {
        Dictionary<String, TCSymbolInfo> grown;
        Boolean subscribe;
        lock (this._catalogGate)
        {
            var current = this.Symbols;
            if (current.ContainsKey(symbol))
                return;                                 // double delivery
            // A late symbol is subscribed only when every catalogue symbol is already quoted,
            // taken here to mean the user subscribes to all.
            subscribe = current.Count > 0 && this.Quotes.Count >= current.Count;
            // The catalogue is copied and swapped rather than changed in place, so readers of the
            // old dictionary never see it change.
            grown = new(current) { [symbol] = this.NewSymbolInfo(symbol, digits) };
            Volatile.Write(ref this._symbols, grown);   // published before Subscribe below
        }
        this.LogInfo($"New symbol on the feed: {symbol} ({digits} digits) — added to the catalog" + (subscribe ? " and subscribed" : ""));
        this.OnSymbolsUpdate?.Invoke(grown);
        if (subscribe && this.ProgressStatus is TCConnectionProgressStatus.SUBSCRIBED_QUOTES or TCConnectionProgressStatus.READY)
            this.Subscribe(symbol);
    }

    private TCSymbolInfo NewSymbolInfo(String symbol, Int32 digits)
        => new()
        {
            AdapterType = this.GetType().Name,
            AdapterID = this.Settings.ID,
            SymbolKey = symbol,
            Name = symbol,
            Digits = digits,
            TickSize = Math.Pow(10.0, -digits)   // seen ticks are whole multiples of 10^-digits
        };

    /// <summary>
    /// The feed carries whatever it carries and announces nothing, so the account's
    /// symbol list is discovered from the first frames after the logon.
    /// </summary>
    public override List<TCSymbolInfo> LoadSymbolInfo()
    {
        var stop = this._stop;
        var logonTimestamp = Volatile.Read(ref this._logonTimestamp);
        // A zero logon time means no session has logged on yet, so there is no window to measure
        // from.
        if (stop == null || logonTimestamp == 0)
        {
            this.LogError("HFT Shareware is not connected");
            return new();
        }
        var watch = TimeSpan.FromSeconds(Math.Max(0, this.Settings.SymbolDiscoverySeconds));
        var elapsed = Stopwatch.GetElapsedTime(logonTimestamp);
        if (elapsed < watch)
        {
            this.LogInfo($"Discovering symbols from the stream for {(watch - elapsed).TotalSeconds:0.0} s...");
            // Waiting only for the remaining time means a call made 2 s after logon with a 3 s
            // window waits 1 s.
            stop.Token.WaitHandle.WaitOne(watch - elapsed);   // returns early on Disconnect
        }
        // The list is sorted by ordinal key, so the order never depends on the order in which
        // ticks arrived.
        var symbols = this._seen
                          .Select(kv => this.NewSymbolInfo(kv.Key, kv.Value))
                          .OrderBy(s => s.SymbolKey, StringComparer.Ordinal)
                          .ToList();
        this.LogDebug($"{symbols.Count} symbol(s) seen on the stream");
        return symbols;
    }

    /// <summary>The Shareware protocol has no per-symbol (un)subscription command: every
    /// quote frame is sent on one connection. Whatever arrives is what gets quoted.</summary>
    public override void SubscribeSymbol(String symbolKey)
    {
    }

    public override void UnsubscribeSymbol(String symbolKey)
    {
    }
}

/// <summary>A logon that cannot succeed — a missing or refused token. The connection
/// goes FATAL instead of retrying.</summary>
public sealed class TCHFTSharewareProtocolException : System.IO.IOException
{
    public TCHFTSharewareProtocolException(String message) : base(message) { }
}
