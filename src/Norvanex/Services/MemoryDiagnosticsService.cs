/*
 * Captures a managed heap graph of the current process over EventPipe and writes it as a .gcdump
 * file. It also logs process and GC memory figures before each capture and, optionally, on a
 * ten-minute timer. An interlocked flag lets only one capture run at a time. The dump runs on a
 * pool thread, and every failure path logs and returns null rather than throwing. Dispose stops
 * only the stats timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Deku.Services;
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Diagnostics.Tools.GCDump;
using TheBrain.Sys.Logging;

#nullable disable

namespace Norvanex.Services;

/// <summary>
/// On-demand .NET GC heap diagnostics. Captures a managed .gcdump of this process through
/// EventPipe, which can then be opened in Visual Studio's Memory Usage tool (or dotnet-gcdump
/// report) to see what is retaining memory.
/// </summary>
public class MemoryDiagnosticsService : IMemoryDiagnosticsService, IDisposable
{
   private static readonly ILogger logger = LogManager.GetLogger("Norvanex.MemoryDiagnosticsService");

   private const int CAPTURE_TIMEOUT_SECONDS = 120;
   private static readonly TimeSpan STATS_LOG_INTERVAL = TimeSpan.FromMinutes(10);

   /// <summary>
   /// Zero when idle and one while a capture holds it; only CaptureGCDumpAsync changes it, through
   /// interlocked calls, and IsCapturing reads it.
   /// </summary>
   private int _captureInProgress;
   private Timer _statsTimer;

   public bool IsCapturing => _captureInProgress != 0;

   public void StartPeriodicStatsLogging()
   {
      // A second call does nothing, so at most one timer exists; its first tick comes one interval
      // after start, not immediately.
      if (_statsTimer != null)
         return;
      _statsTimer = new Timer(
         _ => LogMemoryStats("periodic"),
         null,
         STATS_LOG_INTERVAL,
         STATS_LOG_INTERVAL);
   }

   public async Task<string> CaptureGCDumpAsync(string outputDirectory)
   {
      // Atomically claims the flag. A caller that loses returns before the try block, so the
      // finally below never clears a flag held by the capture that is still running.
      if (Interlocked.CompareExchange(ref _captureInProgress, 1, 0) != 0)
      {
         logger.Warn(LogMessage.Create("GCDump capture requested while another capture is already running - ignored."));
         return null;
      }

      try
      {
         LogMemoryStats("pre-capture");

         int pid = Environment.ProcessId;
         Directory.CreateDirectory(outputDirectory);
         string outputPath = Path.Combine(
            outputDirectory,
            $"WelreLio-{DateTime.Now:yyyyMMdd-HHmmss}-{pid}.gcdump");

         Stopwatch stopwatch = Stopwatch.StartNew();

         // The heap dump over EventPipe runs synchronously, so it is moved off the caller's thread.
         bool captured = await Task.Run(() =>
         {
            Graphs.MemoryGraph memoryGraph = new Graphs.MemoryGraph(50000, false);
            DotNetHeapInfo heapInfo = new DotNetHeapInfo();

            using StringWriter dumperLog = new StringWriter();
            bool success = EventPipeDotNetHeapDumper.DumpFromEventPipe(
               CancellationToken.None,
               pid,
               null,               // processName - not needed when pid is given
               memoryGraph,
               dumperLog,
               CAPTURE_TIMEOUT_SECONDS,
               heapInfo);

            if (!success)
            {
               logger.Error(LogMessage.Create($"GCDump capture failed. Dumper log: {dumperLog}"));
               return false;
            }

            memoryGraph.AllowReading();
            GCHeapDump.WriteMemoryGraph(memoryGraph, outputPath, "WelreLio");
            return true;
         });

         if (!captured)
            return null;

         logger.Info(LogMessage.Create(
            $"GCDump written to '{outputPath}' ({new FileInfo(outputPath).Length / (1024 * 1024)} MB) " +
            $"in {stopwatch.Elapsed.TotalSeconds:n1}s."));

         return outputPath;
      }
      catch (Exception ex)
      {
         logger.Error(LogMessage.Create($"GCDump capture failed. Exception: {ex}"));
         return null;
      }
      finally
      {
         Interlocked.Exchange(ref _captureInProgress, 0);
      }
   }

   private static void LogMemoryStats(string reason)
   {
      // Errors are only logged as warnings, because this runs from a timer callback and before
      // captures and must not abort either.
      try
      {
         GCMemoryInfo gcInfo = GC.GetGCMemoryInfo();
         using Process process = Process.GetCurrentProcess();
         logger.Info(LogMessage.Create(
            $"Memory stats ({reason}): working set {process.WorkingSet64 / (1024 * 1024)} MB, " +
            $"private {process.PrivateMemorySize64 / (1024 * 1024)} MB, " +
            $"GC heap {GC.GetTotalMemory(false) / (1024 * 1024)} MB, " +
            $"GC committed {gcInfo.TotalCommittedBytes / (1024 * 1024)} MB, " +
            $"gen0/1/2 collections {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}"));
      }
      catch (Exception ex)
      {
         logger.Warn(LogMessage.Create("Failed to log memory stats: " + ex.Message));
      }
   }

   public void Dispose()
   {
      _statsTimer?.Dispose();
      _statsTimer = null;
   }
}
