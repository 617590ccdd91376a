using System;
using System.Collections.Generic;
using MELRORO;

namespace HFTTrader.Core.Services;

/// <summary>
/// Colour normalization only. The account-color catalog itself is MELRORO's (<see cref="TCAccountColor"/>);
/// this class keeps the canonical hex form, and the legacy token migration the pre-v3
/// board files need.
/// </summary>
public static class AccountPalette
{
    /// <summary>Legacy sentinel — the pre-v3 default token.</summary>
    public const string Unset = "gray";

    /// <summary>
    /// Mixed into the base hue to make the -sN variants.
    /// </summary>
    private const string DarkBg = "#0c0c0e";
    /// <summary>
    /// Mixed into the base hue to make the -tN variants.
    /// </summary>
    private const string DarkFg = "#d6d6da";

    /// <summary>Board default accents, offered when an account has none.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> Defaults = new[]
    {
        ("Teal", "#5ad0c8"), ("Gold", "#d8b24a"), ("Violet", "#9b7cff"),
        ("Copper", "#c8915f"), ("Periwinkle", "#7c9cf0"), ("Purple", "#b07fd6"),
        ("Aqua", "#7fd9d0"),
    };

    /// <summary>The pre-v3 board colors, by token id.</summary>
    private static readonly IReadOnlyDictionary<string, string> LegacyBase =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["acc-teal"] = "#5ad0c8", ["acc-gold"] = "#d8b24a", ["acc-lavender"] = "#9b8cff",
            ["acc-copper"] = "#c8915f", ["acc-peri"] = "#7c9cf0", ["acc-purple"] = "#b07fd6",
            ["acc-amber"] = "#e0b64a", ["acc-steel"] = "#5fb0c8", ["acc-violet"] = "#9b7cff",
            ["acc-aqua"] = "#7fd9d0",
        };

    /// <summary>The pre-v3 board's numbered variant steps: 80%, 65% and 50% of the hue.</summary>
    private static readonly int[] LegacySteps = { 80, 65, 50 };

    /// <summary>
    /// Every legacy token id: the base tokens first, then each one's numbered
    /// <c>-sN</c>/<c>-tN</c> variants.
    /// </summary>
    public static IEnumerable<string> LegacyIds
    {
        get
        {
            // All bare tokens are listed before any variant.
            foreach (var b in LegacyBase.Keys)
                yield return b;
            foreach (var b in LegacyBase.Keys)
            {
                // Each base gets 6 variants: -s1,-t1,-s2,-t2,-s3,-t3. With 10 bases that gives 10
                // + 60 = 70 ids.
                for (var n = 1; n <= LegacySteps.Length; n++) { yield return $"{b}-s{n}"; yield return $"{b}-t{n}"; }
            }
        }
    }

    /// <summary>
    /// The token's real color, or null for non-legacy input. <c>-sN</c>/<c>-tN</c> mix the
    /// base hue with the dark background/foreground at the Nth legacy step; a bare token is
    /// the base hue.
    /// </summary>
    public static string? MigrateLegacy(string id)
    {
        // Null is treated as empty, and a leading "--" (the CSS custom-property form) is stripped
        // before the lookup.
        var key = (id ?? "").Trim();
        if (key.StartsWith("--", StringComparison.Ordinal)) key = key[2..];
        if (LegacyBase.TryGetValue(key, out var bare)) return bare;

        // A dash at index 0 or none at all means no base name, so the input is rejected.
        var dash = key.LastIndexOf('-');
        // Only a one-digit suffix of the form "-sN" is accepted, so "acc-teal-s10" is rejected
        // here.
        if (dash <= 0 || key.Length - dash != 3) return null;
        var variant = key[dash + 1];
        if (variant is not ('s' or 't')) return null;
        // N must be 1..3 to index LegacySteps; "-s0" and "-s4" return null.
        if (!int.TryParse(key.AsSpan(dash + 2), out var step) || step < 1 || step > LegacySteps.Length)
            return null;
        // The part before the suffix must itself be a known base token.
        if (!LegacyBase.TryGetValue(key[..dash], out var baseHex)) return null;
        // Example: acc-teal-s1 is 80% #5ad0c8 mixed with 20% #0c0c0e, giving #4ab3ad.
        return Mix(baseHex, variant == 's' ? DarkBg : DarkFg, LegacySteps[step - 1]);
    }

    /// <summary>
    /// <paramref name="pct"/>% of <paramref name="a"/>, the rest of <paramref name="b"/>
    /// (<c>color-mix</c> semantics).
    /// </summary>
    public static string Mix(string a, string b, int pct)
    {
        // Channels are weighted by pct and rounded half away from zero. pct is not clamped, so
        // values outside 0..100 can produce results outside 00..ff.
        int C(int x, int y)
            => (int)Math.Round((x * pct + y * (100 - pct)) / 100.0, MidpointRounding.AwayFromZero);
        // Rgb reads fixed offsets, so both inputs must be in the "#rrggbb" form.
        var (ar, ag, ab) = Rgb(a);
        var (br, bg, bb) = Rgb(b);
        // Output is always lower-case "#rrggbb".
        return $"#{C(ar, br):x2}{C(ag, bg):x2}{C(ab, bb):x2}";
    }

    /// <summary>
    /// Expects "#rrggbb": a shorter string throws, and bad hex digits throw FormatException.
    /// </summary>
    private static (int R, int G, int B) Rgb(string hex)
        => (Convert.ToInt32(hex.Substring(1, 2), 16),
            Convert.ToInt32(hex.Substring(3, 2), 16),
            Convert.ToInt32(hex.Substring(5, 2), 16));

    /// <summary>
    /// Canonical hex form of <paramref name="value"/> as MELRORO defines it, or null when it is
    /// not a hex color.
    /// </summary>
    public static string? NormalizeHex(string? value) => TCAccountColor.NormalizeHex(value);

    /// <summary>
    /// True when <paramref name="value"/> is not a hex color — an empty string, a null, or any
    /// legacy token.
    /// </summary>
    public static bool IsUnset(string? value) => NormalizeHex(value) is null;

    /// <summary>Hex safe for CSS background use; unset or invalid → the gray CSS variable.</summary>
    public static string Css(string? value) => NormalizeHex(value) ?? "var(--gray)";

    /// <summary>The persisted form: canonical hex, or the <see cref="Unset"/> sentinel.</summary>
    public static string Normalize(string? value) => NormalizeHex(value) ?? Unset;

    /// <summary>WCAG relative luminance of a canonical hex color (0 black..1 white).</summary>
    public static double Luminance(string hex)
    {
        static double L(int c)
        {
            // sRGB linearisation; 0.03928 is the threshold used by the WCAG formula.
            var v = c / 255.0;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        // Input that is not a valid hex colour is measured as mid-grey #808080 instead of
        // throwing.
        var (r, g, b) = Rgb(NormalizeHex(hex) ?? "#808080");
        // Weights are in green > red > blue order; white gives 1.0 and black gives 0.
        return 0.2126 * L(r) + 0.7152 * L(g) + 0.0722 * L(b);
    }

    /// <summary>Squared RGB distance between two canonical hex colors.</summary>
    public static int Distance2(string a, string b)
    {
        // The inputs are not normalised here, unlike Luminance, so both must already be in
        // "#rrggbb" form.
        var (ar, ag, ab) = Rgb(a);
        var (br, bg, bb) = Rgb(b);
        // The result is at most 3·255² = 195075, so it fits in an int. It is left squared because
        // it is only meant for comparing distances.
        return (ar - br) * (ar - br) + (ag - bg) * (ag - bg) + (ab - bb) * (ab - bb);
    }
}
