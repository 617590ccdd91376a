using System;
using System.Diagnostics;

namespace MELRORO
{
    /// <summary>
    /// Configuration for a TCAdapterBase instance.
    /// Description for initialization source, could be connection to trading terminal, reading binary or text dump, or any other source of orders and history. 
    /// </summary>
    public abstract class TCAdapterBaseSettings : TCConnectionProgressBaseSettings
    {
        // ── Adapter type ─────────────────────────────────────────────────────
        /// <summary>
        /// The concrete TCAdapterBase type this settings instance is intended for.
        /// The type is passed at construction time and validated there. Usage example:
        /// <code>
        ///   var settings = new AdapterCTraderSettings(typeof(AdapterCTrader));
        /// </code>
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public Type AdapterType { get; protected set; }

        // ── Constructor ───────────────────────────────────────────────────────
        /// <summary>
        /// Initialises settings for the given adapter type.
        /// </summary>
        /// <param name="type">
        /// The TCAdapterBase subclass this instance is configured for,
        /// e.g. <c>typeof(AdapterCTrader)</c>.
        /// </param>
        /// <exception cref="ArgumentException">
        /// Thrown when <paramref name="type"/> is null or does not derive from <see cref="TCAdapterBase"/>.
        /// </exception>
        protected TCAdapterBaseSettings(Type type)
        {
            // Null is rejected together with non-adapter types, so AdapterType is never null after
            // construction.
            if (type == null || !typeof(TCAdapterBase).IsAssignableFrom(type))
                throw new ArgumentException("Type must be a subclass of TCAdapterBase", nameof(type));
            AdapterType = type;
        }
    }

    public abstract class TCAdapterBase : TCConnectionProgressBase, ITCAdapter
    {
        /// <summary>
        /// Settings for the TCAdapterBase instance.
        /// </summary>
        public TCAdapterBaseSettings Settings { get; }

        // Window clocks behind the 5-second and minute blocks in
        // ProcessOnOneSecond().
        TCWindowClock _clock5Sec  = new(TimeSpan.FromSeconds(5));
        /// <summary>
        /// Both clocks are seeded at construction, so the first 5-second and minute rolls count
        /// from the moment the adapter is created, not from the first tick.
        /// </summary>
        TCWindowClock _clockMinute = new(TimeSpan.FromMinutes(1));

        protected TCAdapterBase(TCAdapterBaseSettings settings)
       : base(settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        // ===============================================================
        //                    Main scheduling method (1-second tick)
        // ===============================================================

        /// <summary>
        /// Invoked once per second.
        /// Drives the adapter's time-based counters and orchestrates the 5-second and minute windows.
        /// </summary>
        public void ProcessOnOneSecond()
        {
            ProcessOnOneSecond(Stopwatch.GetTimestamp());
        }

        // Overload that accepts an explicit timestamp instead of reading the live clock
        internal void ProcessOnOneSecond(long nowTimestamp)
        {
            // Sweep timed-out orders first so a stuck order is removed on
            // this same pass.
            try
            {
                // Order expiry uses wall-clock UTC, while the counters below use the Stopwatch
                // timestamp passed in. A failed sweep is logged and never stops the counter
                // updates.
                ExpirePendingOrders(DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                LogError("Order timeout sweep failed: " + ex.Message, TCLogOrigin.SYS);
            }

            // Every second (1-second bucket)
            foreach (var (_, q) in Quotes) q.UpdateDeltaPoints1Sec();
            CounterQuotes.UpdatePerSecond(nowTimestamp);
            foreach (var (_, q) in Quotes) q.Counter.UpdatePerSecond(nowTimestamp);
            RollOrderBookCountersPerSecond(nowTimestamp);

            // Every 5 seconds
            if (_clock5Sec.TryRoll(nowTimestamp))
            {
                foreach (var (_, q) in Quotes) q.UpdateDeltaPoints5Sec();
                CounterQuotes.UpdatePer5Seconds(nowTimestamp);
                foreach (var (_, q) in Quotes) q.Counter.UpdatePer5Seconds(nowTimestamp);
                RollOrderBookCountersPer5Seconds(nowTimestamp);
            }

            // Every minute (independent clock)
            if (_clockMinute.TryRoll(nowTimestamp))
            {
                foreach (var (_, q) in Quotes) q.UpdateDeltaPoints1Min();
                CounterQuotes.UpdatePerMinute(nowTimestamp);
                foreach (var (_, q) in Quotes) q.Counter.UpdatePerMinute(nowTimestamp);
                RollOrderBookCountersPerMinute(nowTimestamp);
            }
        }

        /// <summary>
        /// Loads feature flags for this adapter type from the TCAdapterRegistry configuration.
        /// </summary>
        protected void LoadFeatureFlagsFromConfig()
        {
            // The lookup is by the runtime class name. With no registry entry, the current flags
            // are left unchanged.
            var typeInfo = TCAdapterRegistry.GetAdapterType(GetType().Name);
            if (typeInfo != null)
            {
                EnabledAccountBase = typeInfo.FeatureFlags.EnabledAccountBase;
                EnabledSymbolInfoBase = typeInfo.FeatureFlags.EnabledSymbolInfoBase;
                EnabledQuoteBase = typeInfo.FeatureFlags.EnabledQuoteBase;
                EnabledOHLCVBase = typeInfo.FeatureFlags.EnabledOHLCVBase;
                EnabledTradesBase = typeInfo.FeatureFlags.EnabledTradesBase;
                EnabledTradesHistoryBase = typeInfo.FeatureFlags.EnabledTradesHistoryBase;
                EnabledOrdersBase = typeInfo.FeatureFlags.EnabledOrdersBase;
                EnabledOrderBookBase = typeInfo.FeatureFlags.EnabledOrderBookBase;
            }
        }
    }

    /// <summary>
    /// Fires once per window of the given length — returns true on the first
    /// query at or after the due elapsed time (the length less half a second),
    /// then re-arms from the timestamp of that query.
    /// The constructor seeds the clock with GetTimestamp() when no timestamp is supplied.
    /// </summary>
    internal struct TCWindowClock
    {
        readonly long _due;     // ticks the timestamp must advance by before the window fires
        long _start;            // timestamp the clock was last armed at

        public TCWindowClock(TimeSpan length)
            : this(length, Stopwatch.GetTimestamp()) { }

        public TCWindowClock(TimeSpan length, long startTimestamp)
        {
            // Fire threshold in Stopwatch ticks: the window length less half a second. With a
            // 10,000,000 Hz frequency, a 5-second window gives 50,000,000 - 5,000,000 = 45,000,000
            // ticks, so a once-per-second caller fires on the fifth call even if the calls arrive
            // a little early.
            _due   = (long)(length.TotalSeconds * Stopwatch.Frequency) - HalfBeat;
            _start = startTimestamp;
        }

        // Is this query "on" the window boundary? Half a second early counts,
        // so a window queried once per second still fires on the expected
        // query when the ticks arrive slightly early.
        public bool TryRoll(long nowTimestamp)
        {
            if (nowTimestamp - _start < _due) return false;
            // Re-arms from the query time, not from the previous start plus the length, so
            // lateness carries into the next window instead of being made up.
            _start = nowTimestamp;
            return true;
        }

        /// <summary>
        /// Declared after the constructor but initialised with the type, so it is already set when
        /// _due is computed.
        /// </summary>
        static readonly long HalfBeat = Stopwatch.Frequency / 2;
    }
}
