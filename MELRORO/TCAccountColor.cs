using System;

namespace MELRORO;

/// <summary>
/// Shared normalization for account colors.
/// </summary>
public static class TCAccountColor {
    /// <summary>
    /// Normalizes #RGB or #RRGGBB to lowercase #RRGGBB; returns null when invalid/empty.
    /// </summary>
    public static string? NormalizeHex(string? value) {
        var trimmed = (value ?? "").Trim();
        // Only "#RGB" (4 chars) or "#RRGGBB" (7 chars) are accepted; the length check runs first
        // so trimmed[0] is never read on an empty string.
        var isValidShortOrLong = trimmed.Length is 4 or 7;
        if (isValidShortOrLong == false || trimmed[0] != '#')
            return null;

        for (var i = 1; i < trimmed.Length; i++)
            if (Uri.IsHexDigit(trimmed[i]) == false)
                return null;

        trimmed = trimmed.ToLowerInvariant();
        if (trimmed.Length == 7)
            return trimmed;

        // Each short digit is doubled: "#A1f" becomes "#aa11ff".
        return $"#{trimmed[1]}{trimmed[1]}{trimmed[2]}{trimmed[2]}{trimmed[3]}{trimmed[3]}";
    }

    public static bool IsValid(string? value) => NormalizeHex(value) != null;
}
