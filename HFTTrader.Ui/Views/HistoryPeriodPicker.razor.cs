/*
 * Renders a UTC day or month picker whose state lives entirely in the host-supplied Value. Every
 * interaction builds a candidate period and sends it through Set, which raises ValueChanged only
 * for periods that have started. The period buttons change the unit, the arrows step by one unit,
 * and the date or month input jumps straight to a typed period. The component never assigns Value
 * itself, so the display only moves when the host passes a new value back.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace HFTTrader.Ui.Views;

// UTC day/month navigator. A pure control: the host owns the period and reacts
// to ValueChanged. Month is opt-in.
public class HistoryPeriodPicker : ComponentBase
{
    /// <summary>
    /// Defaults to the current UTC day, so the picker has something to show before the host binds a
    /// value.
    /// </summary>
    [Parameter] public HistoryPeriod Value { get; set; } = HistoryPeriod.Day(DateTime.UtcNow);
    [Parameter] public EventCallback<HistoryPeriod> ValueChanged { get; set; }
    [Parameter] public bool AllowMonth { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // One unit word feeds the tooltip and both arrow labels, so they always match the mode
        // being shown.
        var unit = Value.IsMonth ? "month" : "day";

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "mh-period");
        builder.AddAttribute(2, "title", "UTC " + unit);

        if (AllowMonth)
        {
            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "sy-viewtog");

            builder.OpenElement(5, "button");
            // A null class leaves the attribute off, so only the button for the active unit gets
            // "on".
            builder.AddAttribute(6, "class", Value.IsMonth ? null : "on");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Set(HistoryPeriod.Day(Value.IsMonth ? LastDayOf(Value) : Value.FromUtc))));
            builder.AddContent(8, "Day");
            builder.CloseElement();

            builder.AddMarkupContent(9, "\n            ");

            builder.OpenElement(10, "button");
            builder.AddAttribute(11, "class", Value.IsMonth ? "on" : null);
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Set(HistoryPeriod.Month(Value.FromUtc))));
            builder.AddContent(13, "Month");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "uact mh-step");
        builder.AddAttribute(16, "aria-label", "Previous " + unit);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Set(Value.Shift(-1))));
        builder.AddMarkupContent(18, "‹");
        builder.CloseElement();

        // The two input branches use separate sequence numbers, so the renderer treats them as
        // different elements when the mode flips.
        if (Value.IsMonth)
        {
            builder.OpenElement(19, "input");
            builder.AddAttribute(20, "class", "mh-date");
            builder.AddAttribute(21, "type", "month");
            builder.AddAttribute(22, "aria-label", "Month (UTC)");
            builder.AddAttribute(23, "value", Value.Label);
            // The max value caps the browser picker at the current UTC month, using the yyyy-MM
            // format that month inputs expect.
            builder.AddAttribute(24, "max", DateTime.UtcNow.ToString("yyyy-MM"));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                new Func<ChangeEventArgs, Task>(OnInput)));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "input");
            builder.AddAttribute(27, "class", "mh-date");
            builder.AddAttribute(28, "type", "date");
            builder.AddAttribute(29, "aria-label", "Day (UTC)");
            builder.AddAttribute(30, "value", Value.Label);
            builder.AddAttribute(31, "max", DateTime.UtcNow.ToString("yyyy-MM-dd"));
            builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                new Func<ChangeEventArgs, Task>(OnInput)));
            builder.CloseElement();
        }

        builder.OpenElement(33, "button");
        builder.AddAttribute(34, "class", "uact mh-step");
        builder.AddAttribute(35, "aria-label", "Next " + unit);
        // The button is disabled when the next period has not started; Set applies the same check,
        // so a stray click still does nothing.
        builder.AddAttribute(36, "disabled", !Value.Shift(1).HasStarted);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => Set(Value.Shift(1))));
        builder.AddMarkupContent(38, "›");
        builder.CloseElement();

        builder.AddMarkupContent(39, "\n    ");
        builder.AddMarkupContent(40, "<span class=\"mh-utc\">UTC</span>");

        builder.CloseElement();
    }

    // Last day of a month, clamped to today so the range picker stays valid.
    private static DateTime LastDayOf(HistoryPeriod m)
    {
        // For a month starting on the 1st of February in a leap year, adding a month and then
        // taking away a day gives the 29th.
        var d = m.FromUtc.AddMonths(1).AddDays(-1);
        return d > DateTime.UtcNow ? DateTime.UtcNow.Date : d;
    }

    private Task Set(HistoryPeriod p) => p.HasStarted ? ValueChanged.InvokeAsync(p) : Task.CompletedTask;

    // <input type=date/month> "change" passes the value as a string.
    private Task OnInput(ChangeEventArgs e)
    {
        var p = HistoryPeriod.Parse(e.Value?.ToString());
        // Null or unparseable input is ignored, and so is input of the other unit; only the
        // buttons can switch between day and month.
        return p is { } v && v.IsMonth == Value.IsMonth ? Set(v) : Task.CompletedTask;
    }
}
