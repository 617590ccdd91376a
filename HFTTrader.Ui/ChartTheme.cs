/*
 * Turns CSS custom-property values into chart colors and chart options. ResolveAsync asks the
 * page's hftTheme.resolve script for every token in one call. FromTokens maps each token to a
 * Color, falling back to a built-in dark value when the token is missing or cannot be parsed.
 * Chrome applies the resulting palette to the chart layout, grid, crosshair and scale borders.
 * SeriesSlot picks a stable series color index for each item.
 */
using System.Drawing;
using HFTTrader.Core.Services;
using LightweightCharts.Blazor.Customization.Chart;
using LightweightCharts.Blazor.Utilities;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

public static class ChartTheme
{
    /// <summary>
    /// Every token used by FromTokens needs a DarkFallback entry, because FromTokens indexes
    /// DarkFallback directly and a missing key would throw.
    /// </summary>
    public static readonly string[] Tokens =
    [
        "--bg", "--fg-dim", "--border-soft", "--border", "--fg-faint",
        "--chip", "--acc-bid", "--acc-ask", "--tick-up", "--tick-dn", "--gray",
    ];

    /// <summary>
    /// The index order defines the series slots: SeriesSlot returns an index into this array, so
    /// reordering it changes which color an item gets.
    /// </summary>
    public static readonly string[] SeriesTokens =
    [
        "--acc-teal", "--acc-gold", "--acc-violet", "--acc-copper", "--acc-peri",
        "--acc-purple", "--acc-aqua", "--acc-amber", "--acc-steel", "--acc-lavender",
        "--acc-bid", "--acc-ask",
    ];

    private static readonly Dictionary<string, string> DarkFallback = new(StringComparer.Ordinal)
    {
        ["--bg"]          = "#0c0c0e", ["--fg-dim"]       = "#9a9aa0",
        ["--border-soft"] = "#161619", ["--border"]       = "#242428",
        ["--fg-faint"]    = "#6e6e75", ["--chip"]         = "#26262a",
        ["--acc-bid"]     = "#74c7be", ["--acc-ask"]      = "#a68fd6",
        ["--tick-up"]     = "#74c7be", ["--tick-dn"]      = "#a68fd6",
        ["--gray"]        = "#6e7681",
        ["--acc-violet"]  = "#9b7cff", ["--acc-lavender"] = "#9b8cff",
        ["--acc-peri"]    = "#7c9cf0", ["--acc-gold"]     = "#d8b24a",
        ["--acc-amber"]   = "#e0b64a", ["--acc-copper"]   = "#c8915f",
        ["--acc-teal"]    = "#5ad0c8", ["--acc-aqua"]     = "#7fd9d0",
        ["--acc-steel"]   = "#5fb0c8", ["--acc-purple"]   = "#b07fd6",
    };

    /// <summary>
    /// Deduplicated because --acc-bid and --acc-ask appear in both lists, so each is requested only
    /// once.
    /// </summary>
    private static readonly string[] AllTokens = [.. Tokens.Concat(SeriesTokens).Distinct()];

    /// <summary>
    /// A null value is parsed as an empty string. An empty result or a parse exception falls
    /// through to the fallback, which is parsed without a guard.
    /// </summary>
    public static Color Parse(string? value, string fallback)
    {
        try
        {
            var c = Extensions.ParseColorCode(value ?? "");
            if (!c.IsEmpty)
                return c;
        }
        catch
        {
        }
        return Extensions.ParseColorCode(fallback);
    }

    public static ChartPalette FromTokens(IReadOnlyDictionary<string, string>? v)
    {
        Color C(string k) => Parse(v is not null && v.TryGetValue(k, out var t) ? t : null, DarkFallback[k]);
        return new ChartPalette(C("--bg"), C("--fg-dim"), C("--border-soft"), C("--border"),
                                C("--fg-faint"), C("--chip"), C("--acc-bid"), C("--acc-ask"),
                                C("--tick-up"), C("--tick-dn"), C("--gray"))
        {
            Series = [.. SeriesTokens.Select(C)],
        };
    }

    public static async Task<ChartPalette> ResolveAsync(IJSRuntime js)
    {
        Dictionary<string, string>? v = null;
        // Any interop failure leaves v null, so every color then comes from DarkFallback.
        try { v = await js.InvokeAsync<Dictionary<string, string>>("hftTheme.resolve", new object[] { AllTokens }); }
        catch { }
        return FromTokens(v);
    }

    public static int SeriesSlot(int itasid, string? key)
    {
        // Positive ids map round-robin over the 12 tokens: id 1 gives slot 0, id 12 gives slot 11
        // and id 13 wraps back to slot 0.
        if (itasid > 0)
            return (itasid - 1) % SeriesTokens.Length;
        // Otherwise a 32-bit FNV-1a hash of the key's UTF-16 chars picks the slot, so the same key
        // always lands on the same slot. A null or empty key hashes to the offset basis.
        uint h = 2166136261u;
        foreach (var ch in key ?? "")
        {
            h ^= ch;
            h *= 16777619u;
        }
        return (int)(h % (uint)SeriesTokens.Length);
    }

    public static ChartOptions Chrome(ChartPalette p) => new()
    {
        Layout = new() { Background = new SolidColor { Color = p.Bg }, TextColor = p.Text,
                         FontSize = 10, FontFamily = "'IBM Plex Mono', monospace",
                         AttributionLogo = false },
        Grid = new()
        {
            VerticalLines   = new() { Color = p.Grid },
            HorizontalLines = new() { Color = p.Grid },
        },
        Crosshair = new()
        {
            VerticalLine   = new() { Color = p.Crosshair, LabelBackgroundColor = p.CrosshairLabel },
            HorizontalLine = new() { Color = p.Crosshair, LabelBackgroundColor = p.CrosshairLabel },
        },
        RightPriceScale = new() { BorderColor = p.Border },
        TimeScale       = new() { BorderColor = p.Border },
    };

    /// <summary>
    /// Uses the stored color when AccountPalette.NormalizeHex accepts it, otherwise the palette
    /// gray.
    /// </summary>
    public static Color AccountColor(string? stored, ChartPalette p) =>
        AccountPalette.NormalizeHex(stored) is { } hex ? Extensions.ParseColorCode(hex) : p.Gray;
}
