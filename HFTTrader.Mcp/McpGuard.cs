using System.Globalization;
using HFTTrader.Core.Mcp;
using Microsoft.AspNetCore.Http;

namespace HFTTrader.Mcp;

/// <summary>
/// The checks that keep <c>/mcp</c> from being reachable by anything other than the
/// user's own AI client, isolated from the wiring so they can be tested without a server.
/// </summary>
/// <remarks>
/// Host check, Origin check and bearer token. Without the Origin check a page on any site
/// the user visits could fire <c>POST /mcp</c> at 127.0.0.1; the token is what such a page
/// does not have, and the Origin check rejects a browser's cross-origin request outright.
/// </remarks>
public static class McpGuard
{
    /// <summary>
    /// Why a request was refused. The status code goes on the wire and the reason is what
    /// the user sees in the journal — both are worth getting right.
    /// </summary>
    public readonly record struct Denial(int Status, string Reason);

    /// <summary>
    /// Null when the request may proceed.
    /// </summary>
    /// <param name="port">The port the listener was bound to.</param>
    public static Denial? Check(string? host, string? origin, string? authorization,
                                McpControl control, int port)
    {
        // Host is checked first because a rebinding page can set its own Origin header and token
        // only after its name resolves here.
        if (!HostAllowed(host, port))
            return new Denial(StatusCodes.Status403Forbidden,
                "Forbidden: the Host header must be 127.0.0.1, localhost or [::1] on this port.");

        // Origin before token, deliberately: a wrong-place request is refused the same
        // way whether or not it happened to carry a valid token.
        if (!string.IsNullOrEmpty(origin) && !OriginAllowed(origin))
            return new Denial(StatusCodes.Status403Forbidden,
                "Forbidden: cross-origin requests are not accepted.");

        // Trim rather than strip: some clients send "Bearer <token> " and that is not
        // worth a confusing 401 for someone who has already done everything else right.
        string presented = authorization ?? "";
        // The "Bearer " prefix is 7 characters, and the scheme is matched case-insensitively; any
        // other scheme leaves bearer null and gets the "send a token" hint.
        string? bearer = presented.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? presented[7..].Trim() : null;

        // A null bearer always goes to TokenMatches, so a missing header and a wrong token are
        // both refused there and differ only in the hint text.
        if (!control.TokenMatches(bearer))
            return new Denial(StatusCodes.Status401Unauthorized,
                bearer == null
                    ? "Unauthorized: send Authorization: Bearer <token> (copy it from HFT Trader › MCP)."
                    : "Unauthorized: the token is wrong or was rotated — copy the current one from HFT Trader › MCP.");

        return null;
    }

    /// <summary>
    /// The Host header must name a loopback address on this server's port, which stops a
    /// DNS-rebinding page from talking to the endpoint under its own host name.
    /// </summary>
    public static bool HostAllowed(string? host, int port)
    {
        // A missing Host header is refused, not assumed local.
        if (string.IsNullOrEmpty(host)) return false;
        // The port is formatted with the invariant culture so the compared text never picks up
        // locale-specific digits.
        string p = port.ToString(CultureInfo.InvariantCulture);
        return string.Equals(host, "127.0.0.1:" + p, StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "localhost:" + p, StringComparison.OrdinalIgnoreCase)
            || string.Equals(host, "[::1]:" + p, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A browser always sends <c>Origin</c> on a cross-origin request, and always sends
    /// it as <c>scheme://host[:port]</c>. Parsing rather than string-prefixing, because
    /// <c>http://127.0.0.1.evil.example</c> starts with the string this server's own
    /// origin would begin with.
    /// </summary>
    public static bool OriginAllowed(string origin)
    {
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;

        // Schemes such as file or a browser extension's never match, even with a loopback host.
        if (uri.Scheme is not ("http" or "https")) return false;

        // The port is not compared, so a page served from any loopback port passes this check and
        // still needs the token.
        return uri.Host is "127.0.0.1" or "localhost" or "[::1]" or "::1";
    }
}
