/*
 * Rebuilds an SVG document from allow-lists instead of editing it in place. Sanitize parses the
 * text with DTDs prohibited and no resolver, requires an svg root, and passes it to Clean. Clean
 * recursively copies only listed elements and unprefixed listed attributes into fresh elements.
 * IsUnsafeValue screens each attribute value. Empty input, a parse failure or a non-svg root all
 * yield an empty string; otherwise the root loses width and height and gets a fallback viewBox if
 * it had none.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace HFTTrader.Core.Services;

/// <summary>
/// Strict allow-list sanitizer for gallery-imported SVGs: only geometry/paint/
/// metadata elements and attributes survive; scripts, event handlers, foreign
/// objects, embedded images, external resources and url() references are
/// dropped. Parsing uses XmlReader with DTD processing prohibited (no XXE).
/// </summary>
public static class SvgSanitizer
{
    static readonly XNamespace Svg = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Matched against local names with ordinal, case-sensitive comparison, so "Path" or "SVG" do
    /// not match and are dropped.
    /// </summary>
    static readonly HashSet<string> AllowedElements = new(System.StringComparer.Ordinal)
    {
        "svg", "g", "path", "rect", "circle", "ellipse", "line", "polyline",
        "polygon", "text", "tspan", "title", "desc", "defs", "linearGradient",
        "radialGradient", "stop", "clipPath",
    };

    static readonly HashSet<string> AllowedAttributes = new(System.StringComparer.Ordinal)
    {
        "viewBox", "width", "height", "x", "y", "x1", "y1", "x2", "y2", "cx",
        "cy", "r", "rx", "ry", "d", "points", "transform", "fill", "fill-rule",
        "fill-opacity", "stroke", "stroke-width", "stroke-linecap",
        "stroke-linejoin", "stroke-dasharray", "stroke-opacity", "opacity",
        "offset", "stop-color", "stop-opacity", "gradientUnits",
        "gradientTransform", "clip-path", "font-family", "font-size",
        "font-weight", "text-anchor", "dominant-baseline", "letter-spacing",
        "id", "preserveAspectRatio",
    };

    /// <summary>Returns the sanitized SVG text, or empty string if the input
    /// cannot be safely cleaned.</summary>
    public static string Sanitize(string svg)
    {
        if (string.IsNullOrWhiteSpace(svg))
            return string.Empty;

        XElement root;
        try
        {
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
            };
            // With these settings, comments and processing instructions are skipped while reading,
            // so they never reach Clean.
            using var reader = XmlReader.Create(new StringReader(svg), readerSettings);
            root = XElement.Load(reader);
        }
        catch
        {
            // Any exception from reading or loading, including one raised by a DTD, ends in empty
            // output instead of propagating to the caller.
            return string.Empty;
        }

        if (root.Name.LocalName != "svg")
            return string.Empty;

        var cleaned = Clean(root);
        if (cleaned is null)
            return string.Empty;

        // the gallery frame supplies its own sizing; keep only the viewBox
        cleaned.SetAttributeValue("width", null);
        cleaned.SetAttributeValue("height", null);
        // Passing null to SetAttributeValue removes the attribute.
        if (cleaned.Attribute("viewBox") is null)
            cleaned.SetAttributeValue("viewBox", "0 0 256 256");

        return cleaned.ToString(SaveOptions.DisableFormatting);
    }

    static XElement? Clean(XElement src)
    {
        if (!AllowedElements.Contains(src.Name.LocalName))
            return null;

        // Each element is recreated in the SVG namespace whatever prefix or namespace it had in
        // the source.
        var element = new XElement(Svg + src.Name.LocalName);

        foreach (var attribute in src.Attributes())
        {
            if (attribute.IsNamespaceDeclaration)
                continue;
            if (!string.IsNullOrEmpty(attribute.Name.NamespaceName))
                continue; // drops xmlns:xlink, foreign namespaces, etc.
            if (!AllowedAttributes.Contains(attribute.Name.LocalName))
                continue;
            if (IsUnsafeValue(attribute.Value))
                continue;
            element.SetAttributeValue(attribute.Name.LocalName, attribute.Value);
        }

        // A rejected child is dropped with its whole subtree, because recursion stops at it. CDATA
        // derives from XText, so it is re-added as plain text. Other node kinds match no case and
        // are skipped.
        foreach (var node in src.Nodes())
        {
            switch (node)
            {
                case XElement child:
                    var cleanedChild = Clean(child);
                    if (cleanedChild is not null)
                        element.Add(cleanedChild);
                    break;
                case XText text:
                    element.Add(new XText(text.Value));
                    break;
            }
        }

        return element;
    }

    static bool IsUnsafeValue(string value)
    {
        // Spaces, tabs and newlines are stripped first, so "url (#a)" becomes "url(#a)" and is
        // still rejected.
        var normalized = value.Replace(" ", "").Replace("\t", "").Replace("\n", "");
        return normalized.Contains("javascript:", System.StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("url(", System.StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("&#", System.StringComparison.Ordinal)
            || normalized.Contains("<", System.StringComparison.Ordinal);
    }
}
