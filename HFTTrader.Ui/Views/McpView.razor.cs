/*
 * Renders the MCP settings tab by hand with a RenderTreeBuilder, reading everything it shows from
 * the injected McpControl and writing user choices back to it: on/off, port, scopes, token
 * rotation and activity clearing. BuildRenderTree calls six section renderers in page order, and
 * each one uses its own block of hard-coded sequence numbers that continues the previous block.
 * Component state is limited to the port text being edited, the port error, the token reveal flag,
 * the armed rotate flag and a snapshot of recent calls. OnInitialized subscribes to
 * McpControl.Changed and Dispose unsubscribes, and each change is marshalled onto the render
 * context before the snapshot is refreshed.
 */
using System.Globalization;
using HFTTrader.Core.Mcp;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace HFTTrader.Ui.Views;

/// <summary>The MCP settings tab: whether the local server is on, at what URL, how a client
/// authenticates, what it may do, and what it has been doing.</summary>
public class McpView : ComponentBase, IDisposable
{
    /// <summary>
    /// Raw text of the port box, which may be blank or non-numeric; it is seeded once in
    /// OnInitialized and is left alone by OnChanged, so a value being typed survives activity
    /// updates.
    /// </summary>
    private string _port = "";
    /// <summary>
    /// When non-null this message replaces the default-port hint under the port box; ApplyPort
    /// clears it at the start of every attempt.
    /// </summary>
    private string? _portError;
    /// <summary>
    /// Drives both the token row and the Claude Code command row, so a single toggle reveals or
    /// masks the token in both places; copy buttons always copy the full text.
    /// </summary>
    private bool _showToken;
    /// <summary>
    /// Armed by the first Rotate click and disarmed by the second, which is the click that actually
    /// rotates.
    /// </summary>
    private bool _confirmRotate;
    /// <summary>
    /// Snapshot of up to 100 recent calls, replaced as a whole in OnInitialized and OnChanged and
    /// never changed in place.
    /// </summary>
    private IReadOnlyList<McpCall> Recent = Array.Empty<McpCall>();

    [Inject]
    private McpControl Mcp { get; set; } = default!;

    [Inject]
    private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// True when the trimmed text differs from the current port rendered with invariant culture,
    /// e.g. " 46100 " against port 46100 gives false, so the Apply button stays disabled.
    /// </summary>
    private bool PortDirty => _port.Trim() != Mcp.Port.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Any state not listed, including off, falls through to "off".
    /// </summary>
    private string StateText => Mcp.State switch
    {
        McpServerState.Listening => "listening",
        McpServerState.Starting => "starting",
        McpServerState.Error => "error",
        _ => "off",
    };

    /// <summary>
    /// CSS modifier for the status dot; an unlisted state yields an empty string, leaving the class
    /// as just "sdot ".
    /// </summary>
    private string Dot => Mcp.State switch
    {
        McpServerState.Listening => "up",
        McpServerState.Starting => "busy",
        McpServerState.Error => "bad",
        _ => "",
    };

    /// <summary>A long token dominates the panel masked outright; keep the shape visible — the
    /// reveal toggle shows the whole thing for the two lines that really need it.</summary>
    public static string Masked(string token) => token.Length > 10
        ? token[..4] + new string('•', 12) + token[^4..]
        : "••••";

    /// <summary>
    /// Sequence numbers are literals in ascending code order so Blazor's diff can match frames
    /// between renders; each helper continues the range (head 3–17, cards 19–47, server 49–138,
    /// scopes 140–172, clients 174–206, activity 208–251), and the gaps between blocks are taken by
    /// the separator markup here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "content");
        b.AddMarkupContent(2, "<div class=\"view-label\">HFT TRADER · MCP</div>\n    ");
        RenderHead(b);
        b.AddMarkupContent(18, "\n\n    ");
        RenderCards(b);
        b.AddMarkupContent(48, "\n\n    ");
        RenderServer(b);
        b.AddMarkupContent(139, "\n\n    ");
        RenderScopes(b);
        b.AddMarkupContent(173, "\n\n    ");
        RenderClients(b);
        b.AddMarkupContent(207, "\n\n    ");
        RenderActivity(b);
        b.CloseElement();
    }

    private void RenderHead(RenderTreeBuilder b)
    {
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "view-head-row");
        b.AddMarkupContent(5, "<h1 class=\"view-title\">MCP server</h1>\n        ");

        b.OpenElement(6, "span");
        // The pill class is "real" only while listening; starting, error and off all share "off".
        b.AddAttribute(7, "class", "demopill " + (Mcp.State == McpServerState.Listening ? "real" : "off"));
        b.AddContent(8, StateText);
        b.CloseElement();

        b.AddMarkupContent(9, "\n        <span class=\"sp\"></span>");
        // Exactly one button is rendered, chosen from the Enabled flag, and clicking it flips that
        // flag on McpControl; the EventCallback re-renders this component once the handler
        // returns.
        if (Mcp.Enabled)
        {
            b.OpenElement(10, "button");
            b.AddAttribute(11, "class", "ca-btn ca-stop");
            b.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Mcp.Enabled = false; }));
            b.AddMarkupContent(13, "■ Turn off");
            b.CloseElement();
        }
        else
        {
            b.OpenElement(14, "button");
            b.AddAttribute(15, "class", "ca-btn ca-start");
            b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Mcp.Enabled = true; }));
            b.AddMarkupContent(17, "▶ Turn on");
            b.CloseElement();
        }
        b.CloseElement();
    }

    private void RenderCards(RenderTreeBuilder b)
    {
        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "ws-cards");

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "ws-card");
        b.AddMarkupContent(23, "<div class=\"k\">Calls</div>");
        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "v");
        // N0 with invariant culture gives thousands separators with no decimals, e.g. 12345
        // becomes "12,345".
        b.AddContent(26, Mcp.CallCount.ToString("N0", CultureInfo.InvariantCulture));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(27, "\n        ");

        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "ws-card");
        b.AddMarkupContent(30, "<div class=\"k\">Clients seen</div>");
        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "v");
        // Counts whatever RecentClients returns at render time; it is not taken from the Recent
        // snapshot.
        b.AddContent(33, Mcp.RecentClients().Count);
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(34, "\n        ");

        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "ws-card");
        b.AddMarkupContent(37, "<div class=\"k\">Manage scope</div>");
        b.OpenElement(38, "div");
        b.AddAttribute(39, "class", "v");
        b.AddContent(40, Mcp.ManageEnabled ? "on" : "off");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(41, "\n        ");

        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "ws-card");
        b.AddMarkupContent(44, "<div class=\"k\">Trading scope</div>");
        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "v");
        b.AddContent(47, Mcp.TradingEnabled ? "on" : "off");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderServer(RenderTreeBuilder b)
    {
        b.AddMarkupContent(49, "<div class=\"ws-seclabel\">Server</div>\n    ");
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "kv");

        // Endpoint
        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "kv-row");
        b.AddMarkupContent(54, "<div class=\"kv-k\">Endpoint</div>\n            ");
        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "kv-v mcp-line");
        b.OpenElement(57, "span");
        b.AddContent(58, Mcp.Url);
        b.CloseElement();
        b.AddMarkupContent(59, "\n                ");
        b.OpenElement(60, "button");
        b.AddAttribute(61, "class", "uact");
        b.AddAttribute(62, "title", "Copy the endpoint URL");
        b.AddAttribute(63, "aria-label", "Copy the endpoint URL");
        // The lambda reads Mcp.Url when clicked, not when rendered, so it copies the URL current
        // at that moment.
        b.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(Mcp.Url)));
        b.AddContent(65, Icons.Copy(13, null));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(66, "\n        ");

        // Status
        b.OpenElement(67, "div");
        b.AddAttribute(68, "class", "kv-row");
        b.AddMarkupContent(69, "<div class=\"kv-k\">Status</div>\n            ");
        b.OpenElement(70, "div");
        b.AddAttribute(71, "class", "kv-v mcp-line");
        b.OpenElement(72, "span");
        b.AddAttribute(73, "class", "sdot " + Dot);
        b.CloseElement();
        b.AddMarkupContent(74, "\n                ");
        b.OpenElement(75, "span");
        b.AddContent(76, StateText);
        // The detail text is appended only when the server is not listening, e.g. an error state
        // with detail "port in use" reads "error — port in use".
        string? detail = Mcp.StateDetail;
        b.AddContent(77, detail != null && Mcp.State != McpServerState.Listening ? " — " + detail : "");
        b.CloseElement();
        // The "since" hint appears only when ListeningSinceUtc has a value, converted to the
        // machine's local time and shown as 24-hour HH:mm:ss.
        if (Mcp.ListeningSinceUtc is DateTime since)
        {
            b.OpenElement(78, "span");
            b.AddAttribute(79, "class", "set-hint");
            b.AddContent(80, "since ");
            b.AddContent(81, since.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(82, "\n        ");

        // Port
        b.OpenElement(83, "div");
        b.AddAttribute(84, "class", "kv-row");
        b.AddMarkupContent(85, "<div class=\"kv-k\">Port</div>\n            ");
        b.OpenElement(86, "div");
        b.AddAttribute(87, "class", "kv-v mcp-line");
        // When the port comes from the environment variable the editor, Apply button and error
        // hint are all left out, and only the pinned number is shown.
        if (Mcp.PortFromEnvironment is int pinned)
        {
            b.OpenElement(88, "span");
            b.AddContent(89, pinned);
            b.CloseElement();
            b.AddMarkupContent(90, "<span class=\"set-hint\">pinned by HFTTRADER_MCP_PORT</span>");
        }
        else
        {
            b.OpenElement(91, "span");
            b.AddAttribute(92, "class", "field mono mcp-port");
            b.OpenElement(93, "input");
            b.AddAttribute(94, "value", _port);
            // Every keystroke stores the text as typed; nothing is parsed until Apply, and a null
            // value becomes an empty string.
            b.AddAttribute(95, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _port = e.Value?.ToString() ?? ""; }));
            b.AddAttribute(96, "aria-label", "MCP port");
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(97, "\n                    ");
            b.OpenElement(98, "button");
            b.AddAttribute(99, "class", "btn");
            // Disabled while the box matches the current port, so Apply only runs after a real
            // edit.
            b.AddAttribute(100, "disabled", !PortDirty);
            b.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyPort));
            b.AddContent(102, "Apply");
            b.CloseElement();
            // Once ApplyPort sets an error, it stays in place of the default hint until the next
            // Apply attempt clears it.
            if (_portError != null)
            {
                b.OpenElement(103, "span");
                b.AddAttribute(104, "class", "set-hint mcp-bad");
                b.AddContent(105, _portError);
                b.CloseElement();
            }
            else
            {
                b.OpenElement(106, "span");
                b.AddAttribute(107, "class", "set-hint");
                b.AddContent(108, "default ");
                // Shown as a fixed literal in the hint; it is not read from McpControl.
                b.AddContent(109, 46100);
                b.AddMarkupContent(110, " · changing it restarts the server; clients need the new URL");
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(111, "\n        ");

        // Access
        b.AddMarkupContent(112, "<div class=\"kv-row\"><div class=\"kv-k\">Access</div>\n            <div class=\"kv-v\">127.0.0.1 only · bearer token · Host + Origin checked <span class=\"set-hint\">no other machine can reach it</span></div></div>\n        ");

        // Token
        string showOrHide = (_showToken ? "Hide" : "Show") + " the token";
        b.OpenElement(113, "div");
        b.AddAttribute(114, "class", "kv-row");
        b.AddMarkupContent(115, "<div class=\"kv-k\">Token</div>\n            ");
        b.OpenElement(116, "div");
        b.AddAttribute(117, "class", "kv-v mcp-line");
        b.OpenElement(118, "span");
        // Masked keeps the first and last four characters, e.g. a 32-character token renders as 4
        // characters, 12 bullets and 4 characters; a token of 10 characters or fewer shows only
        // four bullets.
        b.AddContent(119, _showToken ? Mcp.Token : Masked(Mcp.Token));
        b.CloseElement();
        b.AddMarkupContent(120, "\n                ");
        b.OpenElement(121, "button");
        b.AddAttribute(122, "class", "uact");
        b.AddAttribute(123, "title", showOrHide);
        b.AddAttribute(124, "aria-label", showOrHide);
        b.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showToken = !_showToken; }));
        b.AddContent(126, Icons.Eye(13, null));
        b.CloseElement();
        b.AddMarkupContent(127, "\n                ");
        b.OpenElement(128, "button");
        b.AddAttribute(129, "class", "uact");
        b.AddAttribute(130, "title", "Copy the token");
        b.AddAttribute(131, "aria-label", "Copy the token");
        b.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(Mcp.Token)));
        b.AddContent(133, Icons.Copy(13, null));
        b.CloseElement();
        b.AddMarkupContent(134, "\n                ");
        b.OpenElement(135, "button");
        b.AddAttribute(136, "class", "act-link danger");
        b.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Rotate));
        // The label switches to a warning while armed, so the second click is made with that text
        // on screen.
        b.AddContent(138, _confirmRotate ? "Click again to rotate — every client must be reconfigured" : "Rotate");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderScopes(RenderTreeBuilder b)
    {
        b.AddMarkupContent(140, "<div class=\"ws-seclabel\">Scopes</div>\n    ");
        b.OpenElement(141, "div");
        b.AddAttribute(142, "class", "kv");
        b.AddMarkupContent(143, "<div class=\"kv-row\"><div class=\"kv-k\">Read</div>\n            <div class=\"kv-v\">always on <span class=\"set-hint\">accounts · health · logs · symbols · quotes · positions · capture queries</span></div></div>\n        ");

        b.OpenElement(144, "div");
        b.AddAttribute(145, "class", "kv-row");
        b.AddMarkupContent(146, "<div class=\"kv-k\">Manage</div>\n            ");
        b.OpenElement(147, "div");
        b.AddAttribute(148, "class", "kv-v");
        b.OpenElement(149, "label");
        b.AddAttribute(150, "class", "set-toggle");
        b.OpenElement(151, "input");
        b.AddAttribute(152, "type", "checkbox");
        // Bound one way: the checkbox reflects ManageEnabled on each render, and changes go back
        // through onchange rather than through @bind.
        b.AddAttribute(153, "checked", Mcp.ManageEnabled);
        // The event value is a bool for a checkbox; anything else is treated as unchecked and
        // turns the scope off.
        b.AddAttribute(154, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Mcp.ManageEnabled = e.Value is bool on && on; }));
        b.CloseElement();
        b.AddContent(155, " enabled");
        b.CloseElement();
        b.AddMarkupContent(156, "\n                ");
        b.AddMarkupContent(157, "<span class=\"set-hint\">create · edit · delete · validate · start · stop · subscribe · folders</span>");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(158, "\n        ");

        b.OpenElement(159, "div");
        b.AddAttribute(160, "class", "kv-row");
        b.AddMarkupContent(161, "<div class=\"kv-k\">Trading</div>\n            ");
        b.OpenElement(162, "div");
        b.AddAttribute(163, "class", "kv-v");
        b.OpenElement(164, "label");
        b.AddAttribute(165, "class", "set-toggle");
        b.OpenElement(166, "input");
        b.AddAttribute(167, "type", "checkbox");
        b.AddAttribute(168, "checked", Mcp.TradingEnabled);
        // Same one-way pattern as the manage scope; a non-bool event value turns trading off.
        b.AddAttribute(169, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { Mcp.TradingEnabled = e.Value is bool on && on; }));
        b.CloseElement();
        b.AddContent(170, " enabled");
        b.CloseElement();
        b.AddMarkupContent(171, "\n                ");
        b.AddMarkupContent(172, "<span class=\"set-hint\">market open / close — REAL orders; each account's own trading switch and max lots still apply</span>");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderClients(RenderTreeBuilder b)
    {
        b.AddMarkupContent(174, "<div class=\"ws-seclabel\">Connect a client</div>\n    ");
        b.OpenElement(175, "div");
        b.AddAttribute(176, "class", "kv");

        b.OpenElement(177, "div");
        b.AddAttribute(178, "class", "kv-row");
        b.AddMarkupContent(179, "<div class=\"kv-k\">Claude Code</div>\n            ");
        b.OpenElement(180, "div");
        b.AddAttribute(181, "class", "kv-v mcp-line");
        b.OpenElement(182, "span");
        b.AddAttribute(183, "class", "mcp-snip");
        // When hidden, every occurrence of the token inside the command is swapped for its masked
        // form, so the displayed command keeps its shape but cannot be copied by eye.
        b.AddContent(184, _showToken ? Mcp.ClaudeCodeCommand : Mcp.ClaudeCodeCommand.Replace(Mcp.Token, Masked(Mcp.Token)));
        b.CloseElement();
        b.AddMarkupContent(185, "\n                ");
        b.OpenElement(186, "button");
        b.AddAttribute(187, "class", "uact");
        b.AddAttribute(188, "title", "Copy the command (with the token)");
        b.AddAttribute(189, "aria-label", "Copy the Claude Code command");
        // Copies the full command including the real token, whatever the reveal state.
        b.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(Mcp.ClaudeCodeCommand)));
        b.AddContent(191, Icons.Copy(13, null));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(192, "\n        ");

        b.OpenElement(193, "div");
        b.AddAttribute(194, "class", "kv-row");
        b.AddMarkupContent(195, "<div class=\"kv-k\">.mcp.json · Cursor</div>\n            ");
        b.OpenElement(196, "div");
        b.AddAttribute(197, "class", "kv-v mcp-line");
        b.AddMarkupContent(198, "<span>mcpServers entry, type http, with the Authorization header</span>\n                ");
        b.OpenElement(199, "button");
        b.AddAttribute(200, "class", "uact");
        b.AddAttribute(201, "title", "Copy the JSON (with the token)");
        b.AddAttribute(202, "aria-label", "Copy the JSON config");
        // The JSON config is never displayed, only copied, and the copy includes the token.
        b.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(Mcp.JsonConfig)));
        b.AddContent(204, Icons.Copy(13, null));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(205, "\n        ");

        b.AddMarkupContent(206, "<div class=\"kv-row\"><div class=\"kv-k\">Check</div>\n            <div class=\"kv-v\">claude mcp list <span class=\"set-hint\">→ hfttrader … ✓ Connected · then ask Claude to call app_info</span></div></div>");

        b.CloseElement();
    }

    private void RenderActivity(RenderTreeBuilder b)
    {
        b.OpenElement(208, "div");
        b.AddAttribute(209, "class", "ws-seclabel mcp-acthead");
        b.OpenElement(210, "span");
        b.AddMarkupContent(211, "Activity · last ");
        // Shows how many calls the snapshot holds, which is at most 100 as requested in
        // OnInitialized and OnChanged.
        b.AddContent(212, Recent.Count);
        b.CloseElement();
        // The clear link appears only when there are rows; it calls ClearActivity, and the table
        // empties once the next change refreshes the snapshot.
        if (Recent.Count > 0)
        {
            b.OpenElement(213, "button");
            b.AddAttribute(214, "class", "act-link");
            b.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Mcp.ClearActivity(); }));
            b.AddContent(216, "clear");
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(217, "\n    ");

        b.OpenElement(218, "div");
        b.AddAttribute(219, "class", "sy-table mcp-act");
        b.AddMarkupContent(220, "<div class=\"sy-h\"><span class=\"c-time\">time</span><span class=\"c-client\">client</span><span class=\"c-tool\">tool</span>\n            <span class=\"c-args\">arguments</span><span class=\"c-res\">result</span><span class=\"c-ms\">ms</span></div>\n        ");
        b.OpenElement(221, "div");
        b.AddAttribute(222, "class", "sy-tbody");
        // With no calls a single placeholder row is rendered in place of data rows.
        if (Recent.Count == 0)
        {
            b.AddMarkupContent(223, "<div class=\"sy-r\"><span class=\"c-args\">no calls yet — connect a client and they appear here</span></div>");
        }
        // Each iteration reuses sequence numbers 224–251, as Blazor expects inside a loop; rows
        // carry no key, so they are diffed by position.
        foreach (McpCall call in Recent)
        {
            // An error message, when present, takes precedence over the arguments in both the
            // arguments cell and the row tooltip.
            string argsOrError = call.Error ?? call.Args;
            b.OpenElement(224, "div");
            b.AddAttribute(225, "class", "sy-r");
            b.AddAttribute(226, "title", argsOrError);

            b.OpenElement(227, "span");
            b.AddAttribute(228, "class", "c-time");
            // The call time is converted to local time and shown as 24-hour HH:mm:ss, matching the
            // "since" hint.
            b.AddContent(229, call.Utc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            b.CloseElement();
            b.AddMarkupContent(230, "\n                    ");

            b.OpenElement(231, "span");
            b.AddAttribute(232, "class", "c-client");
            b.AddContent(233, call.Client);
            b.CloseElement();
            b.AddMarkupContent(234, "\n                    ");

            b.OpenElement(235, "span");
            b.AddAttribute(236, "class", "c-tool");
            b.AddContent(237, call.Tool);
            b.CloseElement();
            b.AddMarkupContent(238, "\n                    ");

            b.OpenElement(239, "span");
            b.AddAttribute(240, "class", "c-args");
            b.AddContent(241, argsOrError);
            b.CloseElement();
            b.AddMarkupContent(242, "\n                    ");

            b.OpenElement(243, "span");
            b.AddAttribute(244, "class", "c-res");
            b.OpenElement(245, "span");
            // The dot and the text are both chosen from Ok, giving either "up"/"ok" or
            // "bad"/"error".
            b.AddAttribute(246, "class", "sdot " + (call.Ok ? "up" : "bad"));
            b.CloseElement();
            b.AddContent(247, call.Ok ? "ok" : "error");
            b.CloseElement();
            b.AddMarkupContent(248, "\n                    ");

            b.OpenElement(249, "span");
            b.AddAttribute(250, "class", "c-ms");
            // The "0" format prints a whole number, so a fractional duration is rounded, e.g. 12.6
            // shows as 13.
            b.AddContent(251, call.Ms.ToString("0", CultureInfo.InvariantCulture));
            b.CloseElement();

            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
    }

    private void ApplyPort()
    {
        // Clearing first means a previous error disappears as soon as a valid port is applied.
        _portError = null;
        // Parsing uses invariant culture on the trimmed text, so "  8080 " parses while "8,080" or
        // "8080x" fail; a parsed number must still pass McpControl.ValidPort before anything
        // changes.
        if (!int.TryParse(_port.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port)
            || !McpControl.ValidPort(port))
        {
            // The error text states the accepted range; the port on McpControl is left untouched
            // when this branch is taken.
            _portError = "a port is a number from 1024 to 65535";
            return;
        }
        // The only write to the port, made after parsing and ValidPort have both succeeded; _port
        // keeps the typed text, so PortDirty turns false once Mcp.Port reports the new value.
        Mcp.Port = port;
    }

    /// <summary>Rotation cuts every client off — so it takes two clicks, the first arming the
    /// second. Cheaper than a confirm dialog, and the failure is otherwise silent 401s.</summary>
    private void Rotate()
    {
        // The first click only arms and returns; the returned EventCallback re-renders, so the
        // warning label shows right away.
        if (!_confirmRotate) { _confirmRotate = true; return; }
        // Disarming before rotating means the next click starts a fresh two-click cycle.
        _confirmRotate = false;
        Mcp.RotateToken();
    }

    private async Task Copy(string text)
    {
        // Calls a page-side JavaScript function by name; any failure from the interop call is
        // discarded, so a failed copy leaves the page as it was, with no message.
        try { await Js.InvokeVoidAsync("hfttrader.copyText", text); } catch { }
    }

    protected override void OnInitialized()
    {
        // Seeds the port box from the current port once; after this only typing and Apply change
        // it.
        _port = Mcp.Port.ToString(CultureInfo.InvariantCulture);
        Recent = Mcp.Recent(100);
        // Subscribing here pairs with Dispose, and the two must stay balanced so the control does
        // not keep calling into a removed view.
        Mcp.Changed += OnChanged;
    }

    /// <summary>The feed fires on the server's worker thread; marshal onto the render
    /// synchronization context before touching component state.</summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        // Reloads the snapshot on the render context so the activity table, and the counts read at
        // render time, reflect the change.
        Recent = Mcp.Recent(100);
        StateHasChanged();
    });

    /// <summary>
    /// Detaches the handler added in OnInitialized so later changes no longer reach this instance.
    /// </summary>
    public void Dispose() => Mcp.Changed -= OnChanged;
}
