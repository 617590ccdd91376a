/*
 * Renders a read-only table of one connector type's nine feature flags. OnParametersSet looks the
 * type up in TcAccountStore by the TypeName parameter and keeps it in _type. BuildRenderTree then
 * shows either a notice naming the unknown type, or a header with icon, label and enabled count
 * followed by one row per flag. The rows come from the Flags property, which builds them fresh
 * from _type's FeatureFlags, so it may only be read once _type is known not to be null.
 */
using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MELRORO;

namespace HFTTrader.Ui.Views;

/// <summary>
/// The feature-flags tree of a connector type — the adapter's <c>FeatureFlags</c>, one row per flag with the
/// surface it gates. Read-only: the flags belong to the connector, not to an account.
/// </summary>
public class ConnectorFeaturesView : ComponentBase
{
    /// <summary>Which connector type.</summary>
    [Parameter, EditorRequired] public string TypeName { get; set; } = "";

    /// <summary>
    /// Set only by OnParametersSet; null means the lookup found no type, and BuildRenderTree checks
    /// it before anything that dereferences it.
    /// </summary>
    private TCAdapterTypeInfo? _type;

    /// <summary>
    /// The type is looked up again on every parameter set, so a new TypeName replaces the old one;
    /// a name MELRORO does not list leaves _type null and the page shows the empty notice.
    /// </summary>
    protected override void OnParametersSet()
        => _type = TcAccountStore.AdapterType(TypeName);

    /// <summary>
    /// Title text: a blank or whitespace DisplayName falls back to the type's TypeName, e.g.
    /// DisplayName "  " with TypeName "X" gives "X"; with no type at all it falls back to the
    /// TypeName parameter.
    /// </summary>
    private string Label => _type is not null
        ? (string.IsNullOrWhiteSpace(_type.DisplayName) ? _type.TypeName : _type.DisplayName)
        : TypeName;

    // Nine flags, each with the surface it gates.
    private IReadOnlyList<Flag> Flags
    {
        get
        {
            // The null-forgiving operator holds because this getter is reached only from the else
            // branch of BuildRenderTree, where _type is not null; reading Flags anywhere else
            // would throw when the lookup failed.
            TCAdapterFeatureFlags f = _type!.FeatureFlags;
            // A new array is built on every read, so one render builds it three times (OnCount,
            // Flags.Count and the loop); the order here is the row order on screen.
            return new[]
            {
                new Flag("EnabledAccountBase",                  f.EnabledAccountBase,
                         "account state — balance, equity, margin"),
                new Flag("EnabledSymbolInfoBase",               f.EnabledSymbolInfoBase,
                         "symbol catalogue and contract details"),
                new Flag("EnabledQuoteBase",                    f.EnabledQuoteBase,
                         "streaming bid/ask quotes"),
                new Flag("EnabledOHLCVBase",                    f.EnabledOHLCVBase,
                         "candles / bar history"),
                new Flag("EnabledTradesBase",                   f.EnabledTradesBase,
                         "open trades"),
                new Flag("EnabledTradesHistoryBase",            f.EnabledTradesHistoryBase,
                         "closed-trade history"),
                new Flag("EnabledOrdersBase",                   f.EnabledOrdersBase,
                         "orders"),
                new Flag("EnabledServersBase",                  f.EnabledServersBase,
                         "server / endpoint list"),
                new Flag("EnabledOrderBookBase",                f.EnabledOrderBookBase,
                         "order books (market depth) — a stream of its own, per symbol"),
            };
        }
    }

    /// <summary>
    /// Counts the flags whose value is true, e.g. three enabled flags give 3 for the "3 of 9
    /// enabled" label.
    /// </summary>
    private int OnCount => Flags.Count(f => f.On);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames across
        // renders; the empty branch and the table branch use disjoint ranges.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "content");
        if (_type is null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "empty");
            builder.AddMarkupContent(4, "MELRORO lists no adapter type called “");
            // AddContent renders the name as encoded text, while the quotes around it go in as
            // literal markup.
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
            builder.AddMarkupContent(18, " · Features");
            builder.CloseElement();
            builder.AddMarkupContent(19, "\n                ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "view-label");
            builder.AddContent(22, _type.TypeName);
            builder.AddMarkupContent(23, " · ");
            builder.AddContent(24, Fmt.N0(OnCount));
            builder.AddContent(25, " of ");
            builder.AddContent(26, Fmt.N0(Flags.Count));
            builder.AddContent(27, " enabled");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The section heading and column heads hold no data, so they are added as raw markup;
            // their widths match the flex basis of the row spans below.
            builder.AddMarkupContent(28, "<div class=\"section-label\">Feature flags</div>\n        ");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "utable");
            builder.AddMarkupContent(31,
                "<div class=\"uhead\"><span style=\"flex:0 0 260px\">flag</span>\n" +
                "                <span style=\"flex:0 0 110px\">enabled</span>\n" +
                "                <span style=\"flex:1\">surface</span></div>");
            // Every row reuses sequence numbers 32 to 47; repeating them per iteration is how a
            // loop emits sibling frames that the diff compares position by position.
            foreach (var flag in Flags)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "urow");

                builder.OpenElement(34, "span");
                builder.AddAttribute(35, "style", "flex:0 0 260px");
                builder.AddContent(36, flag.Name);
                builder.CloseElement();
                builder.AddMarkupContent(37, "\n                    ");

                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "style", "flex:0 0 110px");
                builder.OpenElement(40, "span");
                // The class gains "on" or "off" from the flag value, and the label reads "● YES"
                // or "— NO" to match.
                builder.AddAttribute(41, "class", "sub-pill dis " + (flag.On ? "on" : "off"));
                builder.AddContent(42, flag.On ? "● YES" : "— NO");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n                    ");

                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "style", "flex:1;min-width:0;overflow:hidden;text-overflow:ellipsis;color:var(--fg-dim)");
                // The surface text also goes into the title so it can be read in full when the
                // ellipsis cuts the cell short.
                builder.AddAttribute(46, "title", flag.What);
                builder.AddContent(47, flag.What);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(48, "\n        ");
            builder.AddMarkupContent(49, "<div class=\"sy-note\">Read-only — the flags belong to the connector, not to an account.</div>");
        }
        builder.CloseElement();
    }

    /// <summary>One flag, its name, its value, and the surface it gates — named for the MELRORO member,
    /// not its family.</summary>
    private record Flag(string Name, bool On, string What);
}
