/*
 * Supplies the Windows implementations of the platform services: the user profile folder, the OS
 * description and architecture, and the process list read through WMI. It also reports the package
 * family name when the app runs as an MSIX package.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using CalraRex.Scanner.Core.Platform;

namespace CalraRex.Scanner.Windows;

public static class WindowsPlatform
{
    public static PlatformServices Create() => new(
        new KnownFolders(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)),
        new SystemInfoProvider(), new WmiProcessProvider());

    private sealed class SystemInfoProvider : ISystemInfoProvider
    {
        public SystemInfo Get() => new(RuntimeInformation.OSDescription, Environment.Is64BitOperatingSystem);
    }

    private sealed class WmiProcessProvider : IProcessProvider
    {
        public IReadOnlyList<ProcessInfo> List()
        {
            var list = new List<ProcessInfo>();
            // WMI can return ExecutablePath and CommandLine as null for processes the current user
            // can't inspect, which is why both stay nullable.
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, Name, ExecutablePath, CommandLine FROM Win32_Process");
            using var results = searcher.Get();
            foreach (ManagementBaseObject o in results)
                using (o)
                    list.Add(new ProcessInfo(Convert.ToInt32(o["ProcessId"]), o["Name"] as string ?? "",
                        o["ExecutablePath"] as string, o["CommandLine"] as string));
            return list;
        }
    }
}

public static class PackageInfo
{
    private const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint length, StringBuilder? name);

    /// <summary>La Package Family Name de MSIX, o null si no va en paquete.</summary>
    public static string? CurrentFamilyName()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The first call, with length 0 and no buffer, asks only for the required length, which
        // includes the terminating null.
        uint length = 0;
        if (GetCurrentPackageFamilyName(ref length, null) == AppModelErrorNoPackage) return null;
        var name = new StringBuilder((int)length);
        // Any result from the sizing call other than no-package leads here, and this call returns
        // null unless it succeeds.
        return GetCurrentPackageFamilyName(ref length, name) == 0 ? name.ToString() : null;
    }
}
