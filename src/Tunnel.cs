/*
 * Starts the bundled Xray core as a child process with a JSON config fed through stdin, after a
 * separate test-mode run has accepted that config, then checks the link by fetching a trace page
 * through a loopback SOCKS inbound and reading the exit IP from it. With TUN enabled, it fetches
 * the same page without a proxy to confirm that system traffic leaves from that IP too. Stage and
 * Record keep a bounded, redacted diagnostics log and the current phase that timeout messages
 * quote. Connect calls Stop first and again on failure, so an instance holds at most one running
 * process.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Linq;

namespace SolriRex;

internal sealed class Tunnel : IDisposable
{
    private Process? process;
    private ProcessJob? job;
    private int probePort;
    /// <summary>
    /// Last label set by Stage; Connect quotes it when a timeout that the caller did not request
    /// fires.
    /// </summary>
    private string phase = "подготовка";
    /// <summary>
    /// Record trims it to 100 entries; the output and error handlers may enqueue at the same time.
    /// </summary>
    private readonly ConcurrentQueue<string> log = new();
    public string Diagnostics => string.Join(Environment.NewLine, log);
    private void Stage(string value) { phase = value; Record(value); }
    private void Record(string? value)
    {
        // Blank lines and lines containing " accepted " are dropped; vless links and GUID-shaped
        // ids are masked before the time stamp is added.
        if (string.IsNullOrWhiteSpace(value)||value.Contains(" accepted "))return;
        value = Regex.Replace(value,@"vless://\S+","[VLESS redacted]");
        value = Regex.Replace(value,@"[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}","[id]");
        log.Enqueue($"{DateTimeOffset.Now:HH:mm:ss} {value}");
        while(log.Count>100)log.TryDequeue(out _);
    }
    public bool Running => process is { HasExited: false };
    public static string CorePath => Path.Combine(AppContext.BaseDirectory, "runtime", "xray.exe");
    /// <summary>
    /// With test set, "-test" makes Xray only check the config; both modes read the config from
    /// stdin.
    /// </summary>
    private static ProcessStartInfo StartInfo(bool test=false) => new(CorePath, test ? "run -test -config stdin: -format json" : "run -config stdin: -format json") { WorkingDirectory = Path.GetDirectoryName(CorePath)!, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true };

    public async Task<string> Connect(string link, CancellationToken ct, bool useTun=true, string? expectedIp=null)
    {
        Stop();
        // Binding port 0 gets a free loopback port; the listener is released so Xray can bind that
        // port as its SOCKS inbound.
        using (var probe = new TcpListener(IPAddress.Loopback,0)) {
            probe.Start();
            probePort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        // Resolved only for TUN with an expected IP; the addresses go into Xray's DNS hosts so the
        // routing rule for this domain sends it direct.
        var controlIps = useTun && expectedIp!=null
            ? (await Dns.GetHostAddressesAsync("control.example", ct)).Select(ip=>ip.ToString()).ToArray()
            : null;
        var config = TunnelConfig.Build(link, probePort, useTun, controlIps);
        Stage("Проверка конфигурации Xray");
        await Validate(config, ct);
        process = new Process { StartInfo = StartInfo() };
        process.OutputDataReceived += (_,e) => Record(e.Data);
        process.ErrorDataReceived += (_,e) => Record(e.Data);
        try {
            Stage("Запуск Xray и адаптера Windows");
            process.Start();
            job = new ProcessJob(process);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Closing stdin after writing marks the end of the config for Xray.
            await process.StandardInput.WriteAsync(config.AsMemory(), ct);
            process.StandardInput.Close();

            // Up to 40 attempts 250 ms apart, about 10 s; the first successful connect breaks out,
            // and if none succeeds the proxy request below fails instead.
            for(int i=0;i<40;i++){
                ct.ThrowIfCancellationRequested();
                if(process.HasExited)throw new Exception("Xray не запустился. Проверьте права администратора и отсутствие другого VPN.");
                using var socket = new TcpClient();
                try{await socket.ConnectAsync(IPAddress.Loopback,probePort,ct);break;}catch(SocketException){await Task.Delay(250,ct);}
            }
            Stage("Проверка VLESS через локальный SOCKS");
            using var viaProxy = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{probePort}"), UseProxy = true }) { Timeout = TimeSpan.FromSeconds(20) };
            var exitIp = await VerifyExit(viaProxy, ct);
            // Parsed addresses are compared, so different spellings of one address still match.
            if (expectedIp!=null&&!IPAddress.Parse(expectedIp).Equals(IPAddress.Parse(exitIp)))
                throw new Exception("Выходной IP изменился.");
            if(!useTun)return exitIp;
            Stage("Проверка системного трафика через TUN");
            using var direct = new HttpClient(new HttpClientHandler { UseProxy=false }) { Timeout=TimeSpan.FromSeconds(20) };
            // The routes sent to the TUN adapter capture all traffic, so this unproxied request
            // should report the same exit IP.
            if(ExtractIp(await direct.GetStringAsync(Environment.GetEnvironmentVariable("TRACE_URL") ?? "https://1.1.1.1/cdn-cgi/trace",ct))!=exitIp)
                throw new Exception("Системный трафик не проходит через выбранный VPN. Подключение остановлено.");
            if(!Running)throw new Exception("Xray завершился во время проверки.");
            return exitIp;
        } catch(OperationCanceledException) when(!ct.IsCancellationRequested){
            Record("TIMEOUT "+phase);
            Stop();
            throw new Exception("Истекло время: "+phase+". Откройте диагностику.");
        } catch(Exception ex){
            Record(ex.GetType().Name+": "+ex.Message);
            Stop();
            throw;
        }
    }
    /// <summary>
    /// Returns false when Xray has exited or on any failure except caller cancellation; it uses the
    /// probe port from the last Connect.
    /// </summary>
    internal async Task<bool> Healthy(string expectedIp, CancellationToken ct)
    {
        if(!Running)return false;
        using var http=new HttpClient(new SocketsHttpHandler{Proxy=new WebProxy($"socks5://127.0.0.1:{probePort}"),UseProxy=true}){Timeout=TimeSpan.FromSeconds(7)};
        try{return IPAddress.Parse(await VerifyExit(http,ct)).Equals(IPAddress.Parse(expectedIp));}catch when (!ct.IsCancellationRequested){return false;}
    }

    internal static async Task Validate(string config, CancellationToken ct)
    {
        using var p = Process.Start(StartInfo(true)) ?? throw new Exception("Не удалось запустить Xray.");
        // Both streams are drained before the config is written, so full pipes cannot stall the
        // child.
        var stdout = p.StandardOutput.ReadToEndAsync(ct);
        var stderr = p.StandardError.ReadToEndAsync(ct);
        try { await p.StandardInput.WriteAsync(config.AsMemory(), ct); p.StandardInput.Close(); await p.WaitForExitAsync(ct); await stdout; await stderr;
            if (p.ExitCode != 0) throw new Exception("Xray отклонил конфигурацию подключения."); }
        finally { if (!p.HasExited) p.Kill(true); }
    }

    internal static async Task<string> VerifyExit(HttpClient client, CancellationToken ct)
    {
        // TRACE_URL overrides the default trace page; a body without a parsable ip= line throws.
        var ip = ExtractIp(await client.GetStringAsync(Environment.GetEnvironmentVariable("TRACE_URL") ?? "https://1.1.1.1/cdn-cgi/trace", ct));
        if (!IPAddress.TryParse(ip, out _)) throw new Exception("VPN не передаёт данные.");
        return ip;
    }

    private static string ExtractIp(string body) => body.Split('\n', StringSplitOptions.None).FirstOrDefault(x => x.StartsWith("ip="))?[3..].Trim() ?? "";

    public void Stop() {
        if(process is null) return;
        // Kill errors are ignored because the process may already have exited; the finally block
        // still releases the job and the process.
        try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}finally{
            job?.Dispose();job=null;
            try{process.WaitForExit(5000);}catch(InvalidOperationException){}
            // Clearing the field makes a second Stop return at once.
            process.Dispose();process=null;
        }
    }
    public void Dispose() { Stop(); }
}
