/*
 * Shows a modal for crash reports raised through CrashLogger.Reported, subscribing on
 * initialization and unsubscribing on disposal. The first report is kept and displayed, and any
 * later ones only increase a counter until the dialog is dismissed. The modal lists the report's
 * type, message, source and time, plus app, OS and runtime details, followed by the full report
 * text. Footer buttons copy the report through a JS function, dismiss the dialog, or reload the
 * page.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui;

/// <summary>
/// Shown when an unhandled exception is reported by the crash logger. The app keeps
/// running; this is a report, not a death notice.
/// </summary>
public class CrashDialog : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Null means the dialog is hidden.
    /// </summary>
    private CrashReport? _crash;
    /// <summary>
    /// Counts reports that arrived while one was already displayed. Those later reports are not
    /// stored.
    /// </summary>
    private int _pending;
    /// <summary>
    /// Switches the copy button's label. It is reset when a new crash is shown and on dismiss.
    /// </summary>
    private bool _copied;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var crash = _crash;
        // Renders nothing while no crash is held.
        if (crash == null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay crash-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal crash-modal");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-head");
        builder.OpenElement(6, "h3");
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "crash-bang");
        builder.AddContent(9, Icons.Alert(16, null));
        builder.CloseElement();
        builder.AddContent(10, "The app hit an unhandled error");
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n                ");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "x");
        builder.AddAttribute(14, "title", "Dismiss");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
        builder.AddMarkupContent(16, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(17, "\n            ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "modal-body");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "crash-type");
        builder.AddContent(22, crash.TypeName);
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n                ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "crash-msg");
        builder.AddContent(26, crash.Message);
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n\n                ");
        builder.AddMarkupContent(28, "<div class=\"section-label\">Where it came from</div>\n                ");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "crash-facts");
        builder.AddMarkupContent(31, "<span class=\"k\">source</span>");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "v");
        builder.AddContent(34, crash.Source);
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n                    ");
        builder.AddMarkupContent(36, "<span class=\"k\">time</span>");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "v");
        // Uses a millisecond-precision timestamp.
        builder.AddContent(39, crash.Time.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n                    ");
        builder.AddMarkupContent(41, "<span class=\"k\">terminating</span>");
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "v");
        // Goes through the object overload, so the value renders as its ToString text.
        builder.AddContent(44, (object)crash.IsTerminating);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                    ");
        builder.AddMarkupContent(46, "<span class=\"k\">app</span>");
        builder.OpenElement(47, "span");
        builder.AddAttribute(48, "class", "v");
        builder.AddContent(49, CrashLogger.AppVersion);
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n                    ");
        builder.AddMarkupContent(51, "<span class=\"k\">os</span>");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "v");
        builder.AddContent(54, (object)Environment.OSVersion);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                    ");
        builder.AddMarkupContent(56, "<span class=\"k\">runtime</span>");
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "v");
        builder.AddContent(59, RuntimeInformation.FrameworkDescription);
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n                    ");
        builder.AddMarkupContent(61, "<span class=\"k\">report</span>");
        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "class", "v");
        builder.AddContent(64, crash.ReportPath);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(65, "\n\n                ");
        builder.AddMarkupContent(66, "<div class=\"section-label\">Full report</div>\n                ");
        builder.OpenElement(67, "pre");
        builder.AddAttribute(68, "class", "crash-report");
        builder.AddContent(69, crash.Report);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(70, "\n            ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "modal-foot");
        // Shown only when later reports arrived, for example "2 more since this one".
        if (_pending > 0)
        {
            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "class", "crash-more");
            builder.AddContent(75, (object)_pending);
            builder.AddContent(76, " more since this one");
            builder.CloseElement();
        }
        builder.OpenElement(77, "button");
        builder.AddAttribute(78, "class", "btn");
        builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Copy));
        builder.AddContent(80, _copied ? "Copied ✓" : "Copy details");
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n                ");
        builder.OpenElement(82, "button");
        builder.AddAttribute(83, "class", "btn");
        builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
        builder.AddContent(85, "Dismiss");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n                ");
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "class", "btn primary");
        builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reload));
        builder.AddContent(90, "Reload the app");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized() =>
        CrashLogger.Reported += OnCrash;

    public void Dispose() => CrashLogger.Reported -= OnCrash;

    /// <summary>
    /// Reported may fire off the renderer's thread, so the update is marshalled through
    /// InvokeAsync. The first report is kept and later ones are only counted. The returned task is
    /// not awaited.
    /// </summary>
    private void OnCrash(CrashReport report) => InvokeAsync(() =>
    {
        if (_crash == null) { _crash = report; _copied = false; _pending = 0; }
        else _pending++;
        StateHasChanged();
    });

    /// <summary>
    /// Clears every field so the next report starts a fresh dialog. The EventCallback re-renders
    /// the component, which removes the modal.
    /// </summary>
    private void Dismiss()
    {
        _crash = null;
        _pending = 0;
        _copied = false;
    }

    private async Task Copy()
    {
        if (_crash == null) return;
        try
        {
            // Calls the page-level hfttrader.copyText function. The label changes only if the call
            // completes, and failures are ignored.
            await Js.InvokeVoidAsync("hfttrader.copyText", _crash.Report);
            _copied = true;
        }
        catch { }
    }

    private async Task Reload()
    {
        // Reloads the page by evaluating location.reload() in JS. Errors are ignored.
        try { await Js.InvokeVoidAsync("eval", "location.reload()"); }
        catch { }
    }
}
