/*
 * Floating leases and sessions, and the web API calls for the licence, activations and seats. A
 * lease file is written or removed only after the server accepts.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Genesis;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.Licensing;

public interface IFloatingLicensingService
{
    Task<string> AcquireLeaseAsync();
    Task<string> RenewLeaseAsync(string leaseToken);
    Task ReturnLeaseAsync(string leaseToken);
    Task<string> GetRemoteEntitlementsAsync();
    Task<string> ActivateSessionAsync(string organization);
    Task<string> DestroySessionAsync(string sessionId);
}

public class FloatingLicensingService(HttpClient client, LicensingServiceConfiguration configuration, IContextProvider context) : IFloatingLicensingService
{
    /// <summary>
    /// Not injected: each service instance makes its own FileSystem for lease files.
    /// </summary>
    private readonly Infrastructure.FileSystem.FileSystem m_FileSystem = new Infrastructure.FileSystem.FileSystem();

    /// <summary>
    /// Recomputed from the context on every read, so each request carries the current machine id.
    /// </summary>
    private string MachineId => new MachineIdGenerator(PlatformHelper.RuntimeInfo).GetMachineId(context);

    // The server answers a lease with {"token": ..., "license": <licence XML>}.
    public async Task<string> AcquireLeaseAsync() => SaveLease(await SendAsync(HttpMethod.Post, "v1/floating/leases", new { machineId = MachineId }));

    /// <summary>
    /// Renewal sends no body and saves the answer like an acquire; the returned token, and so the
    /// file path, come from the response, not from leaseToken.
    /// </summary>
    public async Task<string> RenewLeaseAsync(string leaseToken) => SaveLease(await SendAsync(HttpMethod.Put, $"v1/floating/leases/{leaseToken}", null));

    public async Task ReturnLeaseAsync(string leaseToken)
    {
        // The server call comes first: if it throws, the local lease file is kept.
        await SendAsync(HttpMethod.Delete, $"v1/floating/leases/{leaseToken}", null);
        m_FileSystem.Delete(LicensingClientPaths.BuildFloatingLicenseFilePath(leaseToken));
    }

    public Task<string> GetRemoteEntitlementsAsync() => SendAsync(HttpMethod.Get, "v1/entitlements", null);

    public Task<string> ActivateSessionAsync(string organization) => SendAsync(HttpMethod.Post, "v1/sessions", new { organization, machineId = MachineId });

    public Task<string> DestroySessionAsync(string sessionId) => SendAsync(HttpMethod.Delete, $"v1/sessions/{sessionId}", null);

    private string SaveLease(string json)
    {
        // The lease file path is derived from the returned token and holds only the licence field;
        // writing creates its folder.
        var lease = JsonNode.Parse(json);
        var token = (string)lease["token"];
        m_FileSystem.WriteAllText(LicensingClientPaths.BuildFloatingLicenseFilePath(token), (string)lease["license"]);
        return token;
    }

    private async Task<string> SendAsync(HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, configuration.LicensingServiceBaseUrl + path) { Content = body == null ? null : JsonContent.Create(body) };
        // A refused status surfaces as an exception here (the tests expect HttpRequestException
        // for 403), so SaveLease never runs and no lease file is written.
        return await CommonUtils.ReadSuccessContentAsync(await client.SendAsync(request));
    }
}

public interface IGenesisLicensingService
{
    Task UpdateLicenseAsync();
    Task<string> ActivateAllAsync();
    Task<string> DeactivateAllAsync();
    Task<string> GetSeatsAsync(string organization);
}

public class GenesisLicensingService(GenesisClient client, Infrastructure.FileSystem.FileSystem fileSystem, IContextProvider context) : IGenesisLicensingService
{
    /// <summary>
    /// Recomputed on every read from the context and the shared runtime information.
    /// </summary>
    private string MachineId => new MachineIdGenerator(PlatformHelper.RuntimeInfo).GetMachineId(context);

    /// <summary>
    /// The licence is fetched before the write, so a failed fetch leaves the existing entitlement
    /// licence file untouched.
    /// </summary>
    public async Task UpdateLicenseAsync() =>
        fileSystem.WriteAllText(LicensingClientPaths.UnityEntitlementLicenseFilePath, await client.GetLicenseAsync(MachineId));

    public Task<string> ActivateAllAsync() => client.ActivateAsync(MachineId);

    public Task<string> DeactivateAllAsync() => client.DeactivateAsync(MachineId);

    public Task<string> GetSeatsAsync(string organization) => client.GetSeatsAsync(organization, MachineId);
}
