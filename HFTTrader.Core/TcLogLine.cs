/*
 * Defines an immutable log entry with sequence, timestamp, level, origin and message.
 */
using System;

namespace HFTTrader.Core;

public readonly record struct TcLogLine(long Seq, DateTime TsUtc, string Level, int LevelCode, string Origin, string BaseFeature, string Function, string Message);
