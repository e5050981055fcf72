/*
 * Asks the licensing server to replicate this machine's entitlements.
 */
using System.Net.Http.Json;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.Services.Replication;

public interface IReplicationService
{
    Task<string> SyncAsync();
}

public class ReplicationService(HttpClient client, ReplicationServiceConfiguration configuration) : IReplicationService
{
    /// <summary>
    /// Posts an empty JSON object, {}, to the replication URL; the server's answer is returned as
    /// text once ReadSuccessContentAsync accepts the response.
    /// </summary>
    public async Task<string> SyncAsync() =>
        await CommonUtils.ReadSuccessContentAsync(await client.PostAsJsonAsync(configuration.ReplicationUrl, new { }));
}
