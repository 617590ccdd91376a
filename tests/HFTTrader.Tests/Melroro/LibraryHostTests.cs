using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Melroro;

public class LibraryHostTests
{
    [Fact]
    public async Task BuilderAccountsRunInTheServiceAndShowInItsViews()
    {
        var builder = new TCBBuilder().WithSimulation("sim-a").WithSimulation("sim-b");
        // AutoStartOnInit is off, so nothing runs until StartAutoStartAccountsAsync is called
        // below.
        using var service = new TCService(new TCServiceSettings { AutoStartOnInit = false });
        service.Initialize();
        var records = builder.AccountEntries.Select(e => service.RegisterTransientAccount(e.Settings, true, e.DisplayName)).ToList();
        // Registering the same settings again returns the existing record instead of adding a
        // third.
        Assert.Equal(records[0], service.RegisterTransientAccount(builder.AccountEntries[0].Settings));

        await service.StartAutoStartAccountsAsync();
        Assert.True(Wait.Until(() => records.All(r => service.GetAccountSnapshot(r.Id)?.ProgressStatus == TCConnectionProgressStatus.READY)));

        Assert.Equal(2, service.GetTreeView().Accounts.Count(a => a.IsRunning));
        var status = service.GetRuntimeConnectionStatusSnapshots();
        Assert.All(status, s => Assert.Equal(nameof(TCConnectionStatus.CONNECTED), s.ConnectionStatus));
        // Status snapshots come back in registration order, one per account.
        Assert.Equal(records.Select(r => (int)r.InternalTradingAccountId), status.Select(s => s.InternalTradingAccountId));

        await service.StopAccountAsync(records[0].Id);
        // Stopping one account must leave the other running.
        Assert.False(service.GetAccountSnapshot(records[0].Id)!.IsRunning);
        Assert.True(service.IsAccountRunning(records[1].Id));
    }
}
