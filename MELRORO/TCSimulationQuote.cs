namespace MELRORO;

using System;

/// <summary>
/// A tick source that generates synthetic quotes from a per–product profile instead
/// of a live price feed. Models price in log space as a mean-reverting random walk on
/// a log-price anchor, so magnitudes, spreads and step sizes are realistic for every
/// instrument while the statistical character stays the same.
/// </summary>
public class TCSimulationQuote
{
    /// <summary>
    /// Caps the log distance from the anchor at four bands, so mid stays within anchor*e^(±4*band);
    /// for EURUSD with band 0.005 that is about ±2%.
    /// </summary>
    private const double BandClamp = 4.0;

    private Random _rand = new Random();

    public string SymbolKey { get; set; }
    public string SymbolName { get; set; }
    public int Digits { get; set; }

    public double Ask { get; set; }
    public double Bid { get; set; }

    public bool IsSubscribed { get; set; }
    public bool IsBookSubscribed { get; set; }

    // Number of book levels per side; the size state is rebuilt when it changes.
    public int BookLevels { get; set; } = 10;

    // Per-level size state for each side.
    private double[] _bidSizes = Array.Empty<double>();
    private double[] _askSizes = Array.Empty<double>();

    // The per product model, resolved lazily from SymbolKey and Digits.
    // x is the log distance from the anchor; sigma the per step log std.
    private bool _modelReady;
    private double _anchor, _x, _sigma, _theta, _xLimit, _point, _spreadPoints;

    // Pace mode state.
    internal double TicksPerSecond;
    internal long PaceOriginTicks;
    internal long PaceEmitted;
    internal bool PaceActive;

    // Reseeds the random source so a run can be reproduced.
    internal void SetSeed(int seed) => _rand = new Random(seed);

    // ---------------------------------------------------------------------
    // Price model
    //
    //   x_{k+1} = x_k - theta*x_k + sigma*w,   w uniform with unit variance
    //
    // a discrete Ornstein–Uhlenbeck on log price with no drift:
    //
    //   mid = anchor * e^x
    //
    //   anchor   profile price, from TCSimulationProfiles
    //   theta    min(0.5, sigma^2 / (2*band^2)) per-step reversion
    //   sigma    the step: StepPoints * point in log space
    //   |x|      clamped at xLimit = 4*band
    // ---------------------------------------------------------------------

    // Uniform(-1/2,1/2) has std 1/sqrt(12); scaling by sqrt(12) gives unit variance.
    private static readonly double UnitUniform = Math.Sqrt(12.0);

    internal double Mid => _anchor * Math.Exp(_x);
    internal double AnchorPrice { get { EnsureModel(); return _anchor; } }
    internal double BandFraction => TCSimulationProfiles.Get(SymbolKey, Digits).Band;

    // Build the product model on first use: profile anchor, point size, spread and step,
    // and a random start within half a band of the anchor.
    private void EnsureModel()
    {
        // The model is built once; later changes to SymbolKey or Digits are not picked up.
        if (_modelReady) return;

        TCSimulationProfiles.Profile profile = TCSimulationProfiles.Get(SymbolKey, Digits);

        _point = Math.Pow(10, -Digits);
        _anchor = profile.Price;
        // Floors the spread at one point so the quote and book step are never zero.
        _spreadPoints = Math.Max(1, profile.SpreadPoints);

        // Per-step log std for StepPoints.
        _sigma = profile.StepPoints * _point / _anchor;

        // Reversion rate, capped at 1/2.
        _theta = Math.Min(0.5, _sigma * _sigma / (2.0 * profile.Band * profile.Band));

        // The clamp scales with the profile band, so wider products such as BTCUSD at 0.020 can
        // wander ±8% in log space.
        _xLimit = BandClamp * profile.Band;

        // Start within half a band of the anchor.
        _x = (_rand.NextDouble() - 0.5) * profile.Band;

        _modelReady = true;
    }

    public void GenerateQuote()
    {
        EnsureModel();

        // Advance the log price (discrete Ornstein–Uhlenbeck)
        double wRnd = (_rand.NextDouble() - 0.5) * UnitUniform;  // uniform, E=0, Var=1
        double nextX = _x - _theta * _x + _sigma * wRnd;
        if (nextX > _xLimit) nextX = _xLimit; else if (nextX < -_xLimit) nextX = -_xLimit;
        _x = nextX;
        double price = _anchor * Math.Exp(nextX);

        // The spread is jittered to 80–140% of the profile spread and rounded to whole points,
        // never below one point; 8 points gives 6 to 11.
        double spreadPrice = Math.Max(1, Math.Round(_spreadPoints * (0.8 + 0.6 * _rand.NextDouble()))) * _point;
        // Bid is centred half a spread below mid, and ask is derived from the rounded bid so the
        // spread is whole points.
        double newBid = Math.Round(price - spreadPrice / 2.0, Digits);
        double newAsk = Math.Round(newBid + spreadPrice, Digits);
        // Rounding to Digits can collapse a tiny spread; this forces at least one point.
        if (newAsk <= newBid) newAsk = Math.Round(newBid + _point, Digits);   // never a zero/negative spread

        // Keep the bid positive.
        if (newBid <= 0)
        {
            // A bid at or below zero is raised to one point, keeping the same spread above it.
            newBid = _point;
            newAsk = Math.Round(newBid + spreadPrice, Digits);
        }

        Bid = newBid;
        Ask = newAsk;
    }

    // ---------------------------------------------------------------------
    // Fake market depth
    //
    // Synthesised around the current bid/ask: levels step outward by BookStepPoints,
    // and each level's size walks toward a target that grows linearly with depth.
    // ---------------------------------------------------------------------

    public (TCBookLevel[] BidLevels, TCBookLevel[] AskLevels) GenerateBook()
    {
        EnsureModel();

        // Zero or negative BookLevels still yields one level per side.
        int levels = Math.Max(1, BookLevels);

        // (Re)build the size state when the level count changed or on first call.
        if (_bidSizes.Length != levels)
        {
            _bidSizes = new double[levels];
            _askSizes = new double[levels];
            for (int i = 0; i < levels; i++)
            {
                // Initial sizes start at 50–150% of each level's target so the book doesn't open
                // flat.
                _bidSizes[i] = BookTarget(i) * (0.5 + _rand.NextDouble());
                _askSizes[i] = BookTarget(i) * (0.5 + _rand.NextDouble());
            }
        }

        double stepPrice = BookStepPoints * _point;

        TCBookLevel[] bidLevels = new TCBookLevel[levels];
        TCBookLevel[] askLevels = new TCBookLevel[levels];
        for (int i = 0; i < levels; i++)
        {
            _bidSizes[i] = WalkSize(_bidSizes[i], BookTarget(i));
            _askSizes[i] = WalkSize(_askSizes[i], BookTarget(i));

            // Level 0 is the current bid/ask; deeper levels step outward by whole BookStepPoints.
            double bestBid = Math.Round(Bid - i * stepPrice, Digits);
            double bestAsk = Math.Round(Ask + i * stepPrice, Digits);
            double bestBidSize = Math.Round(_bidSizes[i], 2);
            double bestAskSize = Math.Round(_askSizes[i], 2);

            // Observation count grows with size, two per unit, with at least 1.
            int bestBidObs = 1 + (int)(_bidSizes[i] * 2.0);
            int bestAskObs = 1 + (int)(_askSizes[i] * 2.0);

            bidLevels[i] = new TCBookLevel(bestBid, bestBidSize, bestBidObs);
            askLevels[i] = new TCBookLevel(bestAsk, bestAskSize, bestAskObs);
        }

        return (bidLevels, askLevels);
    }

    // Distance between book levels in points: a quarter of the spread, at least one point.
    internal double BookStepPoints
    {
        get
        {
            EnsureModel();
            // Spread 8 gives a step of 2 points; spreads up to 6 give 1 point after rounding and
            // the floor.
            return Math.Max(1.0, Math.Round(_spreadPoints / 4.0));
        }
    }

    private static double BookTarget(int level)
    {
        // Target 1.5 at level 0, rising by 0.45 per level; level 9 targets 5.55.
        return 1.5 * (1.0 + 0.3 * level);
    }

    // Walk a level's size toward its target: partial reversion each call plus random
    // jitter, clamped to a positive range.
    private double WalkSize(double size, double target)
    {
        // Each call closes 20% of the gap to target and adds jitter of ±12.5% of target, then is
        // held between 0.01 and four times target.
        return Math.Clamp(size + 0.2 * (target - size) + target * 0.25 * (_rand.NextDouble() - 0.5), 0.01, target * 4.0);
    }
}
