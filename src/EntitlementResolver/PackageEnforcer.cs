/*
 * A package on the cached access list needs its entitlement granted; others are free to use.
 */
using Unity.Licensing.EntitlementResolver.Package.Xml;

namespace Unity.Licensing.EntitlementResolver;

public interface IPackageEnforcer
{
    bool IsPackageAllowed(string packageName);
}

public class PackageEnforcer(IPackagesXmlReader reader, IEntitlementResolverProvider resolverProvider) : IPackageEnforcer
{
    public bool IsPackageAllowed(string packageName)
    {
        var access = reader.ReadCache()?.FirstOrDefault(p => p.Name == packageName);
        return access == null || resolverProvider.Resolver.GrantedEntitlements.Any(e => e.Id == access.Entitlement);
    }
}
