/*
 * Typed HTTP client of the licensing web API (seats, activations and licence files). Requests
 * carry the access token as a bearer token: one given on the command line, one obtained by
 * logging in, or the one that the token cache file holds at the time of the request.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Genesis;

public class GenesisClient
{
    internal const string HttpClientName = nameof(GenesisClient);
    private readonly HttpClient m_Client;
    private string m_AccessToken;

    public GenesisClient(HttpClient client, string accessToken)
    {
        m_Client = client;
        m_AccessToken = accessToken;
    }

    private string AccessToken =>
        m_AccessToken ?? (File.Exists(GenesisClientFactory.TokenCacheFile) ? File.ReadAllText(GenesisClientFactory.TokenCacheFile).Trim() : null);

    public async Task LoginAsync(string username, string password)
    {
        var response = await m_Client.PostAsJsonAsync("v1/login", new { username, password });
        m_AccessToken = (string)JsonNode.Parse(await CommonUtils.ReadSuccessContentAsync(response))?["accessToken"];
    }

    public Task<string> GetSeatsAsync(string organization, string machineId) =>
        SendAsync(HttpMethod.Get, $"v1/seats?machineId={Uri.EscapeDataString(machineId)}&organization={Uri.EscapeDataString(organization ?? string.Empty)}", null);

    public Task<string> ActivateAsync(string machineId) => SendAsync(HttpMethod.Post, "v1/activations", new { machineId });

    public Task<string> DeactivateAsync(string machineId) =>
        SendAsync(HttpMethod.Delete, $"v1/activations/{Uri.EscapeDataString(machineId)}", null);

    public Task<string> GetLicenseAsync(string machineId) => SendAsync(HttpMethod.Post, "v1/licenses", new { machineId });

    private async Task<string> SendAsync(HttpMethod method, string path, object body)
    {
        var token = AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            throw new InvalidOperationException("An access token must be given with --accessToken, or --username and --password");
        }
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await CommonUtils.ReadSuccessContentAsync(await m_Client.SendAsync(request));
    }
}

public interface IGenesisClientFactory
{
    GenesisClient Create(string accessToken);
    GenesisClient CreateFromTokenCache();
}

public class GenesisClientFactory : IGenesisClientFactory
{
    internal static string TokenCacheFile => Path.Combine(UnityPaths.UnityUserDirectory, "config", "accessToken");
    private readonly IHttpClientFactory m_HttpClientFactory;

    public GenesisClientFactory(IHttpClientFactory httpClientFactory)
    {
        m_HttpClientFactory = httpClientFactory;
    }

    public GenesisClient Create(string accessToken) => new GenesisClient(m_HttpClientFactory.CreateClient(GenesisClient.HttpClientName), accessToken);

    public GenesisClient CreateFromTokenCache() => Create(null);
}

public static class GenesisServiceCollectionExtensions
{
    public static IServiceCollection AddGenesisClientFromConfig(this IServiceCollection services)
    {
        return services.AddSingleton<IGenesisClientFactory, GenesisClientFactory>();
    }

    public static IHttpClientBuilder ConfigureGenesisHttpClient(this IServiceCollection services)
    {
        return services.AddHttpClient(GenesisClient.HttpClientName,
            (provider, client) => client.BaseAddress = new Uri(provider.GetRequiredService<LicensingServiceConfiguration>().GenesisApiUrl));
    }
}
