/*
 * Declares the five log levels, Debug through Fatal, in ascending declared order.
 */
namespace HFTTrader.Core.Services;

public enum AppLogLevel { Debug, Info, Warn, Error, Fatal }
