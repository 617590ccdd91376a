using Velopack;

namespace HFTTrader.Core.Services;

public sealed partial class UpdateService
{
    /// <summary>Takes an installed manager and routes the check and download through it.</summary>
    private void UseManager(UpdateManager mgr)
    {
        _mgr = mgr;
        _check = () => mgr.CheckForUpdatesAsync();
        _download = (info, progress, ct) => mgr.DownloadUpdatesAsync(info, progress, ct);
    }
}
