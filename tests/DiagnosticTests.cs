namespace SolriRex;

[Collection("Control")]
public class DiagnosticTests
{
    private static async Task<string[]> Run(bool useTun)
    {
        await Diagnostic.Run(useTun);
        // Run writes its report to diagnostic.txt beside the test binary.
        return File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "diagnostic.txt"));
    }

    [Theory]
    [InlineData(false, new[] { "chrome", "safari" })]
    [InlineData(true, new[] { "chrome" })]
    public async Task ChecksEachFingerprint(bool useTun, string[] fingerprints)
    {
        string[] report = await Run(useTun);
        Assert.Equal(["API access OK (standard session refresh)", "Status=active; Ready=True; Expired=False; configs=1",
            ..fingerprints.Select(fp => $"SOCKS {fp}: OK (трафик проверен)")], report);
    }

    [Fact]
    public async Task ReportsMissingSession()
    {
        string store = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        // An empty temp folder as the data home leaves no session file to find. The old value is
        // restored afterwards.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        try { Assert.Equal("FAIL Exception: No saved session", Assert.Single(await Run(false))); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", store); }
    }
}
