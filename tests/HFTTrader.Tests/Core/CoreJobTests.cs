/*
 * Integration tests of the Core services as CoreHost wires them, each over its own temporary data
 * folder, run one after another in the Core collection because they share the process-wide TCAPI
 * manager. Most tests start a Simulation account and poll with Wait.For until its data shows up in
 * the market data store or in the DuckDB capture tables; CoreHost.Count flushes the writer queues
 * before each count, so polling sees queued rows. Between them they check persistence with
 * encrypted secrets, session logs, market order tickets and their journal, history download,
 * export and cancel, the SQL query path and catalog, the chart services and rate sampler, and the
 * updater with telemetry off and on.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using HFTTrader.Core.Services;
using HFTTrader.Core.Sql;
using HFTTrader.Core.Trading;
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Core;

[Collection("Core")]
public class CoreJobTests
{
    [Fact]
    public void AccountsAndFoldersPersistWithSecretsEncrypted()
    {
        string dir, folderId, simId, fixId;
        using (var h = new CoreHost())
        {
            dir = h.Dir;
            // KeepDir lets the folder survive this host's Dispose, so the second host below
            // reopens the same files and proves what was persisted.
            h.KeepDir = true;
            folderId = h.Tc.CreateFolder("Desk").Id;
            simId = h.Tc.CreateAccount("TCAdapterSimulation", "sim", "{}", folderId, autoStartOnBoot: true).Id;
            // MdPassword is the secret that must be stored encrypted; MdHost is an ordinary
            // setting that stays readable.
            fixId = h.Tc.CreateAccount("TCAdapterCtraderRaw", "fix", """{"MdHost":"127.0.0.1","MdPassword":"pw-s3cret-771"}""", folderId).Id;
            h.Tc.SetColor(simId, "#12AB34");
        }
        // Reads every file whose name starts with the config database's name, so a side file
        // sharing that prefix is searched for plaintext as well.
        var bytes = Directory.GetFiles(dir, AppPaths.ConfigDbFileName + "*").SelectMany(File.ReadAllBytes).ToArray();
        // The secret must be absent from the raw bytes while the plain host value is present, so
        // the check isn't passing only because nothing is readable.
        Assert.DoesNotContain("pw-s3cret-771", Encoding.UTF8.GetString(bytes));
        Assert.Contains("127.0.0.1", Encoding.UTF8.GetString(bytes));

        using var again = new CoreHost(dir);
        Assert.Equal("Desk", Assert.Single(again.Tc.Folders).Name);
        var accounts = again.Tc.AccountsIn(folderId);
        // Accounts come back in creation order with SortOrder 0 and 1.
        Assert.Equal([simId, fixId], accounts.Select(a => a.Id));
        Assert.Equal([0, 1], accounts.Select(a => a.SortOrder));
        Assert.True(accounts[0].AutoStartOnBoot);
        Assert.False(accounts[1].AutoStartOnBoot);
        // Case is ignored, so the colour may be stored in either case.
        Assert.Equal("#12ab34", again.Tc.ColorOf(simId), ignoreCase: true);
        // Through the store the settings read back decrypted, secret included.
        Assert.Contains("pw-s3cret-771", accounts[1].SettingsJson);
    }

    [Fact]
    public void AccountSessionFeedsQuotesTicksAndConnectorLogs()
    {
        using var h = new CoreHost();
        var rec = h.StartSimulation();
        // The internal trading account id is the key the market data store and the capture tables'
        // account_id use.
        long itaid = rec.InternalTradingAccountId;
        Wait.For(() => h.Md.TicksFor(itaid) > 0, "ticks in the market data store");
        Wait.For(() => h.Count($"ticks WHERE account_id = {itaid}") > 0, "ticks in DuckDB");
        Wait.For(() => h.Count($"tc_logs WHERE account_id = {itaid} AND message = 'Adapter is READY.'") > 0, "tc_logs");
        // The READY line must be logged at INFO with origin SYS.
        var logs = h.Sink.ReadTcLogs(itaid, [0, 1, 2, 3, 4], TcLogSql.Origins, "READY", null, 50);
        Assert.Contains(logs.Rows, l => l.Level == "INFO" && l.Origin == "SYS");
        // Every tc_logs row for this account carries the name given to StartSimulation.
        Assert.Equal("sim", Assert.Single(h.Sink.Query($"SELECT DISTINCT account FROM tc_logs WHERE account_id = {itaid}").Rows)[0]);
        h.Tc.Stop(rec.Id);
        Assert.Equal(new TcAccountState(TCConnectionStatus.DISCONNECTED, TCConnectionProgressStatus.NOT_STARTED, false), h.Tc.State(rec.Id));
    }

    [Fact]
    public void MarketOrderFillsListsClosesAndIsJournalled()
    {
        using var h = new CoreHost();
        var id = h.StartSimulation().Id;
        // No cooldown between tickets, so the close can follow the open at once.
        h.Trading.Cooldown = TimeSpan.Zero;
        // A new account starts with trading off: the blocked reason says so and SubmitOpen throws.
        Assert.StartsWith("trading is off", h.Trading.OpenBlockedReason(id));
        Assert.Throws<InvalidOperationException>(() => h.Trading.SubmitOpen(id, "EURUSD", TCTradeDirection.BUY, 0.1));

        h.Trading.SetSettings(id, true, 1.0);
        // ValidateOpen gives null once nothing blocks the order.
        Wait.For(() => h.Trading.ValidateOpen(id, "EURUSD", TCTradeDirection.BUY, 0.1) == null, "a live EURUSD quote");
        h.Trading.Refresh(id);
        // Positions held before the open, so the new one is found by difference.
        var before = h.Trading.Snapshot(id).Positions.Select(p => p.TradeId).ToHashSet();
        var open = h.Trading.SubmitOpen(id, "EURUSD", TCTradeDirection.BUY, 0.1);
        // A ticket is done only when it is final and the account has no ticket in flight.
        Wait.For(() => open.IsFinal && h.Trading.InFlight(id) == null, "the open ticket");
        Assert.Equal(TicketPhase.Filled, open.Phase);
        var pos = Assert.Single(h.Trading.Snapshot(id).Positions, p => !before.Contains(p.TradeId));
        Assert.Equal(("EURUSD", TCTradeDirection.BUY, 0.1), (pos.SymbolKey, pos.Direction, pos.Lots));

        var close = h.Trading.SubmitClose(id, pos);
        Wait.For(() => close.IsFinal && h.Trading.InFlight(id) == null, "the close ticket");
        Assert.Equal(TicketPhase.Filled, close.Phase);
        Assert.DoesNotContain(h.Trading.Snapshot(id).Positions, p => p.TradeId == pos.TradeId);

        long itaid = h.Tc.Account(id)!.InternalTradingAccountId;
        // Waits for the close ticket's journal row, then checks that the open ticket's request was
        // journalled within the last five minutes.
        Wait.For(() => h.Count($"tc_orders WHERE account_id = {itaid} AND ui_ticket_id = '{close.Id}'") > 0, "the journal");
        var journal = h.Sink.ReadTcOrders(itaid, null, null, 50);
        Assert.Contains(journal.Rows, r => r.UiTicketId == open.Id && r.Event == "request" && r.TsUtc > DateTime.UtcNow.AddMinutes(-5));
    }

    [Fact]
    public async Task HistoryDownloadsStoresCoversExportsAndCancels()
    {
        using var h = new CoreHost();
        var rec = h.StartSimulation();
        long itaid = rec.InternalTradingAccountId;
        // From midnight UTC at the start of the previous day; every job covers the 24 hours after
        // it.
        var from = DateTime.UtcNow.Date.AddDays(-1);
        // Concat order makes jobs[0] the bar job and jobs[1] the tick job; Bars counts ticks on
        // the tick job.
        var jobs = h.History.Enqueue(rec.Id, ["EURUSD"], TCBarTimeframe.M1, from, from.AddDays(1))
            .Concat(h.History.EnqueueTicks(rec.Id, ["EURUSD"], from, from.AddDays(1))).ToList();
        Assert.True(await h.History.WaitAsync(jobs, TimeSpan.FromSeconds(60)));
        Assert.All(jobs, j => Assert.Equal(HistoryJobState.Done, j.State));
        Assert.True(jobs[0].Bars > 0 && jobs[1].Bars > 0);

        // One coverage row: EURUSD at M1 with as many bars as the job reported.
        var bars = Assert.Single(h.Sink.ReadOhlcvCoverage(itaid));
        Assert.Equal(("EURUSD", "M1", (long)jobs[0].Bars), (bars.WireId, bars.Timeframe, bars.Bars));
        Assert.Equal("EURUSD", Assert.Single(h.Sink.ReadVenueTickCoverage(itaid)).WireId);

        // Exports go under the export folder CoreHost set, in a subfolder named after the account.
        var exportRoot = Path.Combine(h.Dir, "exports", "sim");
        var csvBars = h.History.ExportBarsCsv(rec.Id, "EURUSD");
        var csvTicks = h.History.ExportTicksCsv(rec.Id, "EURUSD", venue: true);
        Assert.Equal(exportRoot, Path.GetDirectoryName(csvBars.Path));
        Assert.Equal(jobs[0].Bars, csvBars.Rows);
        Assert.Equal(jobs[1].Bars, csvTicks.Rows);
        // The ticks file has one line more than its rows, its header.
        Assert.Equal(csvTicks.Rows + 1, File.ReadLines(csvTicks.Path).Count());

        // Cancelling the second of two jobs still lets WaitAsync finish; only the cancelled job's
        // state is checked.
        var two = h.History.EnqueueTicks(rec.Id, ["GBPUSD", "USDJPY"], from, from.AddDays(1));
        Assert.True(h.History.Cancel(two[1].Id));
        Assert.True(await h.History.WaitAsync(two, TimeSpan.FromSeconds(60)));
        Assert.Equal(HistoryJobState.Cancelled, two[1].State);
    }

    [Fact]
    public void QueryReturnsRowsOrErrorAndCatalogListsCaptureTables()
    {
        using var h = new CoreHost();
        // Query returns every value as a string, so 42 comes back as "42".
        var ok = h.Sink.Query("SELECT 42 AS answer, 'x' AS label");
        Assert.Equal(["answer", "label"], ok.Columns);
        Assert.Equal(["42", "x"], Assert.Single(ok.Rows));
        Assert.Contains("no_such_table", h.Sink.Query("SELECT * FROM no_such_table").Error);
        // A DELETE must come back with an error rather than run.
        Assert.NotNull(h.Sink.Query("DELETE FROM ticks").Error);
        var tables = h.Sink.Catalog().Select(t => t.Name).ToList();
        // The catalog may list more tables, but it must include all seven capture tables.
        Assert.Superset(new HashSet<string> { "ticks", "tc_logs", "tc_orders", "ohlcv_bars", "venue_ticks", "melroro_tps", "tick_bars" }, tables.ToHashSet());
    }

    [Fact]
    public void ChartServicesAndRateSamplerReadTheRunningSymbol()
    {
        using var h = new CoreHost();
        var rec = h.StartSimulation();
        long itaid = rec.InternalTradingAccountId;
        using var chart = new TickChartService(h.Sink, h.Md);
        var symbols = new SymbolChartService(chart, h.Tc);
        using var sampler = new MelroroRateSampler(h.Tc, h.Sink, h.Md);
        Wait.For(() => h.Md.Get(itaid, "EURUSD") != null, "EURUSD quotes");
        // Ticks and the chart services are queried by the store's Name for the symbol, which need
        // not be "EURUSD".
        var name = h.Md.Get(itaid, "EURUSD")!.Name;
        Wait.For(() => h.Count($"ticks WHERE account_id = {itaid} AND symbol = '{name}'") > 0, "EURUSD ticks");

        Assert.NotEmpty(symbols.LoadRecentTicks(itaid, name));
        // The newest M1 bar must be well formed and carry volume.
        var bar = symbols.LoadRecentBars(itaid, name, "M1")[^1];
        Assert.True(bar.High >= bar.Low && bar.Volume > 0);
        Assert.True(symbols.LiveTail(itaid, name) is { Bid: > 0 });
        Wait.For(() => h.Count($"melroro_tps WHERE account_id = {itaid}") > 0, "melroro_tps rows");
    }

    [Fact]
    public void UpdaterNotInstalledIsUnavailableAndSendsNothingWithTelemetryOff()
    {
        using var h = new CoreHost();
        // One listener on a free port stands in for both the telemetry and the update feed URL;
        // Pending shows whether anything connected.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        h.Db.SetSetting("telemetry.umami_url", url);
        h.Db.SetSetting("telemetry.umami_website", "site");
        h.Db.SetSetting("update.feed_url", url);
        try
        {
            using (var off = new UpdateService(h.Db))
            {
                Assert.False(off.Status.Available);
                // Gives the service 1.5 seconds in which it could have contacted the listener; it
                // must still be Idle with no connection waiting.
                Thread.Sleep(1500);
                Assert.Equal(HFTTrader.Core.UpdatePhase.Idle, off.Status.Phase);
                Assert.False(listener.Pending());
            }
            // With telemetry on, a new UpdateService must connect to the listener within 10
            // seconds.
            h.Db.SetSetting("telemetry.enabled", "1");
            using var on = new UpdateService(h.Db);
            Wait.For(listener.Pending, "the telemetry POST", 10);
        }
        finally { listener.Stop(); }
    }
}
