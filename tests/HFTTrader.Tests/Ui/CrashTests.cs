/*
 * Checks the crash path for a view that throws while rendering. ReportingErrorBoundary shows its
 * error content, and CrashDialog shows the message, exception type, source and the report file,
 * which CrashLogger wrote into its log directory. The test then copies the details, dismisses the
 * dialog and recovers the boundary once the view renders again.
 */
using Bunit;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Xunit;

namespace HFTTrader.Tests.Ui;

[Collection("Core")]
public class CrashTests
{
    /// <summary>A view that throws while <see cref="Fail"/> says so.</summary>
    sealed class FlakyView : ComponentBase
    {
        /// <summary>
        /// Called on every render, so a test can switch the failure on and off between renders.
        /// </summary>
        [Parameter] public Func<bool> Fail { get; set; } = () => false;
        protected override void BuildRenderTree(RenderTreeBuilder b)
        {
            if (Fail()) throw new InvalidOperationException("the view broke");
            b.AddContent(0, "the view is back");
        }
    }

    [Fact]
    public void AViewErrorIsReportedInTheCrashDialogAndTheBoundaryRecovers()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        // As the program does at its start; the log folder outlives the host's data folder.
        var crashes = CrashLogger.Install(Path.Combine(Path.GetTempPath(), "hft-ui-crash")).LogDirectory;
        var dialog = ctx.Render<CrashDialog>();
        Assert.Empty(dialog.FindAll(".crash-overlay"));

        var fail = true;
        // The lambda captures the local fail, so setting fail to false later takes effect on the
        // next render without new parameters.
        var view = ctx.Render<ReportingErrorBoundary>(p => p
            .Add(b => b.Source, "Blazor.View")
            .Add(b => b.ChildContent, (RenderFragment)(b => { b.OpenComponent<FlakyView>(0); b.AddComponentParameter(1, "Fail", () => fail); b.CloseComponent(); }))
            .Add(b => b.ErrorContent, ex => b => b.AddContent(0, "This view hit an error: " + ex.Message)));
        Assert.Contains("This view hit an error: the view broke", view.Markup);

        dialog.WaitForAssertion(() => Assert.Contains("the view broke", dialog.Find(".crash-overlay").TextContent));
        Assert.Contains("System.InvalidOperationException", dialog.Find(".crash-type").TextContent);
        Assert.Contains("Blazor.View", dialog.Markup);
        var report = dialog.FindAll(".crash-facts .k").Single(k => k.TextContent == "report").NextElementSibling!.TextContent;
        // The report path lies inside the crash log directory, and the file it names holds the
        // message.
        Assert.StartsWith(crashes, report);
        Assert.Contains("the view broke", File.ReadAllText(report));

        dialog.InvokeAsync(() => dialog.FindAll(".modal-foot button").Single(b => b.TextContent == "Copy details").Click()).GetAwaiter().GetResult();
        // Copy details passes the text to the page's copyText function; the text includes the
        // exception message.
        Assert.Contains("the view broke", (string)ctx.JSInterop.VerifyInvoke("hfttrader.copyText").Arguments[0]!);
        dialog.InvokeAsync(() => dialog.FindAll(".modal-foot button").Single(b => b.TextContent == "Dismiss").Click()).GetAwaiter().GetResult();
        Assert.Empty(dialog.FindAll(".crash-overlay"));

        fail = false;
        // Recover clears the boundary's error state and renders the child again, which now
        // succeeds.
        view.InvokeAsync(view.Instance.Recover).GetAwaiter().GetResult();
        Assert.Equal("the view is back", view.Markup);
    }
}
