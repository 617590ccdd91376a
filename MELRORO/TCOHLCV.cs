namespace MELRORO;

/// <summary>
/// Groups one day's bar prices under a symbol key and name.
/// </summary>
public record struct TCOHLCV(
    string SymbolKey,
    string Name,
    DateTime Day,
    TCOHLCVPrice[] Prices);

public abstract class TCOHLCVBaseSettings : TCQuoteBaseSettings { }
