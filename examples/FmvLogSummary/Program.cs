// Example: prints the FMV summary of the log file named on the command line.
using TraceEventSamples;

internal static class Program
{
    private static void Main(string[] args) => FmvLogExtractor.PrintFmvSummary(args.Length > 0 ? args[0] : null);
}
