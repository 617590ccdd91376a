using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace HFTTrader.Ui;

/// <summary>
/// An <see cref="ErrorBoundary"/> that also writes the exception to the native
/// crash log, so a page-renderer crash leaves a trace.
/// <see cref="CrashLogger.Current"/> may be null, in which case nothing is written.
/// </summary>
public sealed class ReportingErrorBoundary : ErrorBoundary
{
    /// <summary>A short label for the crash entry, e.g. the page type.</summary>
    [Parameter] public string Source { get; set; } = "Blazor.ErrorBoundary";

    protected override Task OnErrorAsync(Exception exception)
    {
        // The null-conditional skips logging when no crash logger is installed; the boundary still
        // shows its error content.
        CrashLogger.Current?.WriteCrash(Source, exception);
        // No rethrow: the boundary goes on to show its error content.
        return Task.CompletedTask;
    }
}
