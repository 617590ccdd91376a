namespace MELRORO;

/// <summary>
/// Builds SOH-delimited FIX 4.4 messages and converts received frames into
/// the `|`-separated display form.
/// </summary>
internal static class FixRawCodec
{
    private const char Sep = '|';
    private const char Soh = '\x01';

    /// <summary>
    /// Build a full SOH-delimited FIX message (8=..., 9=..., 35=..., …, 10=...).
    /// BodyLength (tag 9) counts all bytes after the 9=N field up to but
    /// excluding the 10=NNN trailer. CheckSum (tag 10) is sum of all bytes
    /// modulo 256 of the whole message (from the first byte of "8=" to the
    /// byte right before "10=").
    /// </summary>
    public static string Build(string msgType, string? senderCompId, string? targetCompId,
        int seqNum, string bodyFields, string? senderSubId = null, string? targetSubId = null,
        bool sendingTimeWithMilliseconds = false)
    {
        var sb = new System.Text.StringBuilder();
        // Only the fields after BodyLength are built here; 8= and 9= are prepended once the body
        // size is known.
        sb.Append($"35={msgType}{Sep}");
        sb.Append($"34={seqNum}{Sep}");
        sb.Append($"49={senderCompId}{Sep}");
        if (!string.IsNullOrEmpty(senderSubId))
            sb.Append($"50={senderSubId}{Sep}");
        sb.Append($"56={targetCompId}{Sep}");
        if (!string.IsNullOrEmpty(targetSubId))
            sb.Append($"57={targetSubId}{Sep}");
        // UTC with invariant culture gives e.g. 20240101-12:00:00 or, with milliseconds,
        // 20240101-12:00:00.000.
        var ts = sendingTimeWithMilliseconds
            ? DateTime.UtcNow.ToString("yyyyMMdd-HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)
            : DateTime.UtcNow.ToString("yyyyMMdd-HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        sb.Append($"52={ts}{Sep}");
        // bodyFields must use '|' separators and end with one, because every '|' becomes SOH; a
        // literal '|' inside a value would be altered too.
        if (!string.IsNullOrEmpty(bodyFields))
            sb.Append(bodyFields);
        // Replace SEP with SOH for the wire form.
        var body = sb.ToString().Replace(Sep, Soh);
        // Counts the body from 35= through the last SOH; e.g. "35=0\x01" is 5 bytes, so the header
        // reads 9=5.
        var bodyBytes = System.Text.Encoding.ASCII.GetByteCount(body);
        var head = $"8=FIX.4.4{Soh}9={bodyBytes}{Soh}" + body;
        // The checksum covers 8= through the SOH before 10=, so it must be computed after the
        // header is prepended.
        var checksum = ComputeChecksum(head);
        // D3 zero-pads to three digits, e.g. a checksum of 7 becomes 10=007.
        return head + $"10={checksum:D3}{Soh}";
    }

    /// <summary>
    /// Sum of all ASCII bytes modulo 256 — standard FIX checksum algorithm.
    /// </summary>
    public static int ComputeChecksum(string message)
    {
        // ASCII encoding turns non-ASCII characters into '?', so the sum is taken over the bytes
        // actually sent.
        int sum = 0;
        foreach (var b in System.Text.Encoding.ASCII.GetBytes(message))
            sum += b;
        // The result is 0–255; e.g. bytes summing to 1000 give 232.
        return sum % 256;
    }

    /// <summary>
    /// Replace all real SOH bytes with the `|` field-separator.
    /// </summary>
    public static string ToDisplayString(ReadOnlySpan<byte> raw)
    {
        // Decoded as ASCII, so bytes above 127 appear as '?' in the display form.
        var s = System.Text.Encoding.ASCII.GetString(raw);
        return s.Replace(Soh, Sep);
    }
}
