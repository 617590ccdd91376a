/*
 * Renders a connector type's logo as a square span of Size pixels, using the type's SVG content
 * after SvgSanitizer.Sanitize. When that result is empty, it falls back to a generic radio icon.
 * OnParametersSet recomputes the markup before each render that follows a parameter update.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace HFTTrader.Ui;

/// <summary>The connector-type SVG logo, from the adapter's icon content.</summary>
public class ConnectorIcon : ComponentBase
{
    [Parameter, EditorRequired] public MELRORO.TCAdapterTypeInfo Type { get; set; } = default!;
    /// <summary>Tooltip text; defaults to the connector type's display name.</summary>
    [Parameter] public string? Title { get; set; }
    [Parameter] public int Size { get; set; } = 20;

    private string _svg = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        // Sizes of 28 and above add the "lg" class.
        builder.AddAttribute(1, "class", "cx-ico " + (Size >= 28 ? "lg" : null));
        builder.AddAttribute(2, "style", $"width:{Size}px;height:{Size}px");
        builder.AddAttribute(3, "title", Title);
        if (_svg.Length > 0)
        {
            builder.AddContent(4, new MarkupString(_svg));
        }
        else
        {
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "cx-ico-none");
            // The fallback icon is 12 px smaller than the box but at least 13 px. Size 20 gives
            // 13, and Size 32 gives 20.
            builder.AddContent(7, Icons.Radio(Math.Max(13, Size - 12), null));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        _svg = HFTTrader.Core.Services.SvgSanitizer.Sanitize(Type.SvgIconContent);
        // Fills the tooltip with the display name only when Title is null.
        Title ??= Type.DisplayName;
    }

}
