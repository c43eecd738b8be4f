using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolriRex;

// The saved session, readable only by the current Windows user.
internal static class SecretStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolriRex", "session.bin");

    public static Tokens? Load()
    {
        // A missing file means no session. A file the current user cannot unprotect throws
        // instead.
        if (!File.Exists(FilePath)) return null;
        byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<Tokens>(data);
    }

    public static void Save(Tokens tokens)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The whole file is replaced on every save, so only the latest pair is kept.
        File.WriteAllBytes(FilePath, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), null,
            DataProtectionScope.CurrentUser));
    }
}
