/*
 * Decides whether a package may be used: a package on the cached access list needs its
 * entitlement granted, and a package that the list does not name is free to use.
 */
using System.Linq;
using Unity.Licensing.EntitlementResolver.Package.Xml;

namespace Unity.Licensing.EntitlementResolver
{
    public interface IPackageEnforcer
    {
        bool IsPackageAllowed(string packageName);
    }

    public class PackageEnforcer : IPackageEnforcer
    {
        private readonly IPackagesXmlReader m_Reader;
        private readonly IEntitlementResolverProvider m_ResolverProvider;

        public PackageEnforcer(IPackagesXmlReader reader, IEntitlementResolverProvider resolverProvider)
        {
            m_Reader = reader;
            m_ResolverProvider = resolverProvider;
        }

        public bool IsPackageAllowed(string packageName)
        {
            var access = m_Reader.ReadCache()?.FirstOrDefault(p => p.Name == packageName);
            return access == null || m_ResolverProvider.Resolver.GrantedEntitlements.Any(e => e.Id == access.Entitlement);
        }
    }
}
