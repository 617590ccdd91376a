using MELRORO;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui;

/// <summary>
/// How an account's connection is faring, reduced to what the page paints on
/// every surface:
/// <list type="bullet">
///   <item><description>the health state and its CSS — <see cref="Of"/>, <see cref="Css"/>, <see cref="DotClass"/></description></item>
///   <item><description>the live wording beside the dot — <c>SessionStatus.Text</c></description></item>
///   <item><description>the tooltip line — <see cref="Title"/></description></item>
/// </list>
/// </summary>
public static class SessionStatus
{
    /// <summary>
    /// The status the page renders for one account:
    /// <list type="bullet">
    ///   <item><description><see cref="SessionHealth.Off"/> while the adapter is
    ///     stopped.</description></item>
    ///   <item><description><see cref="SessionHealth.Up"/> once the connector
    ///     reports it is ready.</description></item>
    ///   <item><description><see cref="SessionHealth.Failed"/> when the connection
    ///     reports <b>Inaccessible</b> or <b>Auth failed</b>, or the connector
    ///     reports a failure.</description></item>
    ///   <item><description><see cref="SessionHealth.Connecting"/> otherwise.</description></item>
    /// </list>
    /// </summary>
    public static SessionHealth Of(TcAccountState st)
    {
        // A stopped adapter is Off regardless of any stale connection or progress values it still
        // holds.
        if (!st.Running) return SessionHealth.Off;
        TCConnectionStatus c = st.Connection;
        TCConnectionProgressStatus p = st.Progress;
        // Connection-level failures are checked before progress, so an auth failure is never shown
        // as Up.
        if (c is TCConnectionStatus.ERROR or TCConnectionStatus.FATAL) return SessionHealth.Failed;
        if (p is TCConnectionProgressStatus.FAILED_TO_START) return SessionHealth.Failed;
        if (p is TCConnectionProgressStatus.READY) return SessionHealth.Up;
        return SessionHealth.Connecting;
    }

    /// <summary>CSS tail beside the shared <c>pill</c> class.</summary>
    public static string Css(TcAccountState st) => Of(st) switch
    {
        SessionHealth.Up => "up",
        SessionHealth.Connecting => "busy",
        SessionHealth.Failed => "bad",
        _ => "",
    };

    /// <summary>
    /// The full dot class: <c>sdot</c> plus the state's CSS tail, with
    /// <c>pulse</c> added while connecting.
    /// </summary>
    public static string DotClass(TcAccountState st)
    {
        string css = Css(st);
        // Off has an empty tail, so the dot is the bare class with no trailing space.
        if (css.Length == 0) return "sdot";
        // Of is called a second time here; the pulse shows only while connecting.
        return "sdot " + css + (Of(st) == SessionHealth.Connecting ? " pulse" : "");
    }

    /// <summary>
    /// Whether a round trip to the session is possible right now. This is
    /// <b>liveness</b>, not readiness: it reads <c>Running</c> directly.
    /// </summary>
    public static bool IsLive(TcAccountState st) => st.Running;

    /// <summary>
    /// The live wording next to the dot -- what the page makes of the connector's
    /// own state, in one place.
    /// </summary>
    public static string Text(TcAccountState st)
    {
        // This mirrors Of: a stopped adapter reads the same whatever its progress says.
        if (!st.Running) return "Not started";
        switch (st.Progress)
        {
            case TCConnectionProgressStatus.READY: return "Ready";
            case TCConnectionProgressStatus.NOT_STARTED: return "Starting…";
            case TCConnectionProgressStatus.FAILED_TO_START: return "Failed to start";
            case TCConnectionProgressStatus.STARTING: return "Starting…";
            case TCConnectionProgressStatus.CONNECTED: return "Connected…";
            case TCConnectionProgressStatus.ACCOUNT_LOADED: return "Account loaded…";
            case TCConnectionProgressStatus.SYMBOLS_LOADED: return "Symbols loaded…";
            case TCConnectionProgressStatus.TRADES_LOADED: return "Trades loaded…";
            case TCConnectionProgressStatus.TRADES_HISTORY_LOADED: return "History loaded…";
            case TCConnectionProgressStatus.SUBSCRIBED_QUOTES: return "Subscribing quotes…";
            // Progress values without their own wording fall back to the connection status name.
            default: return st.Connection.ToString();
        }
    }

    /// <summary>The tooltip line: account, connector and what the session is doing.</summary>
    public static string Title(string accountName, string connector, TcAccountState st) =>
        !st.Running
            ? $"{accountName} · {connector}\nnot started"
            : $"{accountName} · {connector}\n{Text(st)} · {st.Connection} · {st.Progress}";
}
