/*
 * Checks the adapter registry. Every listed type must carry settings properties, an SVG icon, a
 * markdown readme and the symbol-info and quote feature flags, and single types report their own
 * flags and property metadata. Settings JSON must deserialize into the typed settings class and
 * survive a serialize-then-deserialize round trip.
 */
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Melroro;

public class CatalogueTests
{
    [Fact]
    public void CatalogueListsAdaptersWithSchemaIconReadmeAndFlags()
    {
        var types = TCAdapterRegistry.GetAvailableAdapterTypes();
        var names = types.Select(t => t.TypeName).ToList();
        Assert.Contains("TCAdapterSimulation", names);
        Assert.Contains("TCAdapterCtraderRaw", names);
        Assert.Contains("TCAdapterHFTShareware", names);
        Assert.All(types, t =>
        {
            Assert.NotEmpty(t.Properties);
            Assert.StartsWith("<svg", t.SvgIconContent);
            Assert.StartsWith("# ", t.MdContent);
            // The type name is the failure message, so a failing adapter is named.
            Assert.True(t.FeatureFlags.EnabledSymbolInfoBase && t.FeatureFlags.EnabledQuoteBase, t.TypeName);
        });

        var sim = TCAdapterRegistry.GetAdapterType("TCAdapterSimulation")!;
        Assert.True(sim.FeatureFlags.EnabledOrdersBase && sim.FeatureFlags.EnabledOrderBookBase);
        var fix = TCAdapterRegistry.GetAdapterType("TCAdapterCtraderRaw")!;
        Assert.False(fix.FeatureFlags.EnabledAccountBase);
        var password = fix.Properties.Single(p => p.Name == "MdPassword");
        Assert.True(password.IsSensitive);
        Assert.Equal("int", fix.Properties.Single(p => p.Name == "MdPort").PropertyType);
        Assert.False(fix.Properties.Single(p => p.Name == "MdHost").IsSensitive);

        // The result is cast to the raw adapter's settings class, which throws if another class
        // came back.
        var settings = (TCAdapterCtraderRawSettings)TCAdapterRegistry.DeserializeSettings("TCAdapterCtraderRaw",
            """{"MdHost":"127.0.0.1","MdPort":5300,"MdUseSSL":false,"MdPassword":"pw"}""");
        Assert.Equal(("127.0.0.1", 5300, false, "pw"), (settings.MdHost, settings.MdPort, settings.MdUseSSL, settings.MdPassword));
        var again = (TCAdapterCtraderRawSettings)TCAdapterRegistry.DeserializeSettings("TCAdapterCtraderRaw",
            TCAdapterRegistry.SerializeSettings(settings));
        // The round trip is compared on host, port and SSL flag.
        Assert.Equal((settings.MdHost, settings.MdPort, settings.MdUseSSL), (again.MdHost, again.MdPort, again.MdUseSSL));
        // An unknown adapter name throws ArgumentException instead of returning null.
        Assert.Throws<ArgumentException>(() => TCAdapterRegistry.DeserializeSettings("NoSuchAdapter", "{}"));
    }
}
