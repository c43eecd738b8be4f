using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SolriRex;

/// <summary>
/// Client for the control server. Every request carries the X-Device-Id header. With diag set,
/// error messages include the server's status and body.
/// </summary>
internal sealed class Api(Action<string>? log = null, bool diag = false) : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http = new()
    {
        BaseAddress = new Uri(Environment.GetEnvironmentVariable("CONTROL_URL") ?? "https://control.example/"),
        DefaultRequestHeaders = { { "X-Device-Id", DeviceIdentity.Get() } }
    };

    public async Task<Access> Access(CancellationToken ct)
    {
        // Without a saved session this throws before any request is sent.
        Tokens tokens = SecretStore.Load() ?? throw new Exception("Вы не вошли в аккаунт. Войдите снова.");
        // Only a 401 leads to a refresh. Any other status goes to Read, so other failures throw
        // there without retrying.
        using (HttpResponseMessage first = await GetAccess(tokens, ct))
            if (first.StatusCode != HttpStatusCode.Unauthorized) return await Read<Access>(first, ct);
        // An expired access token gets one refresh; the refresh token is single-use, so the new
        // pair is saved at once.
        using (HttpResponseMessage refreshed = await Send(new HttpRequestMessage(HttpMethod.Post, "v1/auth/refresh")
               { Content = JsonContent.Create(new { refresh_token = tokens.Refresh }) }, ct))
        {
            // A refused refresh leaves the saved tokens unchanged and ends the call.
            if (refreshed.StatusCode == HttpStatusCode.Unauthorized)
                throw new Exception("Сессия закончилась. Войдите снова.");
            tokens = await Read<Tokens>(refreshed, ct);
        }
        // The new pair is written before the second access call, so it is kept even if that call
        // fails.
        SecretStore.Save(tokens);
        using HttpResponseMessage second = await GetAccess(tokens, ct);
        return await Read<Access>(second, ct);
    }

    private Task<HttpResponseMessage> GetAccess(Tokens tokens, CancellationToken ct) =>
        Send(new HttpRequestMessage(HttpMethod.Get, "v1/access")
             { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", tokens.Access) } }, ct);

    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is disposed once sent. The response is returned undisposed and belongs to
        // the caller.
        using (request)
        {
            HttpResponseMessage response = await http.SendAsync(request, ct);
            // Only the method, path and status are logged, never headers or tokens. ApiTests
            // compare against exactly this form.
            log?.Invoke($"{request.Method} {request.RequestUri?.AbsolutePath} {(int)response.StatusCode}");
            return response;
        }
    }

    private async Task<T> Read<T>(HttpResponseMessage response, CancellationToken ct)
    {
        if (!response.IsSuccessStatusCode)
            throw new Exception(diag
                ? $"Сервер ответил {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}"
                : "Сервер недоступен. Попробуйте позже.");
        // A body of JSON null deserializes to null and throws here.
        return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new Exception("Пустой ответ сервера.");
    }

    public void Dispose() => http.Dispose();
}
