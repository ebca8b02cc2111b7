using System.Net;
using System.Net.Http.Headers;

namespace CyriLix.Client;

/// <summary>
/// Puts the current access token on every request as Bearer, and on a 401 for a request that
/// carried one renews it once through the refresh delegate and resends. The token calls themselves
/// (auth/login, register, refresh, revoke) are never renewed, so a rejected refresh can't recurse;
/// parallel 401s share one refresh.
/// </summary>
public sealed class AuthRefreshHandler : DelegatingHandler
{
    private readonly Func<string?> _token;
    private readonly Func<CancellationToken, Task<bool>> _refresh;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private static readonly string[] TokenCalls = ["/auth/login", "/auth/register", "/auth/refresh", "/auth/revoke"];

    public AuthRefreshHandler(Func<string?> token, Func<CancellationToken, Task<bool>> refresh)
    {
        _token = token;
        _refresh = refresh;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var sent = _token();
        if (!string.IsNullOrEmpty(sent)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sent);
        var resp = await base.SendAsync(request, ct);
        if (resp.StatusCode != HttpStatusCode.Unauthorized || string.IsNullOrEmpty(sent)
            || TokenCalls.Any(p => request.RequestUri?.AbsolutePath.EndsWith(p, StringComparison.Ordinal) == true))
            return resp;

        await _refreshGate.WaitAsync(ct);
        try
        {
            // A refresh that finished while this request waited has already replaced the token.
            if (_token() == sent && !await _refresh(ct)) return resp;
        }
        finally { _refreshGate.Release(); }

        var renewed = _token();
        if (string.IsNullOrEmpty(renewed)) return resp;
        resp.Dispose();
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", renewed);
        return await base.SendAsync(request, ct);
    }
}
