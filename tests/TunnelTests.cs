using System.Diagnostics;

namespace SolriRex;

[Collection("Control")]
public class TunnelTests
{
    private const string Link = "vless://0f0e8c1a-2b3c-4d5e-8f90-a1b2c3d4e5f6@127.0.0.1:443?security=reality&pbk=key&sni=example.com";

    [Fact]
    public async Task ConnectReturnsExitIpAndIsHealthyUntilStopped()
    {
        using Tunnel tunnel = new();
        // The exit IP returned here is the loopback address.
        string ip = await tunnel.Connect(Link, CancellationToken.None, useTun: false);
        Assert.Equal("127.0.0.1", ip);
        Assert.True(await tunnel.Healthy(ip, CancellationToken.None));
        // After Stop the health check must fail.
        tunnel.Stop();
        Assert.False(await tunnel.Healthy(ip, CancellationToken.None));
    }

    [Fact]
    public async Task ChangedExitIpFailsAndStopsCore()
    {
        using Tunnel tunnel = new();
        // An exit IP that differs from expectedIp must throw and leave no core process running.
        Exception error = await Assert.ThrowsAsync<Exception>(() =>
            tunnel.Connect(Link, CancellationToken.None, useTun: false, expectedIp: "192.0.2.1"));
        Assert.Equal("Выходной IP изменился.", error.Message);
        Assert.Empty(Process.GetProcessesByName("xray.exe"));
    }
}
