using System;

namespace MELRORO
{
    // This class is agnostic of data provider and therefore must remain in this library.
    public class TCQuoteItem
    {
        public int Digits { get; set; }
        public bool IsSubscribed { get; set; }
        public string SymbolKey { get; set; } = String.Empty;
        public string Name { get; set; } = String.Empty;
        public double Bid { get; set; }
        public double Ask { get; set; }
        public double AveragePrice { get; set; }
        public double Spread { get; set; }
        public long Processed { get; set; }

        public string SubscriptionMessage { get; set; } = String.Empty; // This is used to find the matching raw quote message in provider-specific objects.
        public TCCounter Counter { get; }
        public DateTime TimestampLastUpdate { get; set; } = DateTime.MinValue;
        public double Delta100Ticks { get; set; }

        // Lighweight, bounded ring buffer store for last N quotes
        public TCPreAllocatedCache<TCQuote> LastQuotes { get; } = new TCPreAllocatedCache<TCQuote>(100);

        // Points delta
        public double DeltaPoints1Sec { get; set; } = default(double);
        public double DeltaPoints5Sec { get; set; } = default(double);
        public double DeltaPoints1Min { get; set; } = default(double);

        // Track the last averaged price for each time interval
        private double _lastAveragePrice1Sec = double.NaN;
        private double _lastAveragePrice5Sec = double.NaN;
        private double _lastAveragePrice1Min = double.NaN;

        public TCQuoteItem(string symbolKey, string name, int digits)
        {
            this.SymbolKey = symbolKey;
            this.Name = name;
            this.Digits = digits;

            // The counter name combines symbol key and name, so two items with the same pair share
            // a name.
            Counter = new TCCounter("Quote_" + symbolKey + "_" + name, "timer");
        }

        public void Update(TCQuote quote)
        {
            // Update from latest provider quote.
            this.Bid = quote.Bid;
            this.Ask = quote.Ask;
            // Compute and round average using the item's configured precision
            this.AveragePrice = Math.Round((quote.Bid + quote.Ask) / 2.0, Digits);

            // Store the raw spread multiplied by 10^(item.Digits) so we get integer-like values
            this.Spread = ScaleByDigits(this.Digits, (quote.Ask - quote.Bid));

            // Processed is counted by both update paths. Counter is not; it is incremented here
            // and advanced with Add(1) in the benchmark path.
            this.Processed = this.Processed + 1;

            this.TimestampLastUpdate = quote.Timestamp;

            // record into preallocated ring buffer
            this.LastQuotes.Add(quote);

            // compute Delta100Ticks from stored last-100 quotes.
            // we want this value in integers way
            TCQuote first = this.LastQuotes.GetFirst();
            TCQuote last = this.LastQuotes.GetLast();

            // Delta100Ticks is the mid of GetLast minus the mid of GetFirst, scaled to points.
            // Example: with Digits 5, mids of 1.10000 and 1.10030 give 30. When the buffer holds a
            // single quote, both ends are the same quote, so the result is 0.
            this.Delta100Ticks = ScaleByDigits(this.Digits, (((last.Ask + last.Bid) / 2.0) - ((first.Ask + first.Bid) / 2.0)));

            this.Counter.Increment();
        }

        // for benchmarking and load testing, we don't store a rolling buffer of 100 quotes
        public void UpdateForBenchmarkLoadTest(TCQuote quote)
        {
            // Update from latest provider quote.
            this.Bid = quote.Bid;
            this.Ask = quote.Ask;
            // Compute and round average using the item's configured precision
            this.AveragePrice = Math.Round((quote.Bid + quote.Ask) / 2.0, Digits);

            // Store the raw spread multiplied by 10^(item.Digits) so we get integer-like values
            this.Spread = ScaleByDigits(this.Digits, (quote.Ask - quote.Bid));

            this.Processed = this.Processed + 1;

            this.TimestampLastUpdate = quote.Timestamp;

            // This path never adds to LastQuotes, so Delta100Ticks keeps whatever value it last
            // had.
            this.Counter.Add(1);
        }

        /// <summary>
        /// Scales a value by the power of 10 given by the number of digits.
        /// </summary>
        /// <param name="digits">Number of decimal places (0 returns 1, 4 ->10^4, 5-> 10^5 etc.).</param>
        /// <param name="value"></param>
        private double ScaleByDigits(int digits, double value)
        {
            int mult = 0;

            // With 0 digits the value is only rounded to whole units.
            if (digits == 0)
            {
                mult = 1;
                return Math.Round(value * mult, digits);
            }

            // Example: with digits 5, a spread of 0.00012 becomes 12.
            if (digits > 0)
            {
                mult = (int)Math.Pow(10, digits);
                return Math.Round(value * mult, digits);
            }
            else
            {
                // A negative Digits makes every Update call throw here, after Bid, Ask and
                // AveragePrice have already been set.
                throw new ArgumentOutOfRangeException(nameof(digits),
                    "Digits must be non-negative.");
            }

        }

        /// <summary>
        /// Calculates the points multiplier for the configured digits.
        /// Returns 10^digits (e.g., digits=5 -> 100,000)
        /// </summary>
        private double GetPointsMultiplier()
        {
            // A negative Digits yields multiplier 1 here. The later Math.Round(..., Digits) throws
            // ArgumentOutOfRangeException for a negative Digits, though.
            if (this.Digits <= 0)
                return 1.0;
            return Math.Pow(10, this.Digits);
        }

        /// <summary>
        /// Updates the point delta for 1-second window.
        /// Compares current AveragePrice with the average price from 1 second ago.
        /// </summary>
        public void UpdateDeltaPoints1Sec()
        {
            double pointsMultiplier = GetPointsMultiplier();
            
            // NaN marks that no baseline exists yet. The first call stores the current mid and
            // reports 0 instead of a delta against nothing.
            if (double.IsNaN(_lastAveragePrice1Sec))
            {
                _lastAveragePrice1Sec = this.AveragePrice;
                this.DeltaPoints1Sec = 0.0;
                return;
            }

            // This compares with the mid stored at the previous call, not with a timestamp. The
            // interval is only as long as the caller's call spacing. Example: with Digits 5, a
            // move from 1.10012 to 1.10000 gives -12.
            this.DeltaPoints1Sec = Math.Round((this.AveragePrice - _lastAveragePrice1Sec) * pointsMultiplier, this.Digits);
            _lastAveragePrice1Sec = this.AveragePrice;
        }

        /// <summary>
        /// Updates the point delta for 5-second window.
        /// Compares current AveragePrice with the average price from 5 seconds ago.
        /// </summary>
        public void UpdateDeltaPoints5Sec()
        {
            double pointsMultiplier = GetPointsMultiplier();
            
            // The first call only seeds the 5-second baseline and reports 0.
            if (double.IsNaN(_lastAveragePrice5Sec))
            {
                _lastAveragePrice5Sec = this.AveragePrice;
                this.DeltaPoints5Sec = 0.0;
                return;
            }

            this.DeltaPoints5Sec = Math.Round((this.AveragePrice - _lastAveragePrice5Sec) * pointsMultiplier, this.Digits);
            _lastAveragePrice5Sec = this.AveragePrice;
        }

        /// <summary>
        /// Updates the point delta for 1-minute window.
        /// Compares current AveragePrice with the average price from 1 minute ago.
        /// </summary>
        public void UpdateDeltaPoints1Min()
        {
            double pointsMultiplier = GetPointsMultiplier();
            
            // The first call only seeds the 1-minute baseline and reports 0.
            if (double.IsNaN(_lastAveragePrice1Min))
            {
                _lastAveragePrice1Min = this.AveragePrice;
                this.DeltaPoints1Min = 0.0;
                return;
            }

            this.DeltaPoints1Min = Math.Round((this.AveragePrice - _lastAveragePrice1Min) * pointsMultiplier, this.Digits);
            _lastAveragePrice1Min = this.AveragePrice;
        }
    }
}
