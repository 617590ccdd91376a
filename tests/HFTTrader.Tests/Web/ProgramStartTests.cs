using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using HFTTrader.Core.Mcp;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Mcp;
using Xunit;

namespace HFTTrader.Tests.Web;

/// <summary>The program as a user starts it: HFTTrader.Web as its own process on a fresh data folder.</summary>
public class ProgramStartTests
{
    [Fact]
    public async Task ProgramServesTheShellRunsMcpStartsAutoStartAccountsAndFlushesOnCtrlC()
    {
        // Each run gets a fresh data folder, so no earlier state is picked up.
        var dir = Path.Combine(Path.GetTempPath(), "hft-web-" + Guid.NewGuid().ToString("N"));
        var mcp = new McpClient();
        // The database is seeded before the program starts: telemetry off, one account to start on
        // boot, and the token the MCP client sends.
        using (var db = new ConfigDb(Path.Combine(dir, AppPaths.ConfigDbFileName)))
        using (var md = new MarketDataStore())
        {
            db.SetSetting("telemetry.enabled", "0");
            new TcAccountStore(db, md).CreateAccount("TCAdapterSimulation", "sim", "{}", autoStartOnBoot: true);
            mcp.Token = new McpControl(db).Token;
        }
        // Both ports are taken free at runtime, so concurrent runs do not collide.
        int port = Wait.FreePort(), mcpPort = Wait.FreePort();
        mcp.Url = $"http://127.0.0.1:{mcpPort}/mcp";

        using var web = StartProgram(dir, port, mcpPort);
        try
        {
            string? page = null;
            // The process gets up to 60 seconds to answer, and Get returns null on connection
            // errors so polling continues.
            Assert.True(Wait.Until(() => (page = Get($"http://127.0.0.1:{port}/")) != null, 60000), "GET / never answered");
            Assert.Contains("_framework/blazor.web.js", page);
            Assert.Contains("_content/HFTTrader.Ui/hfttrader.css", page);

            var info = await mcp.Ok("app_info");
            Assert.Equal("desktop", info.GetProperty("head").GetString());
            // The program must use the folder passed in HFTTRADER_DATADIR.
            Assert.Equal(dir, info.GetProperty("data_dir").GetString());

            // The account started on boot must reach streaming within 30 seconds.
            var wait = await mcp.Ok("account_wait", new { account = "sim", until = "streaming", timeoutSeconds = 30 });
            Assert.Equal("reached", wait.GetProperty("outcome").GetString());
        }
        finally
        {
            // kill -INT sends SIGINT, the signal Ctrl+C delivers, so this step needs a Unix-like
            // system.
            Process.Start("kill", $"-INT {web.Id}")!.WaitForExit();
            Assert.True(web.WaitForExit(30000), "the program did not stop on Ctrl+C");
        }
        // An exit code of 0 means the shutdown ran to completion.
        Assert.Equal(0, web.ExitCode);

        // After the program exits, its ticks must be in the DuckDB file.
        using (var md = new MarketDataStore())
        using (var sink = new DuckDbSink(md, Path.Combine(dir, AppPaths.DuckDbFileName)))
        {
            var r = sink.Query("SELECT count(*) FROM ticks");
            Assert.True(r.Ok, r.Error);
            Assert.True(long.Parse(r.Rows[0][0]) > 0, "no tick was flushed to DuckDB");
        }
        // A failed cleanup does not fail the test.
        try { Directory.Delete(dir, true); } catch { }
    }

    private static Process StartProgram(string dir, int port, int mcpPort)
    {
        // The test runs from tests/HFTTrader.Tests/bin/<configuration>/<tfm>/; the program builds beside it.
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        // Five parents up from the tfm folder is the folder above tests, where HFTTrader.Web sits.
        var root = testBin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // The program is taken from the same configuration and tfm folders as the test build.
        var webBin = Path.Combine(root, "HFTTrader.Web", "bin", testBin.Parent!.Name, testBin.Name);
        var psi = new ProcessStartInfo("dotnet", $"HFTTrader.Web.dll --urls http://127.0.0.1:{port}")
        {
            WorkingDirectory = webBin,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.Environment["HFTTRADER_DATADIR"] = dir;
        psi.Environment["HFTTRADER_MCP_PORT"] = mcpPort.ToString();
        var p = Process.Start(psi)!;
        // Redirected output is read and dropped, so a full pipe cannot stall the process.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    private static string? Get(string url)
    {
        // A connection failure returns null instead of throwing, so Wait.Until keeps polling.
        try { using var http = new HttpClient(); return http.GetStringAsync(url).GetAwaiter().GetResult(); }
        catch (HttpRequestException) { return null; }
    }
}
