// Stand-in for the heap-dump types of the dotnet-gcdump tool (EventPipeDotNetHeapDumper, MemoryGraph,
// GCHeapDump, DotNetHeapInfo), which no library package holds. Written here, no code copied: the
// dumper reports that it can't run, so a capture ends as a failed capture.
namespace Graphs
{
    public class MemoryGraph(int expectedSize, bool isVeryLargeGraph)
    {
        public void AllowReading() { }
    }
}

namespace Microsoft.Diagnostics.Tools.GCDump
{
    public class DotNetHeapInfo { }

    public static class EventPipeDotNetHeapDumper
    {
        public static bool DumpFromEventPipe(CancellationToken ct, int processId, string? processName, Graphs.MemoryGraph memoryGraph, TextWriter log, int timeoutSeconds, DotNetHeapInfo? dotNetInfo)
        {
            log.WriteLine("The EventPipe heap dumper of dotnet-gcdump is not part of this build; no heap dump was taken.");
            return false;
        }
    }

    public static class GCHeapDump
    {
        public static void WriteMemoryGraph(Graphs.MemoryGraph graph, string outputFileName, string toolName) =>
            throw new NotSupportedException("GCHeapDump writing is not part of this build.");
    }
}
