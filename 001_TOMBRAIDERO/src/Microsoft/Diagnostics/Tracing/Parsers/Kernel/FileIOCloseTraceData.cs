namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    /// <summary>
    /// Empty type with only a public parameterless constructor; holds no data.
    /// </summary>
    internal class FileIOCloseTraceData { public FileIOCloseTraceData() { } }
}
