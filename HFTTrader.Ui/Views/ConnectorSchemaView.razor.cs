/*
 * Renders a read-only table of a connector type's settings properties. OnParametersSet looks the
 * type up by TypeName and keeps it in _type. BuildRenderTree shows either a notice for an unknown
 * type, or a header followed by one row per entry in Properties giving name, property type, the
 * required and sensitive answers and a default formatted by Default. Sensitive properties show a
 * placeholder in place of their default, and a type with no properties gets a single placeholder
 * row.
 */
using System.Globalization;
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// The schema of a connector type — its settings properties, each with its type, MELRORO's <b>required</b> and
/// <b>sensitive</b> answers, and its default; a sensitive property's default is not printed. Read-only.
/// </summary>
public class ConnectorSchemaView : ComponentBase
{
    /// <summary>Which connector type.</summary>
    [Parameter, EditorRequired] public string TypeName { get; set; } = "";

    /// <summary>
    /// Null when the lookup finds no type; BuildRenderTree reads its members only inside the branch
    /// that has checked it.
    /// </summary>
    private TCAdapterTypeInfo? _type;

    protected override void OnParametersSet()
        => _type = TcAccountStore.AdapterType(TypeName);

    /// <summary>
    /// Title text, falling back to the type's TypeName when DisplayName is blank and to the
    /// TypeName parameter when there is no type.
    /// </summary>
    private string Label => _type is not null
        ? (string.IsNullOrWhiteSpace(_type.DisplayName) ? _type.TypeName : _type.DisplayName)
        : TypeName;

    /// <summary>A default as it would read in the form — a dash for null or empty, lower-case booleans,
    /// invariant culture for the rest.</summary>
    private static string Default(TCAdapterPropertySchema p) => p.DefaultValue switch
    {
        null => "—",
        bool b => b ? "true" : "false",
        string s => s.Length == 0 ? "—" : s,
        var v => System.Convert.ToString(v, CultureInfo.InvariantCulture) ?? "—",
    };

    /// <summary>
    /// The empty branch, the header and the table use fixed, disjoint sequence numbers, and the
    /// loop reuses 32 to 58 for every row so the diff compares rows by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        if (_type is null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "empty");
            builder.AddMarkupContent(4, "MELRORO lists no adapter type called “");
            builder.AddContent(5, TypeName);
            builder.AddMarkupContent(6, "”.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "cx-readme-head");
            builder.OpenComponent<ConnectorIcon>(9);
            builder.AddComponentParameter(10, "Type", _type);
            builder.AddComponentParameter(11, "Size", 32);
            builder.CloseComponent();
            builder.AddMarkupContent(12, "\n            ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "cx-readme-id");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "view-title");
            builder.AddContent(17, Label);
            builder.AddMarkupContent(18, " · Schema");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "view-label");
            builder.AddContent(22, _type.TypeName);
            builder.AddMarkupContent(23, " · ");
            builder.AddContent(24, _type.SettingsTypeName);
            builder.AddMarkupContent(25, " · ");
            builder.AddContent(26, Fmt.N0(_type.Properties.Count));
            builder.AddContent(27, " settings");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Section heading and column heads are static markup; their widths match the flex
            // basis of each row's spans, 200, 110, 90 and 100 pixels, with the default taking the
            // rest.
            builder.AddMarkupContent(28, "<div class=\"section-label\">Settings properties</div>\n        ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "utable");
            builder.AddMarkupContent(31,
                "<div class=\"uhead\"><span style=\"flex:0 0 200px\">property</span>\n" +
                "                <span style=\"flex:0 0 110px\">type</span>\n" +
                "                <span style=\"flex:0 0 90px\">required</span>\n" +
                "                <span style=\"flex:0 0 100px\">sensitive</span>\n" +
                "                <span style=\"flex:1\">default</span></div>");
            // Rows follow the order of Properties as the type exposes it; nothing is sorted or
            // filtered here.
            foreach (var prop in _type.Properties)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "urow");
                // Hovering a row shows the property's DisplayName, while the first cell shows its
                // Name.
                builder.AddAttribute(34, "title", prop.DisplayName);

                builder.OpenElement(35, "span");
                builder.AddAttribute(36, "style", "flex:0 0 200px");
                builder.AddContent(37, prop.Name);
                builder.CloseElement();
                builder.AddMarkupContent(38, "\n                    ");

                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "style", "flex:0 0 110px;color:var(--fg-dim)");
                builder.AddContent(41, prop.PropertyType);
                builder.CloseElement();
                builder.AddMarkupContent(42, "\n                    ");

                builder.OpenElement(43, "span");
                builder.AddAttribute(44, "style", "flex:0 0 90px");
                builder.OpenElement(45, "span");
                // The pill shows IsRequired as the type info gives it; this view does not compute
                // requiredness itself.
                builder.AddAttribute(46, "class", "sub-pill dis " + (prop.IsRequired ? "on" : "off"));
                builder.AddContent(47, prop.IsRequired ? "● YES" : "— NO");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(48, "\n                    ");

                builder.OpenElement(49, "span");
                builder.AddAttribute(50, "style", "flex:0 0 100px");
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "sub-pill dis " + (prop.IsSensitive ? "on" : "off"));
                builder.AddContent(53, prop.IsSensitive ? "● YES" : "— NO");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n                    ");

                builder.OpenElement(55, "span");
                builder.AddAttribute(56, "style", "flex:1;min-width:0;overflow:hidden;text-overflow:ellipsis;color:var(--fg-dim)");
                // For a sensitive property Default is never called: the title is empty and the
                // cell reads "· hidden ·". Otherwise both show Default's text, e.g. null gives
                // "—", true gives "true" rather than "True", an empty string gives "—", and a
                // double 1.5 gives "1.5" under any UI culture because the invariant culture is
                // used.
                builder.AddAttribute(57, "title", prop.IsSensitive ? "" : Default(prop));
                builder.AddContent(58, prop.IsSensitive ? "· hidden ·" : Default(prop));
                builder.CloseElement();

                builder.CloseElement();
            }
            // Checked after the loop, which then adds nothing, so the placeholder row lands inside
            // the table before it is closed.
            if (_type.Properties.Count == 0)
                builder.AddMarkupContent(59,
                    "<div class=\"urow\" style=\"justify-content:center;color:var(--tx-faint2)\">this connector declares no settings</div>");
            // Closes the table element, after the rows and any placeholder row.
            builder.CloseElement();

            builder.AddMarkupContent(60, "\n        ");
            // The note explains why a mandatory string credential can read NO under required: the
            // flag is MELRORO's derivation, not the connector's intent.
            builder.AddMarkupContent(61,
                "<div class=\"sy-note\">\n" +
                "            Required and sensitive are MELRORO's own answers: requiredness is derived as “not nullable and\n" +
                "            not string”, so a mandatory credential string reads NO; sensitivity is derived from the\n" +
                "            property name. A sensitive property's default is not printed. Nothing here is editable — accounts are created through the wizard.\n" +
                "        </div>");
        }
        builder.CloseElement();
    }
}
