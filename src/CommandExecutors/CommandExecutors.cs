/*
 * One executor a command group, and the handler that prints HTTP traffic with --debug.
 */
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Genesis;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.CommandExecutors;

/// <summary>
/// Prints one line before each request with the method and URI, and one after with the numeric and
/// named status, for example "&lt; 404 NotFound"; a request that throws prints no status line
/// because the exception leaves before it is written.
/// </summary>
public class HttpConsoleHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Console.WriteLine($"> {request.Method} {request.RequestUri}");
        var response = await base.SendAsync(request, cancellationToken);
        Console.WriteLine($"< {(int)response.StatusCode} {response.StatusCode}");
        return response;
    }
}

/// <summary>
/// Each executor gets the whole parsed Options and reads only the flags of its own command group.
/// </summary>
public interface ICommandExecutor
{
    Task ExecuteAsync(Options options);
}

public class ContextCommandExecutor(IContextProvider context) : ICommandExecutor
{
    public Task ExecuteAsync(Options options)
    {
        // Writes one "key: value" line per context entry, in the dictionary's enumeration order;
        // an empty context prints nothing.
        foreach (var pair in context)
        {
            Console.WriteLine($"{pair.Key}: {pair.Value}");
        }
        return Task.CompletedTask;
    }
}

public class EntitlementsCommandExecutor(IEntitlementResolverProvider resolverProvider) : ICommandExecutor
{
    public Task ExecuteAsync(Options options)
    {
        var resolver = resolverProvider.Resolver;
        // The full view uses the resolver's list as it is, while the granted-only view copies the
        // granted entries into a list so Count can be read below. Reason is null exactly for
        // granted entries, so each line ends in "granted" for them and in the refusal reason for
        // the rest.
        var entitlements = options.ShowAllEntitlements ? resolver.Entitlements : resolver.GrantedEntitlements.ToList();
        foreach (var e in entitlements)
        {
            Console.WriteLine($"{e.Id} owner: {e.Owner} start: {e.StartDate:u} expires: {e.ExpirationDate:u} file: {e.File} {e.Reason ?? "granted"}");
        }
        // The "none granted" line appears only in the granted-only view; the full view with no
        // entitlements prints nothing at all.
        if (!options.ShowAllEntitlements && entitlements.Count == 0)
        {
            Console.WriteLine("No entitlement is granted to the current user");
        }
        // Files that could not be read are listed after the entitlements, one line each, in both
        // views.
        resolver.Errors.ForEach(error => Console.WriteLine($"Not a licence: {error}"));
        return Task.CompletedTask;
    }
}

public class SyncEntitlementsCommandExecutor(IReplicationService replicationService) : ICommandExecutor
{
    /// <summary>
    /// Prints whatever text the replication sync returns.
    /// </summary>
    public async Task ExecuteAsync(Options options) => Console.WriteLine(await replicationService.SyncAsync());
}

public class LicensingCommandExecutor(IFloatingLicensingService service) : ICommandExecutor
{
    /// <summary>
    /// Each requested action runs in this fixed order, and several may be combined in one call; a
    /// call that throws skips every action after it.
    /// </summary>
    public async Task ExecuteAsync(Options options)
    {
        if (options.AcquireLicense)
        {
            Console.WriteLine($"Lease acquired: {await service.AcquireLeaseAsync()}");
        }
        // RenewLease and ReturnLease carry the lease token, so a null value means that action was
        // not asked for.
        if (options.RenewLease != null)
        {
            Console.WriteLine($"Lease renewed: {await service.RenewLeaseAsync(options.RenewLease)}");
        }
        if (options.ReturnLease != null)
        {
            await service.ReturnLeaseAsync(options.ReturnLease);
            Console.WriteLine("Lease returned");
        }
        if (options.ShowRemoteEntitlements)
        {
            Console.WriteLine(await service.GetRemoteEntitlementsAsync());
        }
        if (options.ActivateSession)
        {
            Console.WriteLine(await service.ActivateSessionAsync(options.Organization));
        }
        if (options.DestroySession)
        {
            Console.WriteLine(await service.DestroySessionAsync(options.SessionId));
        }
    }
}

public class GenesisLicensingCommandExecutor(IGenesisClientFactory clientFactory, IContextProvider context) : ICommandExecutor
{
    public async Task ExecuteAsync(Options options)
    {
        // Setting exactly one of username and password is rejected; both or neither pass.
        if ((options.Username == null) != (options.Password == null))
        {
            throw new ArgumentException("--username and --password must be given together");
        }
        // A given access token wins over login, which runs only when no token was passed and
        // credentials were; with neither, the client falls back to the token cache file at request
        // time.
        var client = clientFactory.Create(options.AccessToken);
        if (options.AccessToken == null && options.Username != null)
        {
            await client.LoginAsync(options.Username, options.Password);
        }
        // The service is built here rather than injected so that it uses this client with the
        // chosen token.
        var service = new GenesisLicensingService(client, new Infrastructure.FileSystem.FileSystem(), context);
        if (options.UpdateLicense)
        {
            await service.UpdateLicenseAsync();
            Console.WriteLine($"Licence written to {LicensingClientPaths.UnityEntitlementLicenseFilePath}");
        }
        if (options.ActivateAll)
        {
            Console.WriteLine(await service.ActivateAllAsync());
        }
        if (options.DeactivateAll)
        {
            Console.WriteLine(await service.DeactivateAllAsync());
        }
        if (options.ShowSeats)
        {
            Console.WriteLine(await service.GetSeatsAsync(options.Organization));
        }
    }
}

public class PackageCommandExecutor(IPackageService service) : ICommandExecutor
{
    public async Task ExecuteAsync(Options options)
    {
        // Download runs before show, so asking for both shows the list read after the download.
        if (options.PackagesDownloadACL)
        {
            Console.WriteLine($"Package access list downloaded: {(await service.DownloadAsync()).Count} packages");
        }
        if (options.PackagesShowACL)
        {
            var packages = service.ReadCache();
            // A null result prints the "not downloaded" message; otherwise each entry prints as
            // "name: entitlement", one per line.
            Console.WriteLine(packages == null ? "No package access list has been downloaded" : string.Join(Environment.NewLine, packages.Select(p => $"{p.Name}: {p.Entitlement}")));
        }
    }
}

public class LicenseActivationCommandExecutor(IContextProvider context) : ICommandExecutor
{
    public Task ExecuteAsync(Options options)
    {
        // Builds a fresh activation service from concrete file system, permission and XML writer
        // objects on each run, with this machine's system and runtime info for the request.
        var service = new ManualLicenseActivationService(
            new XmlLicenseActivationRequestGenerator(context, SystemInfoProvider.GetSystemInfo(), PlatformHelper.RuntimeInfo),
            new XmlLicenseActivationRequestWriter(new Infrastructure.FileSystem.FileSystem(), new PlatformPermissionService(), new Infrastructure.FileSystem.XmlWriter()));
        // Prints what GenerateRequestFile returns for the given folder, product name and version.
        Console.WriteLine(service.GenerateRequestFile(options.ActivationFolderPath, options.ActivationProductName, options.ActivationProductVersion));
        return Task.CompletedTask;
    }
}
