/*
 * Round-trips bars and quotes through the CSV writer and reader, reads a tab-separated export with
 * a time offset, and builds a history file name. It also maps broker symbol spellings to canonical
 * names and to their mapping id and digits.
 */
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Melroro;

public class HistoryCsvAndSymbolTests
{
    [Fact]
    public void CsvWritesAndReadsBackBarsTicksAndMtExport()
    {
        var t0 = new DateTime(2026, 3, 2, 10, 0, 0, DateTimeKind.Utc);
        TCOHLCVPrice[] bars = [new(t0, 1.1, 1.2, 1.0, 1.15, 10), new(t0.AddMinutes(1), 1.15, 1.16, 1.14, 1.155, 0)];
        var w = new StringWriter();
        Assert.Equal(2, TCHistoryCsv.WriteOHLCV(w, bars));
        // Comparing whole arrays means every field reads back unchanged, including the zero volume
        // of the second bar.
        Assert.Equal(bars, TCHistoryCsv.ReadOHLCV(new StringReader(w.ToString())).ToArray());

        TCQuote[] ticks = [new(t0.AddMilliseconds(250), "EURUSD", "EURUSD", 1.1, 1.1002)];
        w = new StringWriter();
        TCHistoryCsv.WriteQuotes(w, ticks);
        // The 250 ms offset checks that tick times keep their milliseconds.
        Assert.Equal(ticks, TCHistoryCsv.ReadQuotes(new StringReader(w.ToString()), "EURUSD").ToArray());

        var mt = "<DATE>\t<TIME>\t<OPEN>\t<HIGH>\t<LOW>\t<CLOSE>\t<TICKVOL>\t<VOL>\n2026.03.02\t10:00\t1.1\t1.2\t1.0\t1.15\t42\t0\n";
        // The offset is taken off the file's time: 10:00 with two hours becomes 08:00 UTC. Volume
        // is read from the TICKVOL column (42), not from VOL.
        var read = TCHistoryCsv.ReadOHLCV(new StringReader(mt), TimeSpan.FromHours(2)).Single();
        Assert.Equal((t0.AddHours(-2), 1.15, 42.0), (read.Time, read.Close, read.Volume));
        // The slash becomes an underscore, and the range is written as start and end dates.
        Assert.Equal("EUR_USD_M1_20260302-20260303.csv", TCHistoryCsv.FileName("EUR/USD", TCBarTimeframe.M1, t0, t0.AddDays(1)));
    }

    [Theory]
    [InlineData("#eur/usd", "EURUSD")]
    [InlineData("USDJPYm", "USDJPY")]
    [InlineData("GOLD", "XAUUSD")]
    [InlineData("Banana42x", null)]
    [InlineData("ES35", "SPN35")]
    [InlineData("ZC", "CORN")]
    [InlineData("UK.OIL", "XBRUSD")]
    [InlineData("BITCOIN_CASH", "BCHUSD")]
    public void BrokerSpellingsMapToCanonicalNames(string broker, string? canonical)
    {
        var name = TCSymbolMapper.GetCanonicalName(broker);
        Assert.Equal(canonical, name);
        var (ismid, digits) = TCSymbolMapper.GetMappingIsmidAndDigits(name ?? broker);
        // The id is zero exactly when a spelling has no canonical name; an unmapped spelling is
        // looked up as given.
        Assert.Equal(canonical == null, ismid == 0);
        if (canonical == "USDJPY") Assert.Equal((1003, 3), (ismid, digits));
    }
}
