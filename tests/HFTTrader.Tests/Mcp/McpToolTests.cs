/*
 * Drives the MCP tools end to end through one shared McpServer fixture. Ok, Call, Post and Result
 * send requests, and the assertions read the JSON replies; Call also keeps the raw reply text and
 * an Ok flag. Control and Services change server switches and services, and the direct account
 * calls check the state that lies behind a reply. All tests in the "Mcp" collection share the
 * fixture and its TradingEnabled and ManageEnabled switches, so each test that needs a switch sets
 * it itself. Accounts are named in any letter case or by id, and the simulation account called sim
 * backs most of the tests.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using HFTTrader.Core.Services;
using HFTTrader.Core.Trading;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace HFTTrader.Tests.Mcp;

/// <summary>
/// Joining the "Mcp" collection gives the constructor the collection's single McpServer instance
/// and makes xUnit run these tests one at a time, which the switch changes in the tests rely on.
/// </summary>
[Collection("Mcp")]
public class McpToolTests(McpServer mcp)
{
    /// <summary>
    /// Yesterday's UTC date as yyyy-MM-dd, the period for history downloads; a full past day of
    /// one-minute bars is 24 × 60 = 1440, the count the history test expects.
    /// </summary>
    private static string Day => DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");

    /// <summary>
    /// Enumerates the named array property of a reply; GetProperty throws KeyNotFoundException when
    /// the property is absent, so a missing array fails the test instead of reading as empty.
    /// </summary>
    private static IEnumerable<JsonElement> Each(JsonElement json, string array) => json.GetProperty(array).EnumerateArray();

    [Fact]
    public async Task AppInfoAndAppLogs()
    {
        var info = await mcp.Ok("app_info");
        Assert.Equal(mcp.Control.Url, info.GetProperty("mcp").GetProperty("url").GetString());
        Assert.True(info.GetProperty("accounts").GetProperty("total").GetInt32() >= 1);
        // The app_info call just made must already be in the mcp log category when this request is
        // read; its line begins with the tool name followed by " · ".
        var logs = await mcp.Ok("app_logs", new { category = "mcp", contains = "app_info" });
        Assert.Contains(Each(logs, "lines"), l => l.GetProperty("message").GetString()!.StartsWith("app_info · "));
    }

    [Fact]
    public async Task ConnectorsListAndDescribe()
    {
        var list = await mcp.Ok("connectors_list");
        // Single throws unless exactly one connector has this type_name, so a duplicate listing
        // also fails here.
        var sim = Each(list, "connectors").Single(c => c.GetProperty("type_name").GetString() == "TCAdapterSimulation");
        Assert.True(sim.GetProperty("features").GetProperty("order_book").GetBoolean());
        // connector_describe is given a display name, not the type_name used above, and still
        // resolves; its field list carries a secret flag and a type for each setting.
        var fix = await mcp.Ok("connector_describe", new { connector = "cTrader FIX" });
        Assert.True(Each(fix, "fields").Single(f => f.GetProperty("name").GetString() == "MdPassword").GetProperty("secret").GetBoolean());
        Assert.Equal("int", Each(fix, "fields").Single(f => f.GetProperty("name").GetString() == "MdPort").GetProperty("type").GetString());
    }

    [Fact]
    public async Task AccountsListGetHealthAndWait()
    {
        var list = await mcp.Ok("accounts_list", new { connector = "TCAdapterSimulation" });
        // The listed name is lowercase sim, yet account_get below is asked for SIM and returns the
        // fixture's account id, so the name lookup ignores case.
        Assert.Contains(Each(list, "accounts"), a => a.GetProperty("name").GetString() == "sim" && a.GetProperty("running").GetBoolean());
        var get = await mcp.Ok("account_get", new { account = "SIM" });
        Assert.Equal(mcp.Sim.Id, get.GetProperty("account_id").GetString());
        Assert.True(get.GetProperty("trading").GetProperty("order_entry_enabled").GetBoolean());
        // account_health is addressed by id instead of name; READY progress and a non-empty symbol
        // catalog are both required.
        var health = await mcp.Ok("account_health", new { account = mcp.Sim.Id });
        Assert.Equal("READY", health.GetProperty("progress").GetString());
        Assert.True(health.GetProperty("catalog_symbols").GetInt64() > 0);
        // account_wait blocks for up to timeoutSeconds until the streaming state; outcome reached
        // means the state arrived within the 20 seconds.
        var wait = await mcp.Ok("account_wait", new { account = "sim", until = "streaming", timeoutSeconds = 20 });
        Assert.Equal("reached", wait.GetProperty("outcome").GetString());
        Assert.Equal("healthy", wait.GetProperty("health").GetProperty("verdict").GetString());
    }

    [Fact]
    public async Task AccountStartRestartStop()
    {
        // The account is created directly, not through a tool, so account_start is the first call
        // to act on it; its id is kept for the stop call and the final state check.
        var id = mcp.Tc.CreateAccount("TCAdapterSimulation", "life", "{}").Id;
        // waitSeconds lets the tool wait for the account to come up, and reached reports whether
        // it did within 30 seconds.
        var start = await mcp.Ok("account_start", new { account = "life", waitSeconds = 30 });
        Assert.True(start.GetProperty("reached").GetBoolean());
        var restart = await mcp.Ok("account_restart", new { account = "life", waitSeconds = 30 });
        Assert.True(restart.GetProperty("restarted").GetBoolean() && restart.GetProperty("reached").GetBoolean());
        // Stop is addressed by id, while start and restart used the name, so both ways of naming
        // an account are covered.
        var stop = await mcp.Ok("account_stop", new { account = id });
        Assert.Equal("stopped", stop.GetProperty("health").GetProperty("verdict").GetString());
        // The reply's stopped verdict is checked against the running flag held by the service, so
        // a reply that only claims to have stopped would fail.
        Assert.False(mcp.Tc.State(id).Running);
    }

    [Fact]
    public async Task AccountValidateCreateUpdateDeleteKeepSecretsOut()
    {
        // account_validate checks a connector and its settings without creating an account and
        // reports how many symbols it found.
        var draft = await mcp.Ok("account_validate", new { connector = "TCAdapterSimulation", settings = new { OrderBookLevels = 5 } });
        Assert.True(draft.GetProperty("success").GetBoolean());
        Assert.True(draft.GetProperty("symbols_count").GetInt32() > 0);

        const string secret = "pw-s3cret-771", secret2 = "pw-n3w-secret-88";
        // validateFirst = false asks account_create not to validate these settings before it saves
        // them.
        var created = await mcp.Ok("account_create", new { connector = "TCAdapterCtraderRaw", name = "fix", validateFirst = false,
                                                           settings = new { MdHost = "127.0.0.1", MdPassword = secret } });
        var id = created.GetProperty("account_id").GetString()!;
        // Call instead of Ok keeps the raw reply text, so the check below searches the whole
        // reply, not only the parsed settings, for the password.
        var get = await mcp.Call("account_get", new { account = "fix" });
        // Secret settings come back as the words set or not set instead of their values:
        // MdPassword was given and TdPassword never was.
        Assert.Equal("set", get.Json.GetProperty("settings").GetProperty("MdPassword").GetString());
        Assert.Equal("not set", get.Json.GetProperty("settings").GetProperty("TdPassword").GetString());
        Assert.DoesNotContain(secret, get.Text);

        // A string for the int setting MdPort is refused, and the message names the setting with a
        // space, Md Port.
        var wrongType = await mcp.Call("account_update", new { account = "fix", settings = new { MdPort = "abc" } });
        Assert.False(wrongType.Ok);
        Assert.Contains("Md Port must be a int", wrongType.Text);
        // A name the connector does not define is refused with a message that lists it after the
        // connector's type name.
        var unknown = await mcp.Call("account_update", new { account = "fix", settings = new { Bogus = 1 } });
        Assert.False(unknown.Ok);
        Assert.StartsWith("Unknown setting(s) for TCAdapterCtraderRaw: Bogus.", unknown.Text);
        // One update changes a secret and a plain setting together. The reply shows the new port
        // but not the new password, while the stored SettingsJson does hold it, so the secret is
        // saved and only kept out of replies.
        var updated = await mcp.Call("account_update", new { account = "fix", settings = new { MdPassword = secret2, MdPort = 5300 } });
        Assert.Equal(5300, updated.Json.GetProperty("account").GetProperty("settings").GetProperty("MdPort").GetInt32());
        Assert.DoesNotContain(secret2, updated.Text);
        Assert.Contains(secret2, mcp.Tc.Account(id)!.SettingsJson);

        // Deletion requires confirmName to repeat the account name.
        var deleted = await mcp.Ok("account_delete", new { account = "fix", confirmName = "fix" });
        Assert.True(deleted.GetProperty("deleted").GetBoolean());
        // The recorded tool calls (arguments plus error) and the app log buffer are joined into
        // one text to search.
        var logged = string.Join("\n", mcp.Control.Recent().Select(c => c.Args + c.Error))
                     + string.Join("\n", AppLogBuffer.Instance.Snapshot().Select(l => l.Message));
        // MdPort being found proves that call arguments do reach these logs, so the absence of
        // both passwords means they were removed, not that nothing was logged.
        Assert.Contains("MdPort", logged);
        Assert.DoesNotContain(secret, logged);
        Assert.DoesNotContain(secret2, logged);

        // A numeric sensitive setting (Lighter's ApiKeyIndex) is no secret text: the digits in replies stay.
        const string key = "ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34ef56ab12cd34";
        // Created directly with a JSON settings string, then found by name in accounts_list, which
        // shows the account is visible through the tools.
        var lighter = mcp.Tc.CreateAccount("TCAdapterLighter", "lighter-3", $"{{\"ApiKeyIndex\":3,\"PrivateKey\":\"{key}\"}}");
        Assert.Contains(Each(await mcp.Ok("accounts_list"), "accounts"), a => a.GetProperty("name").GetString() == "lighter-3");
        // The key string itself is given as the account to look up; whatever the reply says, it
        // must not echo that string back.
        Assert.DoesNotContain(key, (await mcp.Call("account_get", new { account = key })).Text);
        // Removed here because the fixture and its accounts outlive this test.
        mcp.Tc.DeleteAccount(lighter.Id);
    }

    [Fact]
    public async Task FoldersCreateRenameStartStopDelete()
    {
        // The trading switch belongs to the shared fixture and another test turns it on, so it is
        // set off here whatever order the tests run in.
        mcp.Control.TradingEnabled = false;
        // The new folder's id is taken from the reply and used later to find the folder whatever
        // its name.
        var folderId = (await mcp.Ok("folder_create", new { name = "Desk" })).GetProperty("id").GetString()!;
        // The account is placed in the folder when it is created, so folder_start and folder_stop
        // have one account to act on.
        mcp.Tc.CreateAccount("TCAdapterSimulation", "desk-sim", "{}", folderId);
        // folder_rename finds the folder by its current name; afterwards only Desk 2 or the id
        // refer to it.
        await mcp.Ok("folder_rename", new { folder = "Desk", name = "Desk 2" });
        var list = await mcp.Ok("folders_list");
        var folder = Each(list, "folders").Single(f => f.GetProperty("id").GetString() == folderId);
        // Name and first account are compared as one tuple, so a failure shows both values.
        Assert.Equal(("Desk 2", "desk-sim"), (folder.GetProperty("name").GetString(), folder.GetProperty("accounts")[0].GetString()));
        // Started by its new name with up to 30 seconds of waiting, the folder's single account
        // must report ready.
        var start = await mcp.Ok("folder_start", new { folder = "Desk 2", waitSeconds = 30 });
        Assert.True(start.GetProperty("all_ready").GetBoolean());
        // Stopped by id; still_running must be zero once the folder's account has stopped.
        var stop = await mcp.Ok("folder_stop", new { folder = folderId });
        Assert.Equal(0, stop.GetProperty("still_running").GetInt32());
        await mcp.Ok("folder_delete", new { folder = "Desk 2" });
        Assert.DoesNotContain(Each(await mcp.Ok("folders_list"), "folders"), f => f.GetProperty("id").GetString() == folderId);
    }

    [Fact]
    public async Task SymbolsQuotesSubscribeAndCatalogReload()
    {
        mcp.Control.TradingEnabled = false;
        // filter narrows the symbol rows by text, and EUR must include EURUSD.
        var symbols = await mcp.Ok("account_symbols", new { account = "sim", filter = "EUR" });
        Assert.Contains(Each(symbols, "rows"), r => r.GetProperty("symbol_key").GetString() == "EURUSD");
        // Quotes arrive some time after subscription, so the call is repeated through Wait.Until
        // until one EURUSD quote comes back; .Result blocks on each call inside the synchronous
        // condition.
        Assert.True(Wait.Until(() => mcp.Call("account_quotes", new { account = "sim", symbols = new[] { "EURUSD" } }).Result
            is { Ok: true } q && q.Json.GetProperty("quotes").GetArrayLength() == 1));
        var quote = (await mcp.Ok("account_quotes", new { account = "sim", symbols = new[] { "EURUSD" } })).GetProperty("quotes")[0];
        Assert.Equal("EURUSD", quote.GetProperty("symbol_key").GetString());
        // Bid and ask may be equal; only a crossed quote fails.
        Assert.True(quote.GetProperty("ask").GetDouble() >= quote.GetProperty("bid").GetDouble());

        // on = false unsubscribes. Of the two names only USDJPY exists, so one symbol changes and
        // NOPE is reported as unknown instead of failing the whole call.
        var off = await mcp.Ok("account_subscribe", new { account = "sim", symbols = new[] { "USDJPY", "NOPE" }, on = false });
        Assert.Single(off.GetProperty("changed").EnumerateArray());
        Assert.Equal("NOPE", off.GetProperty("unknown")[0].GetString());
        // Subscribing to all brings USDJPY back too, so the count must equal the whole catalog,
        // which the reload reports as loaded.
        var all = await mcp.Ok("account_subscribe_all", new { account = "sim" });
        var reload = await mcp.Ok("account_catalog_reload", new { account = "sim" });
        Assert.Equal(reload.GetProperty("loaded").GetInt32(), all.GetProperty("subscribed").GetInt32());
    }

    [Fact]
    public async Task OrderBookSubscribeListGetWatch()
    {
        // One symbol was asked for and one subscription succeeded.
        var sub = await mcp.Ok("account_orderbook_subscribe", new { account = "sim", symbols = new[] { "EURUSD" } });
        Assert.Equal(1, sub.GetProperty("ok_count").GetInt32());
        // The book fills in asynchronously, so orderbook_get is retried until it succeeds before
        // the listing and depth checks run.
        Assert.True(Wait.Until(() => mcp.Call("orderbook_get", new { account = "sim", symbol = "EURUSD", levels = 3 }).Result.Ok));
        var books = await mcp.Ok("account_orderbooks", new { account = "sim" });
        Assert.Contains(Each(books, "rows"), b => b.GetProperty("symbol_key").GetString() == "EURUSD");
        var book = await mcp.Ok("orderbook_get", new { account = "sim", symbol = "EURUSD", levels = 3 });
        // levels caps the depth: with 3 requested, exactly three bid levels come back.
        Assert.Equal(3, book.GetProperty("bids").GetArrayLength());
        // Strictly greater, so a book with touching or crossed best prices fails.
        Assert.True(book.GetProperty("best_ask").GetDouble() > book.GetProperty("best_bid").GetDouble());
        // orderbook_watch observes the book for one second, and its verdict must be ok.
        var watch = await mcp.Ok("orderbook_watch", new { account = "sim", symbol = "EURUSD", seconds = 1 });
        Assert.Equal("ok", watch.GetProperty("verdict").GetString());
    }

    [Fact]
    public async Task AccountLogsReadTheConnectorLog()
    {
        // The same filter serves the polling and the final read: rows whose message contains the
        // text, from the SYS origin, one at most.
        var args = new { account = "sim", contains = "Adapter is READY", origins = new[] { "SYS" }, limit = 1 };
        // The READY line appears only once the connector has started, so the query is retried
        // until it returns a row.
        Assert.True(Wait.Until(() => mcp.Ok("account_logs", args).Result.GetProperty("returned").GetInt32() > 0));
        var row = (await mcp.Ok("account_logs", args)).GetProperty("rows")[0];
        // The stored message ends with a period that the contains filter left out, so the filter
        // matches on a substring.
        Assert.Equal(("INFO", "SYS", "Adapter is READY."), (row.GetProperty("level").GetString(), row.GetProperty("origin").GetString(), row.GetProperty("message").GetString()));
    }

    [Fact]
    public async Task CaptureQueryAnswersOnCaptureTablesOnly()
    {
        var tables = await mcp.Ok("capture_tables");
        Assert.Contains(Each(tables, "tables"), t => t.GetProperty("name").GetString() == "ticks");
        // The query wraps ticks in a CTE named t, which is not a capture table, so a passing count
        // shows that CTE names are accepted while real table references are restricted.
        var sql = $"WITH t AS (SELECT * FROM ticks WHERE account_id = {mcp.Sim.InternalTradingAccountId}) SELECT count(*) FROM t";
        // Cells come back as strings, so the count is compared with "0"; the wait lasts until
        // ticks captured for the sim account exist.
        Assert.True(Wait.Until(() => mcp.Ok("capture_query", new { sql }).Result.GetProperty("rows")[0][0].GetString() != "0"));

        // Each refused statement is paired with the text its reason must contain: table functions,
        // even inside a subquery; a file path used as a table; a system table; another schema;
        // another catalog; and text that cannot be parsed.
        foreach (var (bad, reason) in new[]
                 {
                     ("SELECT * FROM read_csv('/etc/hosts')", "table functions"),
                     ("SELECT * FROM ticks WHERE symbol IN (SELECT * FROM read_text('/etc/hosts'))", "table functions"),
                     ("SELECT * FROM '/etc/hosts'", "\"/etc/hosts\" is not a capture table"),
                     ("SELECT * FROM duckdb_tables", "\"duckdb_tables\" is not a capture table"),
                     ("SELECT * FROM information_schema.tables", "schema \"information_schema\""),
                     ("SELECT * FROM other.main.ticks", "catalog \"other\""),
                     ("SELEC 1", "DuckDB cannot parse it"),
                 })
        {
            var r = await mcp.Call("capture_query", new { sql = bad });
            // The SQL is passed as the assertion message, so a failure names the statement that
            // got through.
            Assert.False(r.Ok, bad);
            Assert.StartsWith("Query refused: ", r.Text);
            Assert.Contains(reason, r.Text);
        }
    }

    [Fact]
    public async Task HistoryDownloadJobsCancelCoverageExportAndBars()
    {
        mcp.Control.TradingEnabled = false;
        // waitSeconds = 60 makes the call wait for the job; one finished M1 job over yesterday
        // holds 24 × 60 = 1440 bars.
        var m1 = await mcp.Ok("history_download", new { account = "sim", symbols = new[] { "EURUSD" }, period = Day, waitSeconds = 60 });
        Assert.True(m1.GetProperty("finished").GetBoolean());
        Assert.Equal(("done", 1440), (m1.GetProperty("jobs")[0].GetProperty("state").GetString(), m1.GetProperty("jobs")[0].GetProperty("bars").GetInt32()));

        // waitSeconds = 0 returns at once with the four tick jobs still pending or running, so the
        // cancel below has jobs to stop.
        var ticks = await mcp.Ok("history_download", new { account = "sim", symbols = new[] { "EURUSD", "GBPUSD", "USDJPY", "AUDUSD" }, timeframe = "TICK", period = Day, waitSeconds = 0 });
        var cancel = await mcp.Ok("history_cancel", new { account = "sim" });
        // At least one, not all four, since a job may end before the cancel reaches it.
        Assert.True(cancel.GetProperty("cancelled").GetInt32() >= 1);
        var jobs = await mcp.Ok("history_jobs", new { account = "sim" });
        // The tick job ids from the download reply are matched against the job list, so the
        // cancelled job must be one of these and not an older one.
        var tickIds = Each(ticks, "jobs").Select(j => j.GetProperty("id").GetString()).ToHashSet();
        Assert.Contains(Each(jobs, "jobs"), j => tickIds.Contains(j.GetProperty("id").GetString()) && j.GetProperty("state").GetString() == "cancelled");

        var coverage = await mcp.Ok("history_coverage", new { account = "sim", timeframe = "M1" });
        // Coverage reports stored M1 bars per wire_id, and EURUSD holds the full day downloaded
        // above.
        Assert.Contains(Each(coverage, "coverage"), c => c.GetProperty("wire_id").GetString() == "EURUSD" && c.GetProperty("bars").GetInt32() == 1440);
        var export = (await mcp.Ok("history_export", new { account = "sim", symbols = new[] { "EURUSD" } })).GetProperty("files")[0];
        Assert.Equal(1440, export.GetProperty("rows").GetInt32());
        // The file has 1441 lines for 1440 rows, one line beyond the data.
        Assert.Equal(1441, File.ReadAllLines(export.GetProperty("path").GetString()!).Length);
        // maxBars = 2 limits the reply to two bars while complete stays true.
        var bars = await mcp.Ok("ohlcv_history", new { account = "sim", symbol = "EURUSD", maxBars = 2 });
        Assert.True(bars.GetProperty("complete").GetBoolean());
        Assert.Equal(2, bars.GetProperty("bars").GetArrayLength());
    }

    [Fact]
    public async Task TradingOpensAndClosesOnlyWithTheTradingScope()
    {
        mcp.Control.TradingEnabled = false;
        // With the scope off, order_open is refused with a message naming the trading scope.
        var refused = await mcp.Call("order_open", new { account = "sim", symbol = "EURUSD", side = "BUY", lots = 0.1 });
        Assert.False(refused.Ok);
        Assert.StartsWith("The \"trading\" scope is turned off", refused.Text);

        mcp.Control.TradingEnabled = true;
        // The cooldown is set to zero on the TradingService taken from the fixture's service
        // provider, so the open and close that follow are not held to it.
        mcp.Services.GetRequiredService<TradingService>().Cooldown = TimeSpan.Zero;
        var status = await mcp.Ok("trading_status", new { account = "sim" });
        Assert.True(status.GetProperty("trading_enabled").GetBoolean());
        // The ticket in the reply is already Filled, and its broker_trade_id links it to the open
        // position and to the close call.
        var open = (await mcp.Ok("order_open", new { account = "sim", symbol = "EURUSD", side = "BUY", lots = 0.1 })).GetProperty("ticket");
        Assert.Equal("Filled", open.GetProperty("phase").GetString());
        var tradeId = open.GetProperty("broker_trade_id").GetString();
        var positions = await mcp.Ok("trading_positions", new { account = "sim" });
        Assert.Contains(Each(positions, "positions"), p => p.GetProperty("trade_id").GetString() == tradeId && p.GetProperty("lots").GetDouble() == 0.1);

        // position_close takes the broker trade id, and its ticket is of kind CLOSE.
        var close = (await mcp.Ok("position_close", new { account = "sim", tradeId })).GetProperty("ticket");
        Assert.Equal(("CLOSE", "Filled"), (close.GetProperty("kind").GetString(), close.GetProperty("phase").GetString()));
        Assert.DoesNotContain(Each(await mcp.Ok("trading_positions", new { account = "sim" }), "positions"), p => p.GetProperty("trade_id").GetString() == tradeId);
        Assert.True((await mcp.Ok("trading_history", new { account = "sim" })).GetProperty("count").GetInt32() > 0);
    }

    [Fact]
    public async Task GuardRefusesTokenHostAndScope()
    {
        // With no token at all the reply is 401 with a WWW-Authenticate header using the Bearer
        // scheme.
        var none = await mcp.Post("tools/list", null, token: null);
        Assert.Equal(HttpStatusCode.Unauthorized, none.StatusCode);
        Assert.Equal("Bearer", none.Headers.WwwAuthenticate.Single().Scheme);
        Assert.Equal(HttpStatusCode.Unauthorized, (await mcp.Post("tools/list", null, token: "hft_wrong")).StatusCode);
        // A valid token sent with a foreign Host header on the right port gets 403, so the host
        // check is separate from the token check.
        Assert.Equal(HttpStatusCode.Forbidden, (await mcp.Post("tools/list", null, host: "evil.example:" + mcp.Control.EffectivePort)).StatusCode);

        // The manage switch belongs to the shared fixture; the finally block turns it back on so
        // later tests can still start accounts.
        mcp.Control.ManageEnabled = false;
        try
        {
            // tools/list hides the tools of a switched-off scope: reading tools such as
            // accounts_list stay, and account_start goes.
            var tools = (await mcp.Result("tools/list", null)).GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            Assert.Contains("accounts_list", tools);
            Assert.DoesNotContain("account_start", tools);
            var r = await mcp.Call("account_start", new { account = "sim" });
            Assert.StartsWith("The \"manage\" scope is turned off in HFT Trader › MCP, so account_start is not available.", r.Text);
            // Folder, subscription and history tools sit behind the same scope; the argument
            // object carries both name and account so each tool finds the field it reads.
            foreach (var tool in new[] { "folder_create", "account_subscribe", "history_download" })
                Assert.StartsWith("The \"manage\" scope is turned off", (await mcp.Call(tool, new { name = "x", account = "sim" })).Text);
        }
        finally { mcp.Control.ManageEnabled = true; }
    }
}
