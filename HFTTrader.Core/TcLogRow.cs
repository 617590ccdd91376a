/*
 * Defines an immutable log row that adds account, adapter, origin code and ingest time to the log
 * fields. Also defines a page of log lines with a continuation flag and an error slot.
 */
using System;
using System.Collections.Generic;

namespace HFTTrader.Core;

public readonly struct TcLogRow
{
    public readonly long Seq;
    public readonly DateTime TsUtc;
    public readonly DateTime IngestUtc;
    public readonly long AccountId;
    public readonly string AdapterId;
    public readonly string AdapterType;
    public readonly string Origin;
    public readonly int OriginCode;
    public readonly string Level;
    public readonly int LevelCode;
    public readonly string BaseFeature;
    public readonly string Function;
    public readonly string Message;

    public TcLogRow(
        long seq, DateTime tsUtc, DateTime ingestUtc,
        long accountId,
        string adapterId, string adapterType,
        string origin, int originCode,
        string level, int levelCode,
        string baseFeature, string function,
        string message)
    {
        Seq = seq;
        TsUtc = tsUtc;
        IngestUtc = ingestUtc;
        AccountId = accountId;
        AdapterId = adapterId;
        AdapterType = adapterType;
        Origin = origin;
        OriginCode = originCode;
        Level = level;
        LevelCode = levelCode;
        BaseFeature = baseFeature;
        Function = function;
        Message = message;
    }
}

public sealed class TcLogPage
{
    public bool More;
    public bool AnyForAccount;
    public string Error;
    /// <summary>
    /// Rows has no setter, so callers fill the list in place.
    /// </summary>
    public List<TcLogLine> Rows { get; } = new();
    /// <summary>
    /// A page counts as successful only when Error is null.
    /// </summary>
    public bool Ok => Error is null;
}
