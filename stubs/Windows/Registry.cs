// Stand-in for the Windows registry, which this machine lacks: it holds only the MachineGuid that
// DeviceIdentity reads, taken from /etc/machine-id.
using System.IO;

namespace Microsoft.Win32;

internal static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

internal sealed class RegistryKey(string name) : IDisposable
{
    public RegistryKey? OpenSubKey(string path) => new($@"{name}\{path}");

    public object? GetValue(string value) =>
        name == @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography" && value == "MachineGuid" &&
        File.Exists("/etc/machine-id") && Guid.TryParse(File.ReadAllText("/etc/machine-id").Trim(), out Guid guid)
            ? guid.ToString()
            : null;

    public void Dispose() { }
}
