/*
 * Describes this machine for a manual activation request.
 */
using System.Runtime.InteropServices;

namespace Unity.Licensing.EntitlementContext.SystemInfo;

public static class SystemInfoProvider
{
    public static IDictionary<string, string> GetSystemInfo()
    {
        // Each call reads the values afresh and returns a new dictionary with these six keys; the
        // processor count is written as a decimal string.
        return new Dictionary<string, string>
        {
            ["OperatingSystem"] = RuntimeInformation.OSDescription,
            ["OperatingSystemVersion"] = Environment.OSVersion.VersionString,
            ["Architecture"] = RuntimeInformation.OSArchitecture.ToString(),
            ["ProcessorCount"] = Environment.ProcessorCount.ToString(),
            ["MachineName"] = Environment.MachineName,
            ["Runtime"] = RuntimeInformation.FrameworkDescription
        };
    }
}
