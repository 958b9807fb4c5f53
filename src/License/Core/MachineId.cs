using System.Runtime.Versioning;
using Microsoft.Win32;

namespace License.Core;

/// <summary>
/// Identifies the current Windows machine. The Machine GUID is a stable value generated at
/// Windows install time and stored in the registry; it is read-only here and is never modified.
/// </summary>
public static class MachineId
{
    [SupportedOSPlatform("windows")]
    public static string Get()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same key a 64-bit one
        // does.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // A missing key or a missing value both give null here and end in the exception below.
        var guid = cryptography?.GetValue("MachineGuid")?.ToString();
        if (guid is null)
            throw new InvalidOperationException("MachineGuid not found in registry.");
        return guid;
    }
}
