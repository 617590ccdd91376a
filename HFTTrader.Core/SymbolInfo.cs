/*
 * Holds symbol metadata and resolves the contract size. When no positive size is given, it falls
 * back to a size assumed from the digit count and reports where the size came from. Also defines a
 * key binding record.
 */
namespace HFTTrader.Core;

public readonly record struct KeyBinding(string Key, string ActionId, string Display);

public sealed record SymbolInfo(string WireId, string Name, int Digits, double? ContractSize = null, ContractSizeSource ContractSizeSource = ContractSizeSource.Assumed)
{
    public double ResolvedContractSize =>
        ContractSize is > 0d ? ContractSize.Value : PriceMath.AssumedContractSizeForDigits(Digits);

    public bool ContractSizeAssumed => !(ContractSize > 0d);

    /// <summary>
    /// A null, zero or negative size reports "assumed", whatever ContractSizeSource says.
    /// </summary>
    public string ContractSizeOrigin => ContractSizeAssumed
        ? "assumed"
        : ContractSizeSource switch
        {
            ContractSizeSource.Venue => "venue",
            ContractSizeSource.Template => "template",
            ContractSizeSource.Override => "override",
            _ => "assumed",
        };
}
