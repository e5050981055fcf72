/*
 * Settings of the remote services: base URLs from the services configuration, each with the
 * --environment suffix when one is given, the context values that the configuration adds, and the
 * package access list's URL and cache file. A missing URL names its key and the file to set it in.
 */
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration;

public class LicensingServiceConfiguration
{
    internal const string LicensingServiceUrlKey = "licensingServiceBaseUrl";
    internal const string GenesisApiUrlKey = "genesisApiUrl";
    internal const string ClientContextKey = "clientContext";

    private readonly IServicesConfiguration m_Configuration;
    private readonly Options m_Options;

    public LicensingServiceConfiguration(IServicesConfiguration configuration, Options options)
    {
        m_Configuration = configuration;
        m_Options = options;
    }

    public string LicensingServiceBaseUrl => GetBaseUrl(LicensingServiceUrlKey);

    public string GenesisApiUrl => GetBaseUrl(GenesisApiUrlKey);

    public Dictionary<string, string> ClientContextConfiguration =>
        m_Configuration.GetConfigurationOrDefault(ClientContextKey, new Dictionary<string, string>());

    internal string GetBaseUrl(string key)
    {
        var url = m_Configuration.GetConfigurationOrDefault<string>(key, null);
        if (string.IsNullOrEmpty(url))
        {
            throw new InvalidDataException($"{key} is not set in {UnityPaths.ServicesConfigurationFile}");
        }
        url = url.TrimEnd('/') + "/";
        return string.IsNullOrEmpty(m_Options.Environment) ? url : $"{url}{m_Options.Environment}/";
    }
}

public class ReplicationServiceConfiguration(LicensingServiceConfiguration configuration)
{
    public string ReplicationUrl => configuration.LicensingServiceBaseUrl + "v1/replication";
}

public class PackageServiceConfiguration
{
    internal const string PackagesAclUrlKey = "packagesAclUrl";

    private readonly IServicesConfiguration m_Configuration;

    public PackageServiceConfiguration(IServicesConfiguration configuration)
    {
        m_Configuration = configuration;
    }

    public string PackagesAclUrl => m_Configuration.GetConfigurationOrDefault<string>(PackagesAclUrlKey, null)
                                    ?? throw new InvalidDataException($"{PackagesAclUrlKey} is not set in {UnityPaths.ServicesConfigurationFile}");

    public string CacheFilePath => Path.Combine(UnityPaths.UnityUserDirectory, "packages", "packages-acl.xml");
}
