using System.Text.Json;

namespace SolriRex;

internal static class TunnelConfig
{
    internal static string Build(string link, int port, bool tun=true, string[]? controlIps=null)
    {
        // Requires an absolute URI with scheme vless, a GUID as user info and a port from 1 to
        // 65535.
        if (!Uri.TryCreate(link, UriKind.Absolute, out var u) || u.Scheme != "vless" || !Guid.TryParse(u.UserInfo, out var id) || u.Port is < 1 or > 65535)
            throw new Exception("Некорректная VLESS-ссылка.");
        var q = new Dictionary<string,string>();
        foreach (var part in u.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)) {
            var kv = part.Split('=',2);
            // Keys and values are unescaped; a key without "=" gets an empty value, and a repeated
            // key throws.
            if (!q.TryAdd(Uri.UnescapeDataString(kv[0]), kv.Length == 2 ? Uri.UnescapeDataString(kv[1]) : "")) throw new Exception("Повтор параметра VLESS.");
        }
        string get(string key,string fallback="") => q.GetValueOrDefault(key,fallback);
        // Accepts only type tcp or raw (default tcp), security reality, and encryption none or
        // absent.
        if (get("type","tcp") is not ("tcp"or"raw") || get("security")!="reality" || get("encryption","none")!="none") throw new Exception("Этот клиент поддерживает VLESS TCP + Reality.");
        if (string.IsNullOrWhiteSpace(get("pbk")) || string.IsNullOrWhiteSpace(get("sni"))) throw new Exception("В конфигурации нет параметров Reality.");
        var inbounds = new List<object?> { new { tag="probe",listen="127.0.0.1",port,protocol="socks",settings=new { auth="noauth", udp=false } } };
        // Each pair of /1 routes covers a whole address family, so all traffic is sent into the
        // adapter.
        if (tun) inbounds.Add(new { tag="tun",protocol="tun", sniffing=new { enabled=true, destOverride=new[]{"tls"}, metadataOnly=true }, port=0, settings=new { name="SolriRex", networkName="SolriRex VPN", mtu=1500, address=new[]{"10.79.0.1/30","fd79:6f70:656e::1/126"}, dns=new[]{"10.79.0.2"}, routes=new[]{"0.0.0.0/1","128.0.0.0/1","::/1","8000::/1"}, autoOutboundsInterface="auto", features=new[]{"dns","misconfigtun"} } });
        var root = new {
            log=new { loglevel="warning" },
            dns=new { hosts=controlIps is {Length:>0}?new Dictionary<string,string[]>{{"control.example",controlIps}}:new(), servers=new[]{"https://1.1.1.1/dns-query","https://8.8.8.8/dns-query"}, queryStrategy="UseIPv4" },
            inbounds, outbounds=new object[]{ new { tag="proxy",protocol="vless",settings=new { address=u.Host,port=u.Port,id=id.ToString(),encryption="none",flow=get("flow") },streamSettings=new { network="raw",security="reality",realitySettings=new { serverName=get("sni"),publicKey=get("pbk"),shortId=get("sid"),fingerprint=RealityFingerprint(get("fp","chrome")) } } }, new { tag="direct",protocol="freedom" },new{tag="block",protocol="blackhole"},new{tag="dns-out",protocol="dns"}},
            routing=new { domainStrategy="AsIs", rules=new object[]{
                new { type="field",inboundTag=new[]{"tun"},port="53",outboundTag="dns-out" },
                new { type="field",domain=new[]{"full:control.example"},outboundTag="direct" },
                new { type="field",network="udp",port="443",outboundTag="block" },
                new { type="field",ip=new[]{"10.0.0.0/8","172.16.0.0/12","192.168.0.0/16","169.254.0.0/16","fc00::/7","fe80::/10"},outboundTag="direct" }
            }}
        }; return JsonSerializer.Serialize(root);
    }

    /// <summary>
    /// An empty or "chrome" request yields "safari"; any other value passes through unchanged, so
    /// "firefox" stays "firefox".
    /// </summary>
    internal static string RealityFingerprint(string requested) =>
        requested is "" or "chrome" ? "safari" : requested;
}
