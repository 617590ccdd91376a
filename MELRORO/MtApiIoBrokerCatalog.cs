namespace MELRORO;

/// <summary>
/// The MT4/MT5 broker-server catalogue. No catalogue is available: the lists are always empty.
/// </summary>
public static class MtApiIoBrokerCatalog
{
    public static Task<IReadOnlyList<TCBrokerServer>> FetchMt4Async(HttpClient http, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<TCBrokerServer>>([]);

    public static Task<IReadOnlyList<TCBrokerServer>> FetchMt5Async(HttpClient http, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<TCBrokerServer>>([]);
}
