// Stand-in for the control service, its sign-in and the exit-IP check, none of which can be had
// here. On start it signs this user in, saving a session of random tokens with the program's own
// SecretStore, then serves the control API and the trace that tells the caller its address.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolriRex;

internal static class Control
{
    private static readonly ConcurrentDictionary<string, DateTimeOffset> AccessTokens = new();
    private static readonly ConcurrentDictionary<string, bool> RefreshTokens = new();

    private static void Main(string[] args)
    {
        SecretStore.Save(SignIn());
        WebApplication app = WebApplication.Create();
        app.MapPost("/v1/auth/refresh", (JsonElement body) =>
            body.TryGetProperty("refresh_token", out JsonElement token) && RefreshTokens.TryRemove(token.GetString() ?? "", out _)
                ? Results.Ok(SignIn())
                : Results.Unauthorized());
        app.MapGet("/v1/access", (HttpRequest request) =>
        {
            string token = request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (string.IsNullOrEmpty(request.Headers["X-Device-Id"]) ||
                !AccessTokens.TryGetValue(token, out DateTimeOffset expires) || expires < DateTimeOffset.UtcNow)
                return Results.Unauthorized();
            string link = $"vless://{Guid.NewGuid()}@127.0.0.1:443?type=tcp&security=reality&pbk={Random(32)}" +
                          $"&sni=www.example.com&sid={Random(8)}&fp=chrome";
            return Results.Json(new
            {
                status = "active", expires_at = DateTimeOffset.UtcNow.AddDays(30), proxy_id = "local", route_ready = true,
                configs = new[] { new { protocol = "vless", url = link } },
                exit_ip = request.HttpContext.Connection.RemoteIpAddress?.ToString()
            });
        });
        app.MapGet("/cdn-cgi/trace", (HttpContext context) => $"ip={context.Connection.RemoteIpAddress}\n");
        app.Run(args.FirstOrDefault() ?? "http://127.0.0.1:8780/");
    }

    private static Tokens SignIn()
    {
        Tokens tokens = new(Random(32), Random(32));
        AccessTokens[tokens.Access] = DateTimeOffset.UtcNow.AddMinutes(5);
        RefreshTokens[tokens.Refresh] = true;
        return tokens;
    }

    private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
