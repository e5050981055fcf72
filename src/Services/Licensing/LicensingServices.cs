/*
 * Remote licensing: floating leases and sessions on the licensing server, and the Genesis web API
 * calls for the entitlement licence, activations and seats. A lease file is written or removed only
 * after the server accepts the request.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.Genesis;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform;

namespace Unity.Licensing.Client.Services.Licensing
{
    public interface IFloatingLicensingService
    {
        Task<string> AcquireLeaseAsync();
        Task<string> RenewLeaseAsync(string leaseToken);
        Task ReturnLeaseAsync(string leaseToken);
        Task<string> GetRemoteEntitlementsAsync();
        Task<string> ActivateSessionAsync(string organization);
        Task<string> DestroySessionAsync(string sessionId);
    }

    public class FloatingLicensingService : IFloatingLicensingService
    {
        private readonly HttpClient m_Client;
        private readonly LicensingServiceConfiguration m_Configuration;
        private readonly IContextProvider m_Context;
        private readonly Infrastructure.FileSystem.FileSystem m_FileSystem = new Infrastructure.FileSystem.FileSystem();

        public FloatingLicensingService(HttpClient client, LicensingServiceConfiguration configuration, IContextProvider context)
        {
            m_Client = client;
            m_Configuration = configuration;
            m_Context = context;
        }

        private string MachineId => new MachineIdGenerator(PlatformHelper.RuntimeInfo).GetMachineId(m_Context);

        // The server answers a lease with {"token": ..., "license": <licence XML>}.
        public async Task<string> AcquireLeaseAsync() => SaveLease(await SendAsync(HttpMethod.Post, "v1/floating/leases", new { machineId = MachineId }));

        public async Task<string> RenewLeaseAsync(string leaseToken) => SaveLease(await SendAsync(HttpMethod.Put, $"v1/floating/leases/{leaseToken}", null));

        public async Task ReturnLeaseAsync(string leaseToken)
        {
            await SendAsync(HttpMethod.Delete, $"v1/floating/leases/{leaseToken}", null);
            m_FileSystem.Delete(LicensingClientPaths.BuildFloatingLicenseFilePath(leaseToken));
        }

        public Task<string> GetRemoteEntitlementsAsync() => SendAsync(HttpMethod.Get, "v1/entitlements", null);

        public Task<string> ActivateSessionAsync(string organization) => SendAsync(HttpMethod.Post, "v1/sessions", new { organization, machineId = MachineId });

        public Task<string> DestroySessionAsync(string sessionId) => SendAsync(HttpMethod.Delete, $"v1/sessions/{sessionId}", null);

        private string SaveLease(string json)
        {
            var lease = JsonNode.Parse(json);
            var token = (string)lease["token"];
            m_FileSystem.WriteAllText(LicensingClientPaths.BuildFloatingLicenseFilePath(token), (string)lease["license"]);
            return token;
        }

        private async Task<string> SendAsync(HttpMethod method, string path, object body)
        {
            var request = new HttpRequestMessage(method, m_Configuration.LicensingServiceBaseUrl + path) { Content = body == null ? null : JsonContent.Create(body) };
            return await CommonUtils.ReadSuccessContentAsync(await m_Client.SendAsync(request));
        }
    }

    public interface IGenesisLicensingService
    {
        Task UpdateLicenseAsync();
        Task<string> ActivateAllAsync();
        Task<string> DeactivateAllAsync();
        Task<string> GetSeatsAsync(string organization);
    }

    public class GenesisLicensingService : IGenesisLicensingService
    {
        private readonly GenesisClient m_Client;
        private readonly Infrastructure.FileSystem.FileSystem m_FileSystem;
        private readonly IContextProvider m_Context;

        public GenesisLicensingService(GenesisClient client, Infrastructure.FileSystem.FileSystem fileSystem, IContextProvider context)
        {
            m_Client = client;
            m_FileSystem = fileSystem;
            m_Context = context;
        }

        private string MachineId => new MachineIdGenerator(PlatformHelper.RuntimeInfo).GetMachineId(m_Context);

        public async Task UpdateLicenseAsync() =>
            m_FileSystem.WriteAllText(LicensingClientPaths.UnityEntitlementLicenseFilePath, await m_Client.GetLicenseAsync(MachineId));

        public Task<string> ActivateAllAsync() => m_Client.ActivateAsync(MachineId);

        public Task<string> DeactivateAllAsync() => m_Client.DeactivateAsync(MachineId);

        public Task<string> GetSeatsAsync(string organization) => m_Client.GetSeatsAsync(organization, MachineId);
    }
}
