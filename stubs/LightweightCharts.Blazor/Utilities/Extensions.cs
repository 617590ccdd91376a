// Stand-in for the wrapper package LightweightCharts.Blazor: CSS colour text to a Color.
using System.Drawing;
using System.Globalization;

namespace LightweightCharts.Blazor.Utilities;

public static class Extensions
{
    /// <summary>
    /// Reads #rgb, #rgba, #rrggbb, #rrggbbaa, rgb(r,g,b), rgba(r,g,b,a) and colour names; Color.Empty for
    /// anything else.
    /// </summary>
    public static Color ParseColorCode(string colorCode)
    {
        var s = colorCode.Trim();
        try
        {
            if (s.StartsWith('#'))
            {
                var hex = s[1..];
                if (hex.Length is 3 or 4)
                    hex = string.Concat(hex.Select(c => new string(c, 2)));
                if (hex.Length is not (6 or 8))
                    return Color.Empty;
                var v = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return hex.Length == 6
                    ? Color.FromArgb(255, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255)
                    : Color.FromArgb((int)v & 255, (int)(v >> 24), (int)(v >> 16) & 255, (int)(v >> 8) & 255);
            }
            if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase) && s.IndexOf('(') is > 0 and var open && s.EndsWith(')'))
            {
                var parts = s[(open + 1)..^1].Split(',', StringSplitOptions.TrimEntries);
                if (parts.Length is not (3 or 4))
                    return Color.Empty;
                int Channel(string p) => (int)Math.Round(double.Parse(p, CultureInfo.InvariantCulture));
                var alpha = parts.Length == 4 ? (int)Math.Round(double.Parse(parts[3], CultureInfo.InvariantCulture) * 255) : 255;
                return Color.FromArgb(alpha, Channel(parts[0]), Channel(parts[1]), Channel(parts[2]));
            }
            var named = Color.FromName(s);
            return named.IsKnownColor ? named : Color.Empty;
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException)
        {
            return Color.Empty;
        }
    }
}
