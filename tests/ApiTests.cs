namespace SolriRex;

/// <summary>
/// Tests in this collection share the saved session and the control server, so they run one after
/// another.
/// </summary>
[Collection("Control")]
public class ApiTests
{
    [Fact]
    public async Task RefreshesUnknownAccessTokenAndSavesNewTokens()
    {
        // This needs a session already saved by a real sign-in.
        Tokens saved = SecretStore.Load()!;
        SecretStore.Save(saved with { Access = "unknown" });
        List<string> log = [];
        using Api api = new(log.Add);
        Assert.Equal("active", (await api.Access(CancellationToken.None)).Status);
        Assert.NotEqual(saved.Refresh, SecretStore.Load()!.Refresh);
        // The saved tokens are the live ones: the next call needs no refresh.
        await api.Access(CancellationToken.None);
        // Exactly one refresh across both calls.
        Assert.Equal(["GET /v1/access 401", "POST /v1/auth/refresh 200", "GET /v1/access 200", "GET /v1/access 200"], log);
    }

    [Fact]
    public async Task RefusedRefreshEndsSession()
    {
        Tokens saved = SecretStore.Load()!;
        // Both tokens are invalid, so the refresh itself gets a 401. The finally block restores
        // the real session for later tests.
        SecretStore.Save(new Tokens("unknown", "unknown"));
        try
        {
            using Api api = new();
            Exception error = await Assert.ThrowsAsync<Exception>(() => api.Access(CancellationToken.None));
            Assert.Equal("Сессия закончилась. Войдите снова.", error.Message);
        }
        finally { SecretStore.Save(saved); }
    }
}
