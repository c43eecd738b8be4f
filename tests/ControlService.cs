using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace SolriRex;

// These tests share the environment and the saved session, so they run in one collection, with
// the control stand-in serving on a free port and the session kept in a folder of their own.
[CollectionDefinition("Control")]
public class ControlCollection : ICollectionFixture<ControlService>;

public sealed class ControlService : IDisposable
{
    private readonly Process control;

    public ControlService()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Environment.SetEnvironmentVariable("CONTROL_URL", url);
        Environment.SetEnvironmentVariable("TRACE_URL", url + "cdn-cgi/trace");
        control = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Control"), url)
            { RedirectStandardOutput = true })!;
        // It signs in before it listens.
        while (control.StandardOutput.ReadLine() is { } line && !line.Contains("Now listening")) { }
    }

    public void Dispose()
    {
        control.Kill();
        control.Dispose();
    }
}
