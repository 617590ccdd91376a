/*
 * Drives the trading account tree and the Overview view with bUnit over a CoreHost. The tests
 * create, reorder, fill and delete folders, start and stop whole folders, and connect, disconnect
 * and delete single Simulation accounts. Each check reads the result back from h.Tc, and waits are
 * used where accounts connect in the background.
 */
using AngleSharp.Dom;
using Bunit;
using HFTTrader.Core.Services;
using HFTTrader.Tests.Core;
using HFTTrader.Ui;
using HFTTrader.Ui.Views;
using MELRORO;
using Xunit;

namespace HFTTrader.Tests.Ui;

/// <summary>The account tree with its folders and menus, and the Overview workspace.</summary>
[Collection("Core")]
public class AccountTreeTests
{
    /// <summary>
    /// Single throws if no folder, or more than one, contains the name, so folder names in a test
    /// must not contain one another.
    /// </summary>
    static IElement Folder(IRenderedComponent<TradingAccountTree> cut, string name) =>
        cut.FindAll(".tcfolder").Single(f => f.TextContent.Contains(name));

    /// <summary>Opens a folder's menu and picks an item, each on the renderer's thread: a running account
    /// re-renders the tree on its own.</summary>
    static void Menu(IRenderedComponent<TradingAccountTree> cut, string folder, string item)
    {
        cut.Do(() => Folder(cut, folder).ContextMenu());
        cut.Do(() => cut.FindAll(".ctx-item").Single(i => i.TextContent.Contains(item)).Click());
    }

    /// <summary>
    /// Types the name into the inline rename box and commits it with Enter.
    /// </summary>
    static void NewFolder(IRenderedComponent<TradingAccountTree> cut, string name)
    {
        cut.Find("button[title='New folder']").Click();
        cut.Find(".nrename input").Input(name);
        cut.Find(".nrename input").KeyDown("Enter");
    }

    static bool Live(CoreHost h, TCAccountRecord rec) => SessionStatus.IsLive(h.Tc.State(rec.Id));

    [Fact]
    public void FoldersAreMadeRenamedMovedFilledByDragAndDeleted()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.Tc.CreateAccount("TCAdapterSimulation", "SIM-1", "{}");
        var cut = ctx.Render<TradingAccountTree>();

        NewFolder(cut, "Desk A");
        NewFolder(cut, "Desk B");
        Assert.Equal(["Desk A", "Desk B"], h.Tc.Folders.Select(f => f.Name));
        // Move Up swaps Desk B with the folder above it, which changes the store's order as well
        // as the view's.
        Menu(cut, "Desk B", "Move Up");
        Assert.Equal(["Desk B", "Desk A"], h.Tc.Folders.Select(f => f.Name));

        // Dragging the only account row and dropping it on Desk A files the account under Desk A's
        // ID.
        cut.Find(".tcacct").DragStart();
        Folder(cut, "Desk A").Drop();
        var deskA = h.Tc.Folders.Single(f => f.Name == "Desk A");
        Assert.Equal(deskA.Id, h.Tc.Accounts.Single().FolderId);

        Menu(cut, "Desk A", "Delete Folder");
        // Deleting asks for confirmation through a second menu item that names the folder.
        cut.FindAll(".ctx-item").Single(i => i.TextContent.Contains("Delete “Desk A”")).Click();
        Assert.Equal(["Desk B"], h.Tc.Folders.Select(f => f.Name));
        // Deleting a folder keeps its accounts and moves them back to no folder.
        Assert.Null(h.Tc.Accounts.Single().FolderId);
    }

    [Fact]
    public void StartAllAndStopAllRunAFoldersAccountsAndTheRowConnectsAndDisconnects()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.Tc.CreateAccount("TCAdapterSimulation", "SIM-1", "{}", h.Tc.CreateFolder("Desk").Id);
        var cut = ctx.Render<TradingAccountTree>();

        Menu(cut, "Desk", "Start All Accounts");
        Wait.For(() => h.Tc.State(rec.Id).Progress == TCConnectionProgressStatus.READY, "READY");
        Menu(cut, "Desk", "Stop All Accounts");
        Wait.For(() => !Live(h, rec), "stopped");

        // Selecting the folder shows its account row with the per-account Connect and Disconnect
        // buttons.
        cut.Do(() => Folder(cut, "Desk").Click());
        cut.WaitForElement("button[title='Connect SIM-1']");
        cut.Click("button[title='Connect SIM-1']");
        Wait.For(() => Live(h, rec), "connected");
        cut.WaitForElement("button[title='Disconnect SIM-1']");
        cut.Click("button[title='Disconnect SIM-1']");
        Wait.For(() => !Live(h, rec), "disconnected");
    }

    [Fact]
    public void OverviewCardsAndTableConnectAndDeleteAnAccount()
    {
        using var h = new CoreHost();
        using var ctx = UiServices.Context(h);
        var rec = h.Tc.CreateAccount("TCAdapterSimulation", "SIM-1", "{}");
        var cut = ctx.Render<OverviewView>();
        Assert.Contains("SIM-1", cut.Find(".utable").TextContent);

        cut.Do(() => cut.FindAll("button").Single(b => b.TextContent.Contains("Connect")).Click());
        Wait.For(() => h.Tc.State(rec.Id).Progress == TCConnectionProgressStatus.READY, "READY");
        // The card's label and value are adjacent elements, so TextContent joins them as
        // "Connections1 / 1 up".
        cut.WaitForAssertion(() => Assert.StartsWith("Connections1 / 1 up", cut.Find(".ws-card").TextContent), TimeSpan.FromSeconds(10));

        cut.Do(() => cut.Find("button[title='Delete SIM-1']").Click());
        Assert.Empty(h.Tc.Accounts);
        // With the last account gone, the view shows its empty state.
        cut.WaitForAssertion(() => Assert.Contains("no trading accounts yet", cut.Markup));
    }
}
