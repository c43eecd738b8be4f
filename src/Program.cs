namespace SolriRex;

internal static class Program
{
    /// <summary>
    /// "--tun" anywhere in args turns on tun mode. All other arguments are ignored.
    /// </summary>
    private static Task Main(string[] args) => Diagnostic.Run(useTun: args.Contains("--tun"));
}
