/*
 * Describes a runnable command; with no Enabled predicate, IsEnabled is true.
 */
using System;
using System.Threading.Tasks;

namespace HFTTrader.Core;

public sealed record Command(string Id, string Group, string Label, string Sublabel, string Icon, string Shortcut, Func<Task> Run, Func<bool> Enabled = null)
{
    public bool IsEnabled => Enabled?.Invoke() ?? true;
}
