/*
 * Decodes a byte stream of logon acknowledgements and fixed-layout quote frames into symbol, bid
 * and ask callbacks, keeping partial input between Feed calls. Bytes build up in one pending
 * buffer; each Feed parses every complete item from its start, then shifts the leftovers down.
 * Reset clears both the buffer and the logon state.
 */
namespace MELRORO;

internal sealed class TCHFTSharewareDecoder
{
    private const string LogonOk = "OK!!!=#=";
    /// <summary>
    /// Capacity is 131072 bytes, twice the largest single Feed accepted.
    /// </summary>
    private readonly byte[] _pending = new byte[1 << 17];
    /// <summary>
    /// 255 entries fit the longest symbol a one-byte length can declare.
    /// </summary>
    private readonly char[] _symbol = new char[255];
    private int _count;
    public bool Authenticated { get; private set; }
    public int PendingBytes => _count;
    public void Reset() { _count = 0; Authenticated = false; }

    private static uint U32(byte[] b, int i) => b[i] | ((uint)b[i + 1] << 8) | ((uint)b[i + 2] << 16) | ((uint)b[i + 3] << 24);

    public void Feed(byte[] bytes, int length, QuoteHandler quote)
    {
        if (length > 1 << 16 || _count + length > _pending.Length)
            throw new TCHFTSharewareProtocolException("Protocol buffer limit exceeded.");
        Buffer.BlockCopy(bytes, 0, _pending, _count, length);
        _count += length;
        int offset = 0;
        try
        {
            while (offset < _count)
            {
                int available = _count - offset;
                // Before logon, a nonzero first byte means a text acknowledgement, since a frame
                // header starts with zero.
                if (!Authenticated && _pending[offset] != 0)
                {
                    // A partial reply is checked byte by byte, so a wrong one fails at once
                    // instead of waiting for all 8 bytes.
                    for (int i = 0; i < Math.Min(available, LogonOk.Length); i++)
                        if (_pending[offset + i] != LogonOk[i])
                            throw new TCHFTSharewareProtocolException("Logon rejected or unexpected response (payload omitted).");
                    if (available < LogonOk.Length) break;
                    offset += LogonOk.Length;
                    Authenticated = true;
                    continue;
                }
                if (available < 16) break;
                // The header needs three little-endian words 0, 0, 1, then 0x2a, a nonzero symbol
                // length n and two zero bytes.
                if (U32(_pending, offset) != 0 || U32(_pending, offset + 4) != 0 || U32(_pending, offset + 8) != 1
                    || _pending[offset + 12] != 0x2a || _pending[offset + 14] != 0 || _pending[offset + 15] != 0 || _pending[offset + 13] == 0)
                    throw new TCHFTSharewareProtocolException("Invalid quote frame header.");
                // Example: n = 6 gives 16 header bytes, 12 symbol bytes, a zero byte, two floats
                // and "=#=", 40 in all.
                int n = _pending[offset + 13], frameLength = 28 + n * 2;
                if (available < frameLength) break;
                int tail = offset + 17 + n * 2;
                if (_pending[tail - 1] != 0 || _pending[tail + 8] != (byte)'=' || _pending[tail + 9] != (byte)'#' || _pending[tail + 10] != (byte)'=')
                    throw new TCHFTSharewareProtocolException("Invalid quote frame separator or terminator.");
                int mode = 0;
                for (int i = 0; i < n; i++)
                {
                    byte even = _pending[offset + 16 + i * 2];
                    byte odd = _pending[offset + 17 + i * 2];
                    // Mode 1 puts the zero byte first and mode 2 puts it second; one symbol may
                    // not mix them.
                    int current = even == 0 && odd >= 32 && odd <= 126 ? 1 : odd == 0 && even >= 32 && even <= 126 ? 2 : 0;
                    if (current == 0 || (mode != 0 && current != mode)) throw new TCHFTSharewareProtocolException("Unsupported symbol encoding.");
                    mode = current;
                    _symbol[i] = (char)(current == 1 ? odd : even);
                }
                float bid = BitConverter.Int32BitsToSingle((int)U32(_pending, tail));
                float ask = BitConverter.Int32BitsToSingle((int)U32(_pending, tail + 4));
                Authenticated = true;
                // Offset moves before the callback, so a frame whose handler throws is still
                // dropped.
                offset += frameLength;
                quote(new string(_symbol, 0, n), bid, ask);
            }
        }
        finally
        {
            // This also runs after an exception, discarding everything parsed before the failure.
            if (offset > 0)
            {
                Buffer.BlockCopy(_pending, offset, _pending, 0, _count - offset);
                _count -= offset;
            }
        }
    }

    public delegate void QuoteHandler(string symbol, float bid, float ask);
}
