using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using ElectronNET;
using ElectronNET.Runtime.Data;
using TheBrain.Sys.Logging;

namespace Norvanex.Services;

/// <summary>
/// Picks the ports ElectronNET's bridge will use, from the ports recorded at build time and
/// the ports already in use at launch.
/// </summary>
public static class ElectronPortSelector
{
    private static readonly ILogger logger =
        LogManager.GetLogger("Norvanex.Services.ElectronPortSelector");
    private static int GetPreferredPort(
        string metadataKey)
    {
        // Development builds use separate preferred ports so they can run alongside the
        // installed app. The ports are always probed afterwards.
        var value = typeof(ElectronPortSelector).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == metadataKey).Value!;
        var port = int.Parse(value, CultureInfo.InvariantCulture);
        // Isolated development builds shift the recorded port up by ten, so 8000 becomes 8010.
        return DevelopmentIsolation.IsIsolated
            ? port + 10
            : port;
    }

    /// <summary>
    /// Picks the web port before ElectronNET's constructor reads it and fixes it in the
    /// launch arguments.
    /// </summary>
    public static void SeedWebPort()
    {
        var preferredPort = GetPreferredPort("AspNetHttpPort");
        // The walk goes in steps of two past the preferred port and skips the socket port when one
        // is already set: with 8000 taken, 8002 is tried next.
        var webPort = FindFreePort(preferredPort, step: 2,
            otherPort: ElectronNetRuntime.ElectronSocketPort);
        // This must run before ElectronNET's constructor reads the port; a later write is not
        // picked up in the launch arguments.
        typeof(ElectronNetRuntime).GetProperty(nameof(ElectronNetRuntime.AspNetWebPort))!
            .SetValue(null, webPort);
        logger.Info(LogMessage.Create(
            $"Web port {webPort} (preferred {preferredPort})"));
    }

    /// <summary>
    /// Picks the socket port for a .NET-first launch, which arrives with nothing handed in.
    /// </summary>
    public static void SeedSocketPortForDotnetFirstLaunch()
    {
        // Only .NET-first launches need a socket port chosen here; other launches arrive with one.
        if (ElectronNetRuntime.StartupMethod
            is not (StartupMethod.PackagedDotnetFirst or StartupMethod.UnpackedDotnetFirst))
        {
            return;
        }

        if (ElectronNetRuntime.ElectronSocketPort is not null)
        {
            // The launch already has a socket port; leave it as handed in.
            return;
        }

        var preferredPort = GetPreferredPort("ElectronSocketPort");
        // The socket port avoids the web port, so SeedWebPort needs to have run first for that
        // check to count.
        var socketPort = FindFreePort(preferredPort, step: 1,
            otherPort: ElectronNetRuntime.AspNetWebPort);
        typeof(ElectronNetRuntime).GetProperty(nameof(ElectronNetRuntime.ElectronSocketPort))!
            .SetValue(null, socketPort);
        logger.Info(LogMessage.Create(
            $"Electron socket port {socketPort} (preferred {preferredPort}), " +
            $"web port {ElectronNetRuntime.AspNetWebPort}"));
    }

    /// <summary>
    /// The nearest port at or past the preferred one that is not the other port, is not in use,
    /// and can be bound on both loopback addresses.
    /// </summary>
    private static int FindFreePort(
        int preferredPort, int step, int? otherPort)
    {
        // This listener list is a snapshot; a port taken after it is still caught by the trial
        // bind.
        var inUse = IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveTcpListeners().Select(e => e.Port).ToHashSet();
        var port = preferredPort;
        while (port == otherPort || inUse.Contains(port) || !CanBindLoopback(port))
        {
            port += step;
        }

        return port;
    }

    /// <summary>
    /// Whether the port can be bound on the IPv4 and IPv6 loopback addresses, ignoring an
    /// address that cannot be bound at all.
    /// </summary>
    private static bool CanBindLoopback(
        int port)
    {
        foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            try
            {
                using var listener = new Socket(
                    address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // The socket is disposed at the end of each pass, so the trial bind never holds
                // the port.
                listener.Bind(new IPEndPoint(address, port));
            }
            catch (SocketException e)
                when (e.SocketErrorCode is SocketError.AddressAlreadyInUse
                    or SocketError.AccessDenied)
            {
                // Something is listening on the address, or a process is not allowed to take
                // the port instead; either way this port is not one to hand over.
                return false;
            }
            catch (SocketException)
            {
                // This address cannot be bound at all, such as IPv6 when it is switched off;
                // nothing can be listening there.
            }
        }

        // Also true when neither loopback address can be bound at all.
        return true;
    }
}
