namespace HFTTrader.Ui.Views;

using HFTTrader.Core.Services;
using Microsoft.AspNetCore.Components;
using MELRORO;

// An account's Overview — flexible, minimal, easy to scan: a status card, connection
// health (endpoint + ping), the timeline, logs and account figures. Everything comes
// from the live adapter and the account's last validation.
public partial class SessionOverviewView : ComponentBase, IDisposable
{
    [Parameter] public long AccountId { get; set; }
    [Parameter] public EventCallback<TCAccountRecord> OnEdit { get; set; }

    private TCAccountRecord? Rec => Tc.ByItaid(AccountId);

    private void Start(string id)
    {
        // Any exception from Start is dropped, so a failed connect leaves the view unchanged
        // instead of breaking the render.
        try { Tc.Start(id); } catch { }
    }

    // Adapter uptime, small: minutes/hours.
    private static string Uptime(ITCAdapter? ad)
    {
        if (ad is null) return "—";
        TimeSpan u = ad.Uptime;
        if (u <= TimeSpan.Zero) return "—";
        // Under an hour shows minutes and seconds; from an hour on, whole hours from TotalHours,
        // so 26h 5m stays "26h 05m" rather than wrapping at a day.
        return u.TotalHours < 1 ? $"{Fmt.N0(u.Minutes)}m {Fmt.F(u.Seconds, "00")}s"
               : $"{Fmt.N0((int)u.TotalHours)}h {Fmt.F(u.Minutes, "00")}m";
    }

    protected override void OnInitialized()
    {
        Tc.Changed += OnChanged;
        Md.Changed += OnChanged;
    }
    /// <summary>
    /// Store events may arrive off the renderer's thread, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribes both stores; without it the long-lived stores would keep this disposed view
    /// alive.
    /// </summary>
    public void Dispose()
    {
        Tc.Changed -= OnChanged;
        Md.Changed -= OnChanged;
    }
}
