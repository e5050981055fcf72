/*
 * Downloads the package access list, checks it against the shipped XSD and only then replaces the
 * cached copy that PackageEnforcer reads.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Package
{
    public interface IPackageService
    {
        Task<List<PackageAccess>> DownloadAsync();
        List<PackageAccess> ReadCache();
    }

    public class PackageService : IPackageService
    {
        private readonly HttpClient m_Client;
        private readonly PackageServiceConfiguration m_Configuration;
        private readonly PackagesXmlSchemaValidator m_Validator;
        private readonly IPackagesXmlReader m_Reader;

        public PackageService(HttpClient client, PackageServiceConfiguration configuration, PackagesXmlSchemaValidator validator, IPackagesXmlReader reader)
        {
            m_Client = client;
            m_Configuration = configuration;
            m_Validator = validator;
            m_Reader = reader;
        }

        public async Task<List<PackageAccess>> DownloadAsync()
        {
            var xml = await CommonUtils.ReadSuccessContentAsync(await m_Client.GetAsync(m_Configuration.PackagesAclUrl));
            m_Validator.Validate(xml);
            new Infrastructure.FileSystem.FileSystem().WriteAllText(m_Configuration.CacheFilePath, xml);
            return m_Reader.Parse(xml);
        }

        public List<PackageAccess> ReadCache() => m_Reader.ReadCache();
    }
}
