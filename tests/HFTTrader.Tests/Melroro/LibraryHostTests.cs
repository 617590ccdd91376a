/*
 * Runs adapters inside the library's own host objects. One test registers two simulation accounts
 * from a builder in a TCService, starts them, checks the tree, status and snapshot views, then
 * stops one. The other gives a TCAdapterManager a proxy adapter whose one-second processing sleeps
 * 1.5 s, and checks that ticks falling inside a slow run are dropped instead of queued.
 */
using System.Reflection;
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Melroro;

public class LibraryHostTests
{
    [Fact]
    public async Task BuilderAccountsRunInTheServiceAndShowInItsViews()
    {
        var builder = new TCBBuilder().WithSimulation("sim-a").WithSimulation("sim-b");
        // AutoStartOnInit = false keeps Initialize from starting anything, so the accounts start
        // only when StartAutoStartAccountsAsync is called.
        using var service = new TCService(new TCServiceSettings { AutoStartOnInit = false });
        service.Initialize();
        var records = builder.AccountEntries.Select(e => service.RegisterTransientAccount(e.Settings, true, e.DisplayName)).ToList();
        // Registering the first settings again returns an equal record instead of adding a new
        // account.
        Assert.Equal(records[0], service.RegisterTransientAccount(builder.AccountEntries[0].Settings));

        await service.StartAutoStartAccountsAsync();
        Assert.True(Wait.Until(() => records.All(r => service.GetAccountSnapshot(r.Id)?.ProgressStatus == TCConnectionProgressStatus.READY)));

        Assert.Equal(2, service.GetTreeView().Accounts.Count(a => a.IsRunning));
        var status = service.GetRuntimeConnectionStatusSnapshots();
        Assert.All(status, s => Assert.Equal(nameof(TCConnectionStatus.CONNECTED), s.ConnectionStatus));
        // Status rows come in registration order, matched by internal trading account id.
        Assert.Equal(records.Select(r => (int)r.InternalTradingAccountId), status.Select(s => s.InternalTradingAccountId));

        await service.StopAccountAsync(records[0].Id);
        Assert.False(service.GetAccountSnapshot(records[0].Id)!.IsRunning);
        Assert.True(service.IsAccountRunning(records[1].Id));
    }

    [Fact]
    public void AOneSecondTickThatRunsLongSkipsTheTicksItOverlaps()
    {
        using var manager = new TCAdapterManager();
        var adapter = DispatchProxy.Create<ITCAdapter, SlowTicks>();
        var runs = ((SlowTicks)(object)adapter).Runs;
        manager.AddAdapter(adapter);
        Assert.True(Wait.Until(() => { lock (runs) return runs.Count >= 2; }));
        // With 1.5 s runs on a one-second beat, a queued tick would start the moment the slow run
        // ended; a gap of more than 200 ms shows the overlapped tick was skipped and the next run
        // waited for a later beat.
        lock (runs) Assert.True(runs[1].Start - runs[0].End > TimeSpan.FromMilliseconds(200), "a tick queued behind the slow one ran back to back");
    }

    /// <summary>An adapter whose one-second processing takes 1.5 s.</summary>
    public class SlowTicks : DispatchProxy
    {
        /// <summary>
        /// Start and end of each ProcessOnOneSecond call; the manager's thread writes the list and
        /// the test reads it, so both sides lock it.
        /// </summary>
        public readonly List<(DateTime Start, DateTime End)> Runs = [];

        /// <summary>
        /// Every other interface member returns null and does nothing.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            if (method?.Name != nameof(ITCAdapter.ProcessOnOneSecond)) return null;
            var start = DateTime.UtcNow;
            Thread.Sleep(1500);
            lock (Runs) Runs.Add((start, DateTime.UtcNow));
            return null;
        }
    }
}
