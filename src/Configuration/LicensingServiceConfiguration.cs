/*
 * Settings of the remote services: base URLs with the --environment suffix, the context values
 * of the configuration, and the package access list's URL and cache file.
 */
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client.Configuration;

public class LicensingServiceConfiguration(IServicesConfiguration configuration, Options options)
{
    internal const string LicensingServiceUrlKey = "licensingServiceBaseUrl";
    internal const string GenesisApiUrlKey = "genesisApiUrl";
    internal const string ClientContextKey = "clientContext";

    public string LicensingServiceBaseUrl => GetBaseUrl(LicensingServiceUrlKey);

    public string GenesisApiUrl => GetBaseUrl(GenesisApiUrlKey);

    public Dictionary<string, string> ClientContextConfiguration =>
        configuration.GetConfigurationOrDefault(ClientContextKey, new Dictionary<string, string>());

    /// <summary>
    /// Rejects a missing or empty value and makes it end in exactly one slash, then appends the
    /// environment name and a slash when one is set, so "svc//" with environment "dev" gives
    /// "svc/dev/". The trailing slash lets relative paths such as "v1/replication" be appended.
    /// </summary>
    internal string GetBaseUrl(string key)
    {
        var url = configuration.GetConfigurationOrDefault<string>(key, null);
        if (string.IsNullOrEmpty(url))
        {
            throw new InvalidDataException($"{key} is not set in {UnityPaths.ServicesConfigurationFile}");
        }
        url = url.TrimEnd('/') + "/";
        return string.IsNullOrEmpty(options.Environment) ? url : $"{url}{options.Environment}/";
    }
}

public class ReplicationServiceConfiguration(LicensingServiceConfiguration configuration)
{
    /// <summary>
    /// Relies on the base URL's trailing slash, so the path is appended after the environment
    /// segment.
    /// </summary>
    public string ReplicationUrl => configuration.LicensingServiceBaseUrl + "v1/replication";
}

public class PackageServiceConfiguration(IServicesConfiguration configuration)
{
    internal const string PackagesAclUrlKey = "packagesAclUrl";

    /// <summary>
    /// Only an absent key throws, and the environment suffix is not applied to this URL.
    /// </summary>
    public string PackagesAclUrl => configuration.GetConfigurationOrDefault<string>(PackagesAclUrlKey, null)
                                    ?? throw new InvalidDataException($"{PackagesAclUrlKey} is not set in {UnityPaths.ServicesConfigurationFile}");

    /// <summary>
    /// Fixed path under the user directory, independent of the configuration.
    /// </summary>
    public string CacheFilePath => Path.Combine(UnityPaths.UnityUserDirectory, "packages", "packages-acl.xml");
}
