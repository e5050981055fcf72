/*
 * The context of user, host, OS and machine bindings of this machine, plus the values that the
 * services configuration adds.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using log4net;

namespace Unity.Licensing.EntitlementContext;

public interface IContextProvider : IReadOnlyDictionary<string, string>
{
}

public class ContextProvider : Dictionary<string, string>, IContextProvider
{
}

public static class ContextProviderFactory
{
    /// <summary>
    /// Read, trimmed, as machine binding 1 when present; otherwise the host name is used.
    /// </summary>
    private const string k_MachineIdFile = "/etc/machine-id";
    private static readonly ILog k_Log = LogManager.GetLogger(typeof(ContextProviderFactory));

    public static IContextProvider CreateInstance(IDictionary<string, string> clientContextConfiguration)
    {
        // Built-in keys are set first so that configuration values with the same names replace
        // them.
        var context = new ContextProvider
        {
            ["User.Name"] = Environment.UserName,
            ["Host.Name"] = Environment.MachineName,
            ["OS.Name"] = RuntimeInformation.OSDescription,
            ["Legacy.MachineBinding1"] = File.Exists(k_MachineIdFile) ? File.ReadAllText(k_MachineIdFile).Trim() : Environment.MachineName,
            ["Legacy.MachineBinding2"] = GetMacAddress()
        };
        // A configured "Host.Name", for example, replaces the machine name read above, while new
        // keys are simply added.
        foreach (var pair in clientContextConfiguration)
        {
            context[pair.Key] = pair.Value;
        }
        k_Log.Debug($"Context created with {context.Count} values");
        return context;
    }

    /// <summary>
    /// Returns the first non-loopback interface whose physical address is not empty, as hex digits
    /// without separators, in the order NetworkInterface reports, or an empty string when there is
    /// none.
    /// </summary>
    private static string GetMacAddress()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(n => n.GetPhysicalAddress().ToString())
            .FirstOrDefault(a => a.Length > 0) ?? string.Empty;
    }
}
