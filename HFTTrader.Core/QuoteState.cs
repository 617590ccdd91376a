/*
 * Keeps live quote state for one symbol, including a fixed 100-slot ring of recent mid prices.
 * PushMid writes to that ring and Mids reads it back oldest first. TickRow is an immutable
 * snapshot of a single quote.
 */
using System;
using System.Collections.Generic;
using HFTTrader.Core.Services;

namespace HFTTrader.Core;

public sealed class QuoteState
{
    public string WireId = string.Empty;
    public string Name = string.Empty;
    public int Digits;
    public double Bid;
    public double Ask;
    public int Dir;
    public long Ticks;
    public DateTime LastUtc;
    public volatile TickRing Ring;

    public readonly double[] MidRing = new double[100];
    public int MidCount;
    public int MidHead;

    public double Mid => PriceMath.Mid(Bid, Ask, Digits);

    /// <summary>
    /// Once the ring is full, each push overwrites the oldest slot. MidCount stops at 100, so the
    /// 101st push replaces the first value.
    /// </summary>
    public void PushMid(double mid)
    {
        MidRing[MidHead] = mid;
        MidHead = (MidHead + 1) % MidRing.Length;
        if (MidCount < MidRing.Length)
        {
            MidCount++;
        }
    }

    public IEnumerable<double> Mids()
    {
        // Until the ring fills, data starts at slot 0. After that, MidHead points at the oldest
        // entry, so after 105 pushes reading starts at slot 5.
        int start = MidCount < MidRing.Length ? 0 : MidHead;
        for (int i = 0; i < MidCount; i++)
        {
            yield return MidRing[(start + i) % MidRing.Length];
        }
    }
}

public readonly struct TickRow
{
    public readonly DateTime TsUtc;
    public readonly long AccountId;
    public readonly string WireId;
    public readonly string Symbol;
    public readonly double Bid;
    public readonly double Ask;
    public readonly double Mid;
    public readonly int Digits;

    public TickRow(DateTime tsUtc, long accountId, string wireId, string symbol, double bid, double ask, double mid, int digits)
    {
        TsUtc = tsUtc;
        AccountId = accountId;
        WireId = wireId;
        Symbol = symbol;
        Bid = bid;
        Ask = ask;
        Mid = mid;
        Digits = digits;
    }
}
