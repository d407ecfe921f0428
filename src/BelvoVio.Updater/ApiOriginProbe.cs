using BelvoVio.Server.Installation;

namespace BelvoVio.Updater;

/// <summary>
/// Probes the compiled API origin: any HTTP answer from it is reachable, no answer (refused,
/// unresolved, TLS failure, timeout) unreachable.
/// </summary>
public sealed class ApiOriginProbe : IUpdaterApiProbe, IDisposable
{
    private readonly HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    public async Task<ApiReachability> ProbeAsync(CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, ChannelIdentity.Compiled.ApiOrigin + "/");
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            return ApiReachability.Reachable;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return ApiReachability.Unreachable;
        }
    }

    public void Dispose() => client.Dispose();
}
