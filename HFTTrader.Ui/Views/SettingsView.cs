/*
 * Renders the settings page as a Blazor render tree. It has a read-only persistence section
 * showing the database path and fixed descriptive rows, then an updates section whose channel
 * dropdown and telemetry checkbox are bound to the injected services. The dropdown reads the
 * current channel from UpdateService and writes it back through OnChannelChanged. The checkbox
 * reads telemetry.enabled through TelemetryOn and writes it through OnTelemetryChanged. Each
 * render reads these values fresh, so after an event callback re-renders the component, both
 * controls show the stored state.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using HFTTrader.Core.Services;

namespace HFTTrader.Ui.Views;
public class SettingsView : ComponentBase
{
    [Inject] private UpdateService Upd { get; set; } = default!;
    [Inject] private ConfigDb Db { get; set; } = default!;

    /// <summary>
    /// Static and shared by every instance; the keys "stable" and "beta" must match the string
    /// OnChannelChanged compares against and the value chosen for the dropdown during rendering.
    /// </summary>
    private static readonly IReadOnlyList<Dropdown.Item> ChannelItems = new[]
    { new Dropdown.Item("stable","Stable", false), new Dropdown.Item("beta","Beta", false) };
    /// <summary>
    /// A missing setting counts as on: only the exact stored text "0" turns it off, so null, "" or
    /// "1" all yield true.
    /// </summary>
    private bool TelemetryOn => Db.GetSetting("telemetry.enabled") != "0";
    /// <summary>
    /// Only "beta" selects Beta; any other value, including null, falls back to Stable.
    /// </summary>
    private void OnChannelChanged(string v) => Upd.Channel = v == "beta" ? HFTTrader.Core.UpdateChannel.Beta : HFTTrader.Core.UpdateChannel.Stable;
    /// <summary>
    /// The pattern `is true` stores "1" only when the event value is the boxed boolean true; false,
    /// null or any non-bool value stores "0".
    /// </summary>
    private void OnTelemetryChanged(ChangeEventArgs e) => Db.SetSetting("telemetry.enabled", e.Value is true ? "1" : "0");

    /// <summary>Settings · SQLite persistence view.</summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed literals so the diff can match frames between renders; when
        // rows are added they must stay unique and increasing within this method.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "content");

        __builder.AddMarkupContent(2, "<div class=\"view-label\">HFT TRADER · SETTINGS</div>\n    ");
        __builder.AddMarkupContent(3, "<h1 class=\"view-title\">Settings</h1>\n\n    ");
        __builder.AddMarkupContent(4, "<div class=\"ws-seclabel\">Persistence — SQLite</div>\n    ");

        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "kv");
        __builder.AddAttribute(7, "style", "margin-bottom:24px");

        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "kv-row");
        __builder.AddMarkupContent(10, "<div class=\"kv-k\">Database</div>");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "kv-v");
        // The path is added as text content, so any markup characters in it are escaped rather
        // than interpreted.
        __builder.AddContent(13, Db.DbPath);
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(14, "\n        ");
        __builder.AddMarkupContent(15, "<div class=\"kv-row\"><div class=\"kv-k\">Journal mode</div><div class=\"kv-v\">WAL · single writer · config writes transactional</div></div>\n        ");
        __builder.AddMarkupContent(16, "<div class=\"kv-row\"><div class=\"kv-k\">Password at rest</div><div class=\"kv-v\">AES-GCM · per-install key (.obveto.key, owner-only)</div></div>\n        ");
        __builder.AddMarkupContent(17, "<div class=\"kv-row\"><div class=\"kv-k\">Market data</div><div class=\"kv-v\">never persisted — in-memory rings only</div></div>");

        __builder.CloseElement(); // .kv persistence

        __builder.AddMarkupContent(18, "\n\n    ");
        __builder.AddMarkupContent(19, "<div class=\"ws-seclabel\">Tables</div>\n    ");
        __builder.AddMarkupContent(20, "<div class=\"kv\"><div class=\"kv-row\"><div class=\"kv-k\">tc_accounts</div><div class=\"kv-v\">trading accounts — connector type, settings (sensitive fields encrypted), subscriptions</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">tc_folders</div><div class=\"kv-v\">folders the accounts are organised into</div></div>\n        <div class=\"kv-row\"><div class=\"kv-k\">ui_state · app_settings</div><div class=\"kv-v\">layout (tabs, dock, theme, panel sizes) — debounced 500ms · app preferences</div></div></div>\n\n    <div style=\"height:26px\"></div>\n    ");
        __builder.AddMarkupContent(21, "<div class=\"ws-seclabel\">Updates &amp; telemetry</div>\n    ");

        __builder.OpenElement(22, "div");
        __builder.AddAttribute(23, "class", "kv");
        __builder.AddAttribute(24, "style", "margin-bottom:24px");

        __builder.OpenElement(25, "div");
        __builder.AddAttribute(26, "class", "kv-row");
        __builder.AddMarkupContent(27, "<div class=\"kv-k\">Installed version</div>\n            ");
        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "kv-v");
        // The prefix and the version are separate text frames rendered next to each other, giving
        // for example "v" followed directly by the installed version.
        __builder.AddContent(30, "v");
        __builder.AddContent(31, Upd.Status.InstalledVersion);
        // Adds an empty string when the updater is available, so the note appears only when
        // Status.Available is false.
        __builder.AddContent(32, Upd.Status.Available ? "" : " · updater unavailable (dev run — not a packaged install)");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(33, "\n        ");
        __builder.OpenElement(34, "div");
        __builder.AddAttribute(35, "class", "kv-row");
        __builder.AddMarkupContent(36, "<div class=\"kv-k\">Update channel</div>\n            ");
        __builder.OpenElement(37, "div");
        __builder.AddAttribute(38, "class", "kv-v");
        __builder.OpenComponent<Dropdown>(39);
        __builder.AddComponentParameter(40, "Class", "set-dd");
        __builder.AddComponentParameter(41, "Title", "Update channel");
        __builder.AddComponentParameter(42, "Items", ChannelItems);
        // Maps the enum back to a dropdown key; any channel other than Beta is shown as "stable".
        __builder.AddComponentParameter(43, "Value", Upd.Channel == HFTTrader.Core.UpdateChannel.Beta ? "beta" : "stable");
        // Created with this component as receiver, so the component re-renders after
        // OnChannelChanged runs and the dropdown shows the new channel.
        __builder.AddComponentParameter(44, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, OnChannelChanged));
        __builder.CloseComponent();
        __builder.AddMarkupContent(45, "\n                ");
        __builder.AddMarkupContent(46, "<span class=\"set-hint\">checked on launch and every 30 min · applies on restart, never forced</span>");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.AddMarkupContent(47, "\n        ");
        __builder.OpenElement(48, "div");
        __builder.AddAttribute(49, "class", "kv-row");
        __builder.AddMarkupContent(50, "<div class=\"kv-k\">Share anonymous usage statistics</div>\n            ");
        __builder.OpenElement(51, "div");
        __builder.AddAttribute(52, "class", "kv-v");
        __builder.OpenElement(53, "label");
        __builder.AddAttribute(54, "class", "set-toggle");
        __builder.OpenElement(55, "input");
        __builder.AddAttribute(56, "type", "checkbox");
        // Bound one way from TelemetryOn; the stored value is read again on each render rather
        // than cached.
        __builder.AddAttribute(57, "checked", TelemetryOn);
        // A checkbox change supplies its checked state as a bool in ChangeEventArgs.Value, which
        // OnTelemetryChanged turns into "1" or "0".
        __builder.AddAttribute(58, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnTelemetryChanged));
        __builder.CloseElement();
        __builder.AddContent(59, " enabled");
        __builder.CloseElement();
        __builder.AddMarkupContent(60, "\n                ");
        __builder.AddMarkupContent(61, "<span class=\"set-hint\">sent: app version · channel · OS · anonymous install id — never account names, symbols or order data</span>");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement(); // .kv updates

        // Closes the outer content div; every OpenElement above must pair with one CloseElement or
        // the tree is malformed.
        __builder.CloseElement(); // .content
    }
}
