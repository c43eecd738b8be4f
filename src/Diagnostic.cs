/*
 * Runs a connection check with no GUI: it loads the saved session, asks the API for access, then
 * tries a Tunnel through the first config once for each fingerprint candidate. Each outcome is
 * added to a list of lines that is written to diagnostic.txt beside the executable. Failures are
 * caught and recorded as lines instead of ending the run, so the file is still written when setup
 * fails.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SolriRex;

// Diagnostic run that proves the core works with no GUI.
internal static class Diagnostic
{
    internal static async Task Run(bool useTun = false)
    {
        List<string> output = [];
        try
        {
            Tokens? tokens = SecretStore.Load();
            if (tokens is null) throw new Exception("No saved session");

            using Api api = new(log: null, diag: true);
            Access access = await api.Access(CancellationToken.None);
            output.Add("API access OK (standard session refresh)");
            output.Add($"Status={access.Status}; Ready={access.Ready}; Expired={access.Expires <= DateTimeOffset.UtcNow}; configs={access.Configs.Length}");

            // TUN mode tries only "chrome"; otherwise both candidates are tried, each with its own
            // Tunnel and 35-second timeout.
            string[] candidates = useTun ? ["chrome"] : ["chrome", "safari"];
            foreach (string fp in candidates)
            {
                using Tunnel core = new();
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(35));
                try
                {
                    // Swaps the value of an fp query parameter and keeps its leading ? or &; for
                    // example "?fp=firefox&x=1" becomes "?fp=safari&x=1". A URL without fp is left
                    // unchanged.
                    string url = Regex.Replace(access.Configs[0].Url, @"([?&])fp=[^&#]*",
                        $"$1fp={fp}");
                    await core.Connect(url, timeout.Token, useTun);
                    output.Add($"SOCKS {fp}: OK (трафик проверен)");
                }
                catch (Exception ex)
                {
                    output.Add($"SOCKS {fp}: {ex.GetType().Name}: {ex.Message}");
                    // The tunnel's own diagnostics follow the error line.
                    output.Add(core.Diagnostics);
                }
            }
        }
        catch (Exception ex)
        {
            output.Add("FAIL " + ex.GetType().Name + ": " + ex.Message);
        }
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "diagnostic.txt"), output);
    }
}
