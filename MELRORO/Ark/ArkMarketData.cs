namespace MELRORO.Ark;

/// <summary>
/// Feeds the price book: seeds it from the loaded symbols, applies each Redis "messageQueue" quote
/// and the broker's spread policy, and tells which ids changed.
/// </summary>
internal sealed class ArkMarketData
{
    private readonly ArkRedisStream? _redis;

    internal ArkMarketData(ArkRedisStream? redis, ArkSymbolProvider symbols)
    {
        _redis = redis;
        Prices = new ArkPriceBook(id => symbols.TryGet(id, out Currency c) ? c : null);
        symbols.Loaded += all => Prices.Seed(all.Values);
        if (_redis != null) _redis.OnQuoteUpdate += OnQuotes;
    }

    internal ArkPriceBook Prices { get; }

    /// <summary>Ids whose public quote changed.</summary>
    internal event Action<IReadOnlyList<int>>? PricesChanged;

    internal bool TryGetLastRefresh(int id, out DateTime value) => Prices.TryGetLastRefresh(id, out value);

    internal void SetSpreadPolicy(ArkCurrencyPolicy? policy) => Raise(Prices.SetPolicy(policy));

    internal void Stop()
    {
        if (_redis != null) _redis.OnQuoteUpdate -= OnQuotes;
        PricesChanged = null;
    }

    private void OnQuotes(object? sender, Quote[] quotes)
    {
        var changed = new List<int>();
        foreach (Quote q in quotes)
            if (ArkFormat.TryParseInt(q.ID, out int id) && Prices.Apply(id, q.Bid, q.Ask, q.TickTime)) changed.Add(id);
        Raise(changed);
    }

    private void Raise(List<int> ids)
    {
        if (ids.Count > 0) PricesChanged?.Invoke(ids);
    }
}
