using System.Text.Json;

namespace SolriRex;

public class TunnelConfigTests
{
    private const string Id = "0f0e8c1a-2b3c-4d5e-8f90-a1b2c3d4e5f6";
    private const string Link = $"vless://{Id}@203.0.113.5:8443?type=tcp&security=reality&pbk=key&sni=example.com&sid=ab";

    /// <summary>
    /// 1080 is the socks inbound port.
    /// </summary>
    private static JsonElement Build(string link, bool tun, string[]? controlIps = null) =>
        JsonDocument.Parse(TunnelConfig.Build(link, 1080, tun, controlIps)).RootElement;

    [Theory]
    [InlineData($"vmess://{Id}@h:443?security=reality&pbk=k&sni=s", "Некорректная VLESS-ссылка.")]
    [InlineData("vless://not-a-guid@h:443?security=reality&pbk=k&sni=s", "Некорректная VLESS-ссылка.")]
    [InlineData($"vless://{Id}@h?security=reality&pbk=k&sni=s", "Некорректная VLESS-ссылка.")]
    [InlineData($"vless://{Id}@h:443?security=reality&pbk=k&sni=s&sni=t", "Повтор параметра VLESS.")]
    [InlineData($"vless://{Id}@h:443?security=tls&pbk=k&sni=s", "Этот клиент поддерживает VLESS TCP + Reality.")]
    [InlineData($"vless://{Id}@h:443?type=ws&security=reality&pbk=k&sni=s", "Этот клиент поддерживает VLESS TCP + Reality.")]
    [InlineData($"vless://{Id}@h:443?security=reality&sni=s", "В конфигурации нет параметров Reality.")]
    [InlineData($"vless://{Id}@h:443?security=reality&pbk=k", "В конфигурации нет параметров Reality.")]
    public void RejectsLink(string link, string message) =>
        Assert.Equal(message, Assert.Throws<Exception>(() => TunnelConfig.Build(link, 1080)).Message);

    [Fact]
    public void TunInboundOnlyInTunMode()
    {
        JsonElement plain = Build(Link, tun: false);
        // Without tun there is exactly one inbound. Tun mode adds a tun inbound second, after
        // socks.
        Assert.Equal("socks", Assert.Single(plain.GetProperty("inbounds").EnumerateArray()).GetProperty("protocol").GetString());
        JsonElement vless = plain.GetProperty("outbounds")[0].GetProperty("settings");
        Assert.Equal(("203.0.113.5", 8443, Id), (vless.GetProperty("address").GetString(), vless.GetProperty("port").GetInt32(), vless.GetProperty("id").GetString()));
        Assert.Equal("tun", Build(Link, tun: true).GetProperty("inbounds")[1].GetProperty("protocol").GetString());
    }

    [Fact]
    public void PinsControlIps()
    {
        // Control IPs are pinned under the host of the default CONTROL_URL. Without them the hosts
        // object is still present but empty.
        Assert.Equal("192.0.2.7", Build(Link, true, ["192.0.2.7"]).GetProperty("dns").GetProperty("hosts").GetProperty("control.example")[0].GetString());
        Assert.Empty(Build(Link, true).GetProperty("dns").GetProperty("hosts").EnumerateObject());
    }

    [Theory]
    [InlineData("&fp=chrome", "safari")]
    [InlineData("", "safari")]
    [InlineData("&fp=firefox", "firefox")]
    public void MapsFingerprint(string fp, string sent) =>
        Assert.Equal(sent, Build(Link + fp, false).GetProperty("outbounds")[0].GetProperty("streamSettings")
            .GetProperty("realitySettings").GetProperty("fingerprint").GetString());
}
