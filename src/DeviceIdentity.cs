using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace SolriRex;

// Stable per-PC identifier derived from MachineGuid and the current user's SID.
internal static class DeviceIdentity
{
    public static string Get()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string? guid = key?.GetValue("MachineGuid") as string;
        string? sid = WindowsIdentity.GetCurrent().User?.Value;
        if (string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(sid))
            throw new InvalidOperationException("Не удалось определить устройство. Обратитесь в поддержку.");
        // Both parts are required, so the ID differs per user on one PC; changing the "solrirex:"
        // prefix or field order changes every existing ID.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"solrirex:{guid}:{sid}"));
        // SHA-256 gives 32 bytes, so the ID is always 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
