#nullable enable

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// The result of <see cref="SymbolMapCatalog.Probe"/>: the trimmed input, the canonical name MELRORO
/// produces for it, every alias pattern it matches, and how many patterns were skipped.
/// </summary>
/// <param name="Input">The trimmed symbol that was probed.</param>
/// <param name="Canonical">The canonical name from the broker's mapping; null for an empty input.</param>
/// <param name="Matches">The alias entries whose pattern matches the input.</param>
/// <param name="SkippedPatterns">Patterns that could not be compiled or timed out while matching.</param>
public readonly record struct SymbolMapProbe(
    string Input,
    string? Canonical,
    IReadOnlyList<TCSymbolMappingConfigEntry> Matches,
    int SkippedPatterns);

/// <summary>
/// The broker's symbol-alias table (MELRORO's mapping config, surfaced by TCSymbolMapper.
/// GetMappingConfig), plus an alias PROBE: given a symbol, which patterns the broker matches and what
/// it canonicalises to.
///
/// THE PROBE CALLS MELRORO'S OWN FUNCTIONS for the canonical name: it asks MELRORO's mapping
/// (TCSymbolMapper.GetCanonicalName) rather than recomputing it. The pattern MATCH is recomputed here,
/// ignore-case and culture-invariant, with a match timeout.
///
/// An INVALID broker pattern, or one whose match times out, is skipped and counted rather than
/// faulting every probe on every symbol.
/// </summary>
public sealed class SymbolMapCatalog
{
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// Bounds each IsMatch call; a pattern that runs past 100 ms throws RegexMatchTimeoutException
    /// and is counted as skipped for this probe only.
    /// </summary>
    static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>The broker's alias rules, as MELRORO reports them.</summary>
    public IReadOnlyList<TCSymbolMappingConfigEntry> Entries => TCSymbolMapper.GetMappingConfig();

    /// <summary>
    /// How the broker resolves <paramref name="symbol"/>: every alias pattern it matches, and the canonical
    /// name its mapping produces. The pattern half matches ignore-case, culture-invariant.
    /// </summary>
    public SymbolMapProbe Probe(string? symbol)
    {
        // A null symbol is treated as empty, and surrounding whitespace is removed before both the
        // canonical lookup and the pattern match.
        var input = (symbol ?? "").Trim();
        if (input.Length == 0)
            return new("", null, Array.Empty<TCSymbolMappingConfigEntry>(), 0);

        var canonical = TCSymbolMapper.GetCanonicalName(input);

        var matches = new List<TCSymbolMappingConfigEntry>();
        var skipped = 0;
        // Entries is re-read from MELRORO on each probe, so a changed mapping table is picked up.
        foreach (var entry in Entries)
        {
            var re = Compiled(entry.Pattern);
            if (re is null)
            {
                // Invalid broker pattern — cannot match anything.
                skipped++;
                continue;
            }
            try
            {
                if (re.IsMatch(input)) matches.Add(entry);
            }
            catch (RegexMatchTimeoutException)
            {
                skipped++;
            }
        }

        return new(input, canonical, matches, skipped);
    }

    /// <summary>
    /// Keys compare ordinally, so patterns differing only in case get separate entries even though
    /// matching ignores case.
    /// </summary>
    readonly Dictionary<string, Regex?> _compiled = new(StringComparer.Ordinal);
    readonly object _gate = new();

    // Cached per pattern for the lifetime of this catalog, so the same pattern strings are not rebuilt
    // on every probe.
    //
    // An INVALID pattern is cached as a NULL REGEX rather than re-thrown per call, so the constructor is
    // not retried on every probe.
    Regex? Compiled(string pattern)
    {
        // The lock guards the shared dictionary, since Dictionary is not safe for concurrent
        // writes when probes run on several threads.
        lock (_gate)
        {
            // A pattern that failed to compile is stored as null, so a hit returns null and the
            // caller counts it as skipped without rebuilding it.
            if (_compiled.TryGetValue(pattern, out var cached))
                return cached;

            Regex? re;
            try
            {
                re = new Regex(pattern, Options, MatchTimeout);
            }
            catch (ArgumentException)
            {
                re = null;
            }
            _compiled[pattern] = re;
            return re;
        }
    }
}
