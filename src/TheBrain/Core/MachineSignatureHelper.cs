using System.Security.Cryptography;
using System.Text;

namespace TheBrain.Core;

/// <summary>A stable signature of this machine: a hash of its name, user and OS, the same on every start.</summary>
public static class MachineSignatureHelper
{
    public static string GetMachineSignature() =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}")))[..32];
}
