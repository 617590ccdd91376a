/*
 * Runs one FIX session over TCP, optionally wrapped in TLS, across the caller's thread, a
 * background read thread and a one-second timer. Connect opens the socket, starts ReadLoop and
 * sends a Logon. ReadLoop feeds bytes through FixRawMessageBuffer, and ProcessMessage tracks
 * inbound sequence numbers, answers session-level messages and hands every other message type to
 * OnApplicationMessage once Established. Outbound traffic from all three threads goes through
 * SendRaw under one lock and updates the last-send time the timer checks for heartbeats.
 * Disconnect tears everything down and clears the notification callbacks.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MELRORO;

/// <summary>
/// FIX session over a plain TCP (optionally TLS) connection: logon, heartbeats, test requests,
/// inbound sequence tracking and dispatch of application messages.
/// </summary>
internal sealed class FixRawTcpSession : IDisposable {
    private const int ReadThreadJoinTimeoutMs = 5000;

    /// <summary>
    /// Matches the value of tag 554 when the tag starts a field (at the start, or after '|' or
    /// SOH), up to the next delimiter. For example, "553=u|554=pw|" is logged as "553=u|554=***|".
    /// </summary>
    private static readonly Regex PasswordField = new(@"(?<=(^|[|\x01])554=)[^|\x01]*", RegexOptions.Compiled);

    private readonly object _sendLock = new();
    private readonly FixRawMessageBuffer _receiveBuffer = new();
    private TcpClient? _tcpClient;
    private Stream? _stream;
    private Thread? _readThread;
    /// <summary>
    /// These flags are set by Disconnect and read by the read thread and the timer, which run on
    /// other threads.
    /// </summary>
    private volatile bool _running;
    private volatile bool _disconnecting;
    /// <summary>
    /// Incremented before use, so the first message sent, the Logon, carries 34=1.
    /// </summary>
    private int _outboundSeqNum;
    private int _expectedInboundSeqNum = 1;
    private int _heartbeatIntervalSec = 30;
    private DateTime _lastInboundUtc = DateTime.UtcNow;
    private DateTime _lastOutboundUtc = DateTime.UtcNow;
    private string _sessionLabel = "FIX RAW";
    private Timer? _heartbeatTimer;

    public FixRawSessionState State { get; private set; }
    public string SenderCompId { get; private set; } = "";
    public string TargetCompId { get; private set; } = "";
    public string? SenderSubId { get; private set; }
    public string? TargetSubId { get; private set; }

    public Action<FixParsedMessage>? OnApplicationMessage { get; set; }

    /// <summary>Raised with (expected, received) inbound sequence numbers when a gap is detected.</summary>
    public Action<int, int>? OnSequenceGap { get; set; }

    public Action<FixRawSessionState>? OnStateChanged { get; set; }
    public Action<string>? OnLogInfo { get; set; }
    public Action<string>? OnLogWarn { get; set; }
    public Action<string>? OnLogError { get; set; }
    public Action<string>? OnLogDebug { get; set; }

    /// <summary>Decides per message type whether wire traffic is logged; logs everything when unset.</summary>
    public Func<string, bool>? IsFixLogEnabled { get; set; }

    public bool IsEstablished => State == FixRawSessionState.Established;

    public void Connect(string sessionLabel, string host, int port, bool useSsl, int heartbeatIntervalSec,
        string username, string password, string senderCompId, string targetCompId,
        string? senderSubId = null, string? targetSubId = null, bool resetSeqNumOnLogon = true) {
        // Any previous connection is torn down first, so the counters reset below apply to a fresh
        // connection.
        if (State != FixRawSessionState.Disconnected || _tcpClient != null || _readThread != null)
            Disconnect();

        _sessionLabel = sessionLabel;
        SenderCompId = senderCompId;
        TargetCompId = targetCompId;
        SenderSubId = senderSubId;
        TargetSubId = targetSubId;
        _heartbeatIntervalSec = heartbeatIntervalSec;
        _outboundSeqNum = 0;
        _expectedInboundSeqNum = 1;
        SetState(FixRawSessionState.Connecting);

        OnLogInfo?.Invoke($"{_sessionLabel} connect: {host}:{port} ssl={useSsl} HeartBtInt={heartbeatIntervalSec}s | " +
                          $"49={senderCompId} 56={targetCompId} 50={senderSubId ?? "(omit)"} 57={targetSubId ?? "(omit)"}");

        _tcpClient = new TcpClient();
        _tcpClient.NoDelay = true;
        _tcpClient.Connect(host, port);

        Stream stream = _tcpClient.GetStream();
        if (useSsl) {
            // The validation callback accepts the server certificate only when there are no policy
            // errors; otherwise AuthenticateAsClient throws.
            var ssl = new SslStream(stream, false, (_, _, _, errors) => errors == SslPolicyErrors.None);
            ssl.AuthenticateAsClient(host);
            stream = ssl;
        }

        _stream = stream;
        _running = true;
        _disconnecting = false;

        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = sessionLabel + "-read" };
        _readThread.Start();

        var logonBody = BuildLogonBody(heartbeatIntervalSec, resetSeqNumOnLogon, username, password);
        // Set before the logon goes out: a fast Logon reply on the read thread must not be overwritten.
        SetState(FixRawSessionState.AwaitingLogon);
        SendRaw(FixRawCodec.Build("A", senderCompId, targetCompId, NextOutboundSeq(), logonBody, senderSubId, targetSubId, false));

        // The timer only wakes once a second; HeartbeatTick decides whether a heartbeat is
        // actually due.
        _heartbeatTimer = new Timer(HeartbeatTick, null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Fields are '|'-separated. 98=0 and 108 always appear, 141=Y only when a reset is requested,
    /// and 553/554 only when the username or password is not blank.
    /// </summary>
    private static string BuildLogonBody(int heartbeatIntervalSec, bool resetSeqNum, string username, string password) {
        var sb = new StringBuilder();
        sb.Append("98=0|");
        sb.Append($"108={heartbeatIntervalSec}|");
        if (resetSeqNum)
            sb.Append("141=Y|");

        if (!string.IsNullOrWhiteSpace(username))
            sb.Append($"553={username}|");

        if (!string.IsNullOrWhiteSpace(password))
            sb.Append($"554={password}|");

        return sb.ToString();
    }

    public void SendBody(string msgType, string bodyFields, bool sendingTimeWithMilliseconds = false) {
        // Only a Logon may go out before the session is Established. Other types are logged and
        // dropped without consuming a sequence number.
        if (!IsEstablished && msgType != "A") {
            OnLogWarn?.Invoke(_sessionLabel + ": cannot send 35=" + msgType + " — session not established.");
            return;
        }

        var seq = NextOutboundSeq();
        var wire = FixRawCodec.Build(msgType, SenderCompId, TargetCompId, seq, bodyFields, SenderSubId, TargetSubId, sendingTimeWithMilliseconds);
        SendRaw(wire);
    }

    public void SendRaw(string wireMessage) {
        // The lock serializes writes from the caller, the read thread (test request replies) and
        // the heartbeat timer, so bytes of different messages do not interleave. After Disconnect
        // nulls _stream, sends are dropped without notice.
        lock (_sendLock) {
            if (_stream == null)
                return;

            if (ShouldLogFixWire(ExtractMsgType(wireMessage)))
                LogWire("OUT", wireMessage);

            var bytes = Encoding.ASCII.GetBytes(wireMessage);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
            // HeartbeatTick measures its interval from this time, so any outbound message
            // postpones the next heartbeat.
            _lastOutboundUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Interlocked gives concurrent callers distinct numbers.
    /// </summary>
    private int NextOutboundSeq() => Interlocked.Increment(ref _outboundSeqNum);

    private void ReadLoop() {
        // One read can return part of a message or several messages; _receiveBuffer reassembles
        // them.
        var buffer = new byte[65536];
        try {
            while (_running && _stream != null) {
                var read = _stream.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    break;

                // Records the time of the most recent inbound bytes.
                _lastInboundUtc = DateTime.UtcNow;
                foreach (var raw in _receiveBuffer.Append(buffer.AsSpan(0, read))) {
                    // A failure while handling one message is logged, and the loop moves on to the
                    // next message.
                    try {
                        ProcessMessage(raw);
                    } catch (Exception ex) {
                        OnLogError?.Invoke(_sessionLabel + " read loop message: " + ex.Message);
                    }
                }
            }
        } catch (Exception ex) {
            OnLogError?.Invoke(_sessionLabel + " read loop: " + ex.Message);
        } finally {
            // Only an unexpected end, such as the peer closing or a read error, sets Disconnected
            // here; during Disconnect that method sets the state itself.
            if (_running && !_disconnecting)
                SetState(FixRawSessionState.Disconnected);
        }
    }

    private void ProcessMessage(byte[] raw) {
        if (!FixParsedMessage.TryParse(raw, out var msg))
            return;

        if (ShouldLogFixWire(msg.MsgType))
            LogWire("IN", raw);

        // Example: with 5 expected, 34=8 reports a gap of (5, 8) and the next expected number
        // becomes 9. A lower number raises no warning and also resets the expectation to that
        // number plus one. A message without a valid 34 leaves the expectation unchanged.
        if (msg.TryGet(34, out var seqText) && int.TryParse(seqText, out var seq)) {
            if (seq > _expectedInboundSeqNum) {
                OnLogWarn?.Invoke($"{_sessionLabel}: inbound seq gap expected={_expectedInboundSeqNum} got={seq}");
                OnSequenceGap?.Invoke(_expectedInboundSeqNum, seq);
            }

            _expectedInboundSeqNum = seq + 1;
        }

        switch (msg.MsgType) {
            case "A":
                HandleLogon(msg);
                break;
            case "5":
                OnLogInfo?.Invoke(_sessionLabel + ": Logout received" + (msg.TryGet(58, out var logoutText) ? ": " + logoutText : "") + ".");
                SetState(FixRawSessionState.Disconnected);
                break;
            case "1":
                HandleTestRequest(msg);
                break;
            case "2":
                OnLogWarn?.Invoke(_sessionLabel + ": ResendRequest received — not fully implemented.");
                break;
            case "4":
                OnLogDebug?.Invoke(_sessionLabel + ": SequenceReset received.");
                // SequenceReset sets the expected number directly from 36, replacing the +1
                // applied above.
                if (msg.TryGet(36, out var newSeqText) && int.TryParse(newSeqText, out var newSeq))
                    _expectedInboundSeqNum = newSeq;
                break;
            case "3":
                OnLogWarn?.Invoke($"{_sessionLabel}: Reject: {msg.Get(58)} refTag={msg.Get(371)}");
                break;
            case "0":
                break;
            default:
                // Application messages that arrive before the Logon reply has been handled are
                // dropped.
                if (State == FixRawSessionState.Established)
                    OnApplicationMessage?.Invoke(msg);
                break;
        }
    }

    private void HandleLogon(FixParsedMessage msg) {
        // The counterparty's interval replaces the configured one, but only when it is a positive
        // number.
        if (msg.TryGet(108, out var hbText) && int.TryParse(hbText, out var hb) && hb > 0)
            _heartbeatIntervalSec = hb;

        SetState(FixRawSessionState.Established);
        OnLogInfo?.Invoke($"{_sessionLabel}: Logon accepted (HeartBtInt={_heartbeatIntervalSec}s).");
    }

    private void HandleTestRequest(FixParsedMessage msg) {
        var testReqId = msg.Get(112);
        // Echoes TestReqID (112) in the Heartbeat reply, and omits it when the request carried
        // none.
        var body = string.IsNullOrEmpty(testReqId) ? "" : "112=" + testReqId + "|";
        SendBody("0", body);
    }

    private void HeartbeatTick(object? state) {
        if (!_running || State != FixRawSessionState.Established)
            return;

        try {
            // Example: with 30s interval and last outbound 31s ago, a heartbeat is sent on this
            // tick.
            if ((DateTime.UtcNow - _lastOutboundUtc).TotalSeconds >= _heartbeatIntervalSec)
                SendBody("0", "");
        } catch (Exception ex) {
            OnLogWarn?.Invoke(_sessionLabel + " heartbeat: " + ex.Message);
        }
    }

    /// <summary>
    /// When no filter is set, every message type is logged.
    /// </summary>
    private bool ShouldLogFixWire(string msgType) => IsFixLogEnabled?.Invoke(msgType) ?? true;

    /// <summary>
    /// Re-parses the outbound string only to read its 35 value for the log filter.
    /// </summary>
    private static string ExtractMsgType(string wireMessage) =>
        FixParsedMessage.TryParse(Encoding.ASCII.GetBytes(wireMessage), out var msg) ? msg.MsgType : "";

    private void LogWire(string direction, ReadOnlySpan<byte> raw) {
        OnLogDebug?.Invoke($"{_sessionLabel} FIX {direction}: {RedactSecrets(FixRawCodec.ToDisplayString(raw))}");
    }

    private void LogWire(string direction, string wire) {
        OnLogDebug?.Invoke($"{_sessionLabel} FIX {direction}: {RedactSecrets(wire.Replace('\x01', '|'))}");
    }

    private static string RedactSecrets(string display) => PasswordField.Replace(display, "***");

    private void SetState(FixRawSessionState newState) {
        // A repeated transition is not raised again, so listeners see each change once.
        if (State == newState)
            return;

        State = newState;
        OnStateChanged?.Invoke(newState);
    }

    private void DetachCallbacks() {
        OnApplicationMessage = null;
        OnSequenceGap = null;
        OnStateChanged = null;
        OnLogInfo = null;
        OnLogWarn = null;
        OnLogError = null;
        OnLogDebug = null;
    }

    /// <summary>
    /// Guarded by _disconnecting, so later calls, including the one from Dispose, return at once.
    /// </summary>
    public void Disconnect() {
        if (_disconnecting)
            return;

        _disconnecting = true;
        _running = false;
        // The warn callback is captured before detaching, so a join timeout can still be reported.
        var warn = OnLogWarn;
        DetachCallbacks();

        try {
            _heartbeatTimer?.Dispose();
        } catch {
        }

        _heartbeatTimer = null;

        try {
            // A Logout is sent only from the Established state, and it goes out before the stream
            // is disposed.
            if (_stream != null && State == FixRawSessionState.Established) {
                var logout = FixRawCodec.Build("5", SenderCompId, TargetCompId, NextOutboundSeq(), "58=Client disconnect|", SenderSubId, TargetSubId, false);
                SendRaw(logout);
            }
        } catch {
        }

        try {
            // Disposing the stream and client ends the blocking Read on the read thread, which
            // lets ReadLoop exit.
            _stream?.Dispose();
        } catch {
        }

        try {
            _tcpClient?.Dispose();
        } catch {
        }

        _stream = null;
        _tcpClient = null;

        var readThread = _readThread;
        // When Disconnect runs on the read thread itself, the join is skipped, since a thread
        // cannot wait for its own exit.
        if (readThread != null && readThread != Thread.CurrentThread && !readThread.Join(ReadThreadJoinTimeoutMs))
            warn?.Invoke($"{_sessionLabel}: read thread did not exit within {ReadThreadJoinTimeoutMs}ms.");

        _readThread = null;
        _receiveBuffer.Clear();
        // OnStateChanged was cleared above, so this final Disconnected state is not reported to
        // listeners.
        SetState(FixRawSessionState.Disconnected);
    }

    public void Dispose() => Disconnect();
}
