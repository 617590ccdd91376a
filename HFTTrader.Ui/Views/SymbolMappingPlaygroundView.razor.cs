using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// <b>Regex pattern</b> tester for the symbol map — type a broker symbol and see which entry it resolves to,
/// and (because order matters) <i>every</i> entry that also matches, since only the first one is used.
/// All the behaviour lives in <see cref="SymbolMapCatalog"/>, so this page just renders its probe. Purely
/// read-only.
/// </summary>
public partial class SymbolMappingPlaygroundView
{
    [Inject] SymbolMapCatalog Map { get; set; } = null!;

    private string _input = "";
    /// <summary>
    /// The sentinel "\0" differs from the initial empty input, so the first read of Probe always
    /// runs Map.Probe once instead of returning the default cache.
    /// </summary>
    private string _probed = "\0";
    private SymbolMapProbe _cache;
    private TCSymbolMappingConfigEntry? _open;

    /// <summary>Recompute only when the input changes, not on every parent re-render.</summary>
    private SymbolMapProbe Probe
    {
        get
        {
            // Ordinal comparison means a case-only edit such as "eurusd" to "EURUSD" still
            // recomputes the probe.
            if (!string.Equals(_probed, _input, StringComparison.Ordinal))
            {
                _cache = Map.Probe(_input);
                _probed = _input;
            }
            return _cache;
        }
    }

    /// <summary>One-line preview of a pattern — the full text is in the modal, since it is often multi-line.</summary>
    private static string Preview(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern)) return "(empty)";
        // Cuts at 44 characters and appends an ellipsis, so a 50-character pattern shows 44
        // characters plus "…".
        return pattern.Length <= 44 ? pattern : pattern[..44] + "…";
    }
}
