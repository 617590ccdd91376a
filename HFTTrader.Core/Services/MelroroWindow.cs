/*
 * Defines three window lengths: one second, five seconds and one minute.
 */
namespace HFTTrader.Core.Services;

public enum MelroroWindow   { Second, FiveSeconds, Minute }
