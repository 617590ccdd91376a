using System;
using System.Threading.Tasks;

namespace MELRORO
{
    public abstract class TCConnectionBaseSettings : TCLoggerBaseSettings
    {
        // Connection settings
        public bool AutoReconnectEnabled { get; set; }
        public int AutoReconnectSecInterval { get; set; } = 5;
    }
    public abstract class TCConnectionBase : TCLoggerBase
    {
        public TCConnectionBaseSettings Settings { get; }
        public DateTime TimestampStarted { get; protected set; } = DateTime.MinValue;
        public DateTime TimestampStopped { get; protected set; } = DateTime.MinValue;
        /// <summary>
        /// Constructs a connection component and validates the settings argument.
        /// </summary>
        /// <param name="settings">Configuration parameters for this connection. Must not be null.</param>
        /// <exception cref="ArgumentNullException">Thrown when <paramref name="settings"/> is null.</exception>
        protected TCConnectionBase(TCConnectionBaseSettings settings)
        : base(settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Connection status property.
        /// </summary>
        public TCConnectionStatus ConnectionStatus { get; protected set; }
        public Action<TCConnectionStatus> OnConnectionChange { get; set; }
        public TimeSpan Uptime
        {
            get
            {
                // Connection currently running
                if (ConnectionStatus == TCConnectionStatus.CONNECTED)
                {
                    // While connected, the stop time is ignored and the live duration since
                    // TimestampStarted is returned.
                    return DateTime.UtcNow - TimestampStarted;
                }

                // Connection finished cleanly
                if (TimestampStarted != DateTime.MinValue && TimestampStopped != DateTime.MinValue)
                {
                    return TimestampStopped - TimestampStarted;
                }

                // Never started / invalid state
                return TimeSpan.Zero;
            }
        }


        /// <summary>
        /// Set connection/adapter status property.
        /// A FATAL status can be changed only to CONNECTING.
        /// </summary>
        /// <param name="status">New TCConnectionStatus value to assign.</param>
        public void SetStatus(TCConnectionStatus status)
        {
            // Prevent changing status from FATAL to anything else,
            // except CONNECTING
            if (ConnectionStatus == TCConnectionStatus.FATAL)
            {
                // FATAL can only be left through CONNECTING, which is how ConnectAsync restarts.
                // This branch does not touch the timestamps.
                if (status == TCConnectionStatus.CONNECTING)
                {
                    ConnectionStatus = status;
                    OnConnectionChange?.Invoke(ConnectionStatus);
                    return;
                }
                else
                {
                    LogDebug("Connection is in FATAL state, no changes allowed except to CONNECTING.  Ignoring status change to " + status.ToString());
                }
                return; // Connection remains in FATAL state — no transitions allowed
            }

            // Setting the same status again is a no-op: no timestamps change and no event fires.
            if (ConnectionStatus != status)
            {
                if (status == TCConnectionStatus.CONNECTED)
                {
                    // Each new CONNECTED resets the start time and clears the stop time, so Uptime
                    // measures only the current session.
                    TimestampStarted = DateTime.UtcNow;
                    TimestampStopped = DateTime.MinValue;
                }
                if ((status == TCConnectionStatus.DISCONNECTED || status == TCConnectionStatus.ERROR || status == TCConnectionStatus.FATAL)
                    && TimestampStopped == DateTime.MinValue)
                {
                    // ERROR and FATAL also stamp the stop time, so Uptime stays frozen at the
                    // session length after a failure, not only after a clean disconnect.
                    TimestampStopped = DateTime.UtcNow;
                }

                ConnectionStatus = status;
                OnConnectionChange?.Invoke(ConnectionStatus);
            }
        }

        // Connect/Disconnect methods called from outside/users
        public Task ConnectAsync()
        {
            // If the current status is FATAL, this is the only transition SetStatus allows, so a
            // reconnect attempt can always begin.
            SetStatus(TCConnectionStatus.CONNECTING);
            try
            {
                Connect();
                SetStatus(TCConnectionStatus.CONNECTED);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {

                string lmsg = $"Connection failed : " + ex.Message;
                LogError(lmsg);
                // The status goes to ERROR before rethrowing. If Connect itself set FATAL, as the
                // base does, FATAL is kept because the change to ERROR is refused.
                SetStatus(TCConnectionStatus.ERROR);
                // Unlike LoadAccountInfoAsync, connection failures reach the caller. The returned
                // task is never faulted, because the exception is thrown synchronously.
                throw; // Re-throw to propagate to caller
            }
        }
        public Task DisconnectAsync()
        {
            SetStatus(TCConnectionStatus.DISCONNECTING);
            try
            {
                Disconnect();
                SetStatus(TCConnectionStatus.DISCONNECTED);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                string lmsg = $"Disconnection failed : " + ex.Message;
                LogError(lmsg);
                SetStatus(TCConnectionStatus.ERROR);
                throw; // Re-throw to propagate to caller
            }
        }

        /// <summary>
        /// Core connection logic for derived types. Override to implement the actual connect sequence. The base implementation raises NotImplementedException after logging.
        /// </summary>
        protected virtual void Connect()
        {
            string lmsg = this.GetType().Name + ".Connect() method not implemented!";
            LogFatal(lmsg);
            // FATAL is set before the throw, so the ERROR that ConnectAsync or DisconnectAsync
            // sets afterwards is ignored and the missing override stays visible as FATAL.
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(lmsg);
        }

        /// <summary>
        /// Core disconnection logic for derived types. Override to implement tear-down. The base implementation logs and throws NotImplementedException.
        /// </summary>
        protected virtual void Disconnect()
        {
            string lmsg = this.GetType().Name + ".Disconnect() method not implemented!";
            LogFatal(lmsg);
            SetStatus(TCConnectionStatus.FATAL);
            throw new NotImplementedException(lmsg);
        }
    }
}
