/*
 * Shows one connector type's readme. OnParametersSet looks the type up by TypeName and converts
 * its MdContent to HTML once; BuildRenderTree paints a header with icon, names and settings count
 * above that HTML, or a notice when the type is unknown.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// The readme of a connector type — <c>TCAdapterTypeInfo.MdContent</c>, rendered by <see cref="MarkdownLite"/>.
/// </summary>
public class ConnectorReadmeView : ComponentBase
{
    /// <summary>Which connector type.</summary>
    [Parameter, EditorRequired] public string TypeName { get; set; } = "";

    private TCAdapterTypeInfo? _type;

    /// <summary>
    /// Cached conversion result, kept empty when no type is found and rebuilt only when parameters
    /// are set, not on each render.
    /// </summary>
    private string _html = "";

    protected override void OnParametersSet()
    {
        _type = TcAccountStore.AdapterType(TypeName);
        // Both fields are set together, so _html never belongs to a previously shown type.
        _html = _type is null ? "" : MarkdownLite.ToHtml(_type.MdContent);
    }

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
            // DisplayName is shown as it is, with no fallback to TypeName, so a blank one leaves
            // the title empty.
            builder.AddContent(17, _type.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                ");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "view-label");
            builder.AddContent(21, _type.TypeName);
            builder.AddMarkupContent(22, " · ");
            builder.AddContent(23, _type.SettingsTypeName);
            builder.AddMarkupContent(24, " · ");
            // The count is added unformatted, straight from the Properties collection.
            builder.AddContent(25, _type.Properties.Count);
            builder.AddContent(26, " settings");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(27, "\n        ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "md");
            // Wrapping the string in MarkupString makes Blazor insert it as raw HTML instead of
            // encoded text, so the markup MarkdownLite produced reaches the page as elements.
            builder.AddContent(30, new MarkupString(_html));
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
