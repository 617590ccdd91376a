using MELRORO;

namespace HFTTrader.Core.Services;

public sealed partial class TcAccountStore
{
    /// <summary>True when the validation carries a connection-target probe (host, resolved IP or ping).</summary>
    private static bool HasProbe(TCValidationResult result) =>
        !string.IsNullOrWhiteSpace(result.HostOrIp) || !string.IsNullOrWhiteSpace(result.ResolvedIp) || result.PingMs is not null;
}
