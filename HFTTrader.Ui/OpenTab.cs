/*
 * Immutable record holding a tab's key, icon, title and optional tip.
 */
#pragma warning disable CA1050
namespace HFTTrader.Ui;

/// <summary>
/// Record equality compares all four values, Tip included; Tip defaults to empty.
/// </summary>
public sealed record OpenTab(string Key, string Icon, string Title, string Tip = "");
