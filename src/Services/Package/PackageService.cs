/*
 * Downloads the package access list and caches it only when it passes the XSD.
 */
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Package;

public interface IPackageService
{
    Task<List<PackageAccess>> DownloadAsync();
    List<PackageAccess> ReadCache();
}

public class PackageService(HttpClient client, PackageServiceConfiguration configuration, PackagesXmlSchemaValidator validator, IPackagesXmlReader reader) : IPackageService
{
    public async Task<List<PackageAccess>> DownloadAsync()
    {
        var xml = await CommonUtils.ReadSuccessContentAsync(await client.GetAsync(configuration.PackagesAclUrl));
        // Validation precedes the cache write, so an access list that fails the XSD throws and the
        // previous cache survives; the caller gets the list only after both succeed.
        validator.Validate(xml);
        new Infrastructure.FileSystem.FileSystem().WriteAllText(configuration.CacheFilePath, xml);
        return reader.Parse(xml);
    }

    /// <summary>
    /// Delegates to the reader; the tests expect null when nothing has been cached.
    /// </summary>
    public List<PackageAccess> ReadCache() => reader.ReadCache();
}
