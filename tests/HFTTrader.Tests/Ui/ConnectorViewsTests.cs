/*
 * Walks the sidebar through the Shell component. For each of the nine adapter types it opens
 * Documentation, Schema, Features and Add Account and checks what the main pane shows. It also
 * opens the ISMID list and the symbol mapping playground. Main fails a test as soon as any view
 * shows an error box.
 */
using Bunit;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The sidebar's MELRORO › Trading Account Types: each connector's documentation, schema and features, and
/// "Add Account" of that type; MELRORO › Symbols Map: the ISMID list and the mapping playground.</summary>
[Collection("Core")]
public class ConnectorViewsTests
{

    /// <summary>
    /// Clicks are made on the renderer's dispatcher; First takes the earliest node with the label,
    /// so only one section should be expanded at a time.
    /// </summary>
    static void Node(IRenderedComponent<Shell> cut, string label) =>
        cut.InvokeAsync(() => cut.FindAll(".tree .node").First(n => n.QuerySelector(".nlabel")?.TextContent == label).Click())
            .GetAwaiter().GetResult();

    /// <summary>
    /// Checks for .view-error first, so a view that failed to render fails the test here rather
    /// than on a missing text.
    /// </summary>
    static string Main(IRenderedComponent<Shell> cut)
    {
        Assert.Empty(cut.FindAll(".view-error"));
        return cut.Find(".main").TextContent;
    }

    [Fact]
    public void EachConnectorTypeShowsItsDocsSchemaAndFeaturesAndAddsAnAccountOfItsType()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = ctx.Render<Shell>();
        cut.Click("button[aria-label='Expand Trading Account Types']");
        // The loop below assumes the nine registered adapter types.
        Assert.Equal(9, TcAccountStore.AdapterTypes.Count);
        foreach (var type in TcAccountStore.AdapterTypes)
        {
            cut.Click($"button[aria-label='Expand {type.DisplayName}']");
            Node(cut, "Documentation");
            Assert.Contains(type.TypeName + " · " + type.SettingsTypeName, Main(cut));
            Assert.NotEmpty(cut.Find(".main .md").TextContent.Trim());
            Node(cut, "Schema");
            Assert.All(type.Properties, p => Assert.Contains(p.Name, Main(cut)));
            Node(cut, "Features");
            // Counts the flags set to true on this type by reflection over TCAdapterFeatureFlags'
            // bool properties; the page must state that count out of 9.
            var on = typeof(MELRORO.TCAdapterFeatureFlags).GetProperties().Count(p => (bool)p.GetValue(type.FeatureFlags)!);
            Assert.Contains($"{on} of 9 enabled", Main(cut));

            Node(cut, "Add Account");
            // Add Account from a type node skips choosing the type and opens the wizard at step 2.
            Assert.Contains("Step 2 of 5 · Settings", cut.Find(".modal").TextContent);
            Assert.Contains(type.TypeName, cut.Find(".modal").TextContent);
            cut.Click(".modal-head .x");
            // Collapsing the section keeps the next type's nodes as the first ones Node finds.
            cut.Click($"button[aria-label='Collapse {type.DisplayName}']");
        }
    }

    [Fact]
    public void SymbolsMapListsTheIsmidsAndThePlaygroundResolvesABrokerName()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var cut = ctx.Render<Shell>();
        cut.Click("button[aria-label='Expand Symbol Mapping']");

        Node(cut, "ISMIDs");
        // One name row per catalog entry before filtering; typing GBPJPY leaves exactly one.
        Assert.Equal(ctx.Services.GetRequiredService<SymbolMapCatalog>().Entries.Count, cut.FindAll(".main .sy-name").Count);
        cut.InvokeAsync(() => cut.Find(".main input").Input("GBPJPY")).GetAwaiter().GetResult();
        Assert.Equal("GBPJPY", Assert.Single(cut.FindAll(".main .sy-name")).TextContent);

        Node(cut, "Symbol Mapping Playground");
        cut.InvokeAsync(() => cut.Find(".main input").Input(".EURUSDm")).GetAwaiter().GetResult();
        var text = Main(cut);
        Assert.Contains("EURUSD", text);
        Assert.Contains("ismid 1001", text);
    }
}
