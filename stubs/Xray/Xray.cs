// Stand-in for the Xray core, which no registry serves. It checks the config that Tunnel hands it
// and serves the socks inbound by relaying each connection straight to its target: there is no
// VLESS server here. The tun inbound is ignored: there is no adapter here.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace SolriRex;

internal static class Xray
{
    private static async Task<int> Main(string[] args)
    {
        JsonElement socks = default;
        string? error;
        try { error = Check(JsonDocument.Parse(Console.In.ReadToEnd()).RootElement, out socks); }
        catch (JsonException ex) { error = ex.Message; }
        if (error is not null)
        {
            Console.Error.WriteLine(error);
            return 1;
        }
        if (args.Contains("-test")) return 0;
        TcpListener listener = new(IPAddress.Parse(Text(socks, "listen")!), int.Parse(Text(socks, "port")!));
        listener.Start();
        Console.WriteLine($"SOCKS5 listening on {listener.LocalEndpoint}");
        while (true) _ = Serve(await listener.AcceptTcpClientAsync());
    }

    /// <summary>
    /// This checks only the socks inbound and five vless fields. Xray itself parses and checks the
    /// whole config, so it can reject configs this accepts.
    /// </summary>
    private static string? Check(JsonElement config, out JsonElement socks)
    {
        socks = Items(config, "inbounds").FirstOrDefault(i => Text(i, "protocol") == "socks");
        JsonElement vless = Items(config, "outbounds").FirstOrDefault(o => Text(o, "protocol") == "vless");
        if (Text(socks, "listen") is null || Text(socks, "port") is null)
            return "no socks inbound with listen and port";
        foreach (string[] path in new string[][] { ["settings", "address"], ["settings", "port"], ["settings", "id"],
                     ["streamSettings", "realitySettings", "serverName"], ["streamSettings", "realitySettings", "publicKey"] })
            if (string.IsNullOrEmpty(Text(vless, path)))
                return $"vless outbound lacks {string.Join('.', path)}";
        return null;
    }

    private static IEnumerable<JsonElement> Items(JsonElement config, string name) =>
        config.TryGetProperty(name, out JsonElement list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];

    private static string? Text(JsonElement element, params string[] path)
    {
        foreach (string name in path)
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out element)) return null;
        return element.ValueKind is JsonValueKind.String or JsonValueKind.Number ? element.ToString() : null;
    }

    // SOCKS5 with no authentication and CONNECT only (RFC 1928).
    private static async Task Serve(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            byte[] greeting = await Read(stream, 2);
            bool noAuth = (await Read(stream, greeting[1])).Contains((byte)0);
            await stream.WriteAsync(new byte[] { 5, noAuth ? (byte)0 : (byte)0xFF });
            if (!noAuth) return;
            byte[] request = await Read(stream, 4);
            byte command = request[1];
            string host = request[3] switch
            {
                1 => new IPAddress(await Read(stream, 4)).ToString(),
                4 => new IPAddress(await Read(stream, 16)).ToString(),
                _ => System.Text.Encoding.ASCII.GetString(await Read(stream, (await Read(stream, 1))[0]))
            };
            byte[] port = await Read(stream, 2);
            using TcpClient target = new();
            if (command == 1)
                try { await target.ConnectAsync(host, port[0] << 8 | port[1]); }
                catch (SocketException) { }
            // Replies: 0 succeeded, 5 connection refused, 7 command not supported.
            byte reply = command != 1 ? (byte)7 : target.Connected ? (byte)0 : (byte)5;
            await stream.WriteAsync(new byte[] { 5, reply, 0, 1, 0, 0, 0, 0, 0, 0 });
            if (reply != 0) return;
            NetworkStream remote = target.GetStream();
            await Task.WhenAny(stream.CopyToAsync(remote), remote.CopyToAsync(stream));
        }
        catch (IOException) { }
        finally { client.Dispose(); }
    }

    private static async Task<byte[]> Read(Stream stream, int count)
    {
        byte[] bytes = new byte[count];
        await stream.ReadExactlyAsync(bytes);
        return bytes;
    }
}
