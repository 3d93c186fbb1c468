namespace Deku.Services;

/// <summary>Managed heap diagnostics: periodic memory statistics in the log and on-demand .gcdump captures.</summary>
public interface IMemoryDiagnosticsService
{
    bool IsCapturing { get; }
    void StartPeriodicStatsLogging();
    Task<string> CaptureGCDumpAsync(string outputDirectory);
}
