using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// Read-only browser of the loaded <c>MELRORO.TCSymbolMappingConfigEntry</c> entries: each broker
/// symbol pattern tc-lib resolves to a canonical name + ISMID, with its digits and auto-subscribe flag. Purely
/// informational — nothing can be edited from here.
/// </summary>
public partial class SymbolMapView
{
    [Inject] SymbolMapCatalog Map { get; set; } = null!;

    private string _filter = "";
    private TCSymbolMappingConfigEntry? _open;

    /// <summary>Filtered rows — empty filter shows everything. Matches canonical name, ISMID or the pattern text.</summary>
    private IEnumerable<TCSymbolMappingConfigEntry> Filtered =>
        Map.Entries.Where(e => string.IsNullOrWhiteSpace(_filter)
            || e.CanonicalName.Contains(_filter, StringComparison.OrdinalIgnoreCase)
            || e.Ismid.ToString().Contains(_filter, StringComparison.Ordinal)
            || e.Pattern.Contains(_filter, StringComparison.OrdinalIgnoreCase));

    /// <summary>One-line preview of a pattern — the full text is in the modal, since it is often multi-line.</summary>
    private static string Preview(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return "(empty)";
        return pattern.Length <= 44 ? pattern : pattern[..44] + "…";
    }
}
