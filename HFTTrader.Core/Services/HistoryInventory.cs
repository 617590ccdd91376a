/*
 * Names the two history data kinds and the five states a history job can be in.
 */
namespace HFTTrader.Core.Services;

public enum HistoryKind { Bars, Ticks }
public enum HistoryJobState { Queued, Running, Done, Failed, Cancelled }
