/*
 * Asks the licensing server to replicate this machine's entitlements and returns its answer.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Replication
{
    public interface IReplicationService
    {
        Task<string> SyncAsync();
    }

    public class ReplicationService : IReplicationService
    {
        private readonly HttpClient m_Client;
        private readonly ReplicationServiceConfiguration m_Configuration;

        public ReplicationService(HttpClient client, ReplicationServiceConfiguration configuration)
        {
            m_Client = client;
            m_Configuration = configuration;
        }

        public async Task<string> SyncAsync() =>
            await CommonUtils.ReadSuccessContentAsync(await m_Client.PostAsJsonAsync(m_Configuration.ReplicationUrl, new { }));
    }
}
