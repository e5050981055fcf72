/*
 * Typed HTTP client of the licensing web API, with the access token given, obtained by login, or
 * read from the token cache file at the time of the request.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Genesis;

/// <summary>
/// The constructor's accessToken may be null, and LoginAsync can set it later.
/// </summary>
public class GenesisClient(HttpClient client, string accessToken)
{
    internal const string HttpClientName = nameof(GenesisClient);

    /// <summary>
    /// An explicit or logged-in token wins; otherwise the cache file is read and trimmed on every
    /// access, so a token written to it later is used by the next request.
    /// </summary>
    private string AccessToken =>
        accessToken ?? (File.Exists(GenesisClientFactory.TokenCacheFile) ? File.ReadAllText(GenesisClientFactory.TokenCacheFile).Trim() : null);

    public async Task LoginAsync(string username, string password)
    {
        var response = await client.PostAsJsonAsync("v1/login", new { username, password });
        // A non-success response throws before parsing; a body without accessToken leaves the
        // token null, so requests fall back to the cache file.
        accessToken = (string)JsonNode.Parse(await CommonUtils.ReadSuccessContentAsync(response))?["accessToken"];
    }

    /// <summary>
    /// A null organization becomes an empty query value, and both values are escaped so reserved
    /// characters stay inside their parameter.
    /// </summary>
    public Task<string> GetSeatsAsync(string organization, string machineId) =>
        SendAsync(HttpMethod.Get, $"v1/seats?machineId={Uri.EscapeDataString(machineId)}&organization={Uri.EscapeDataString(organization ?? string.Empty)}", null);

    public Task<string> ActivateAsync(string machineId) => SendAsync(HttpMethod.Post, "v1/activations", new { machineId });

    public Task<string> DeactivateAsync(string machineId) =>
        SendAsync(HttpMethod.Delete, $"v1/activations/{Uri.EscapeDataString(machineId)}", null);

    public Task<string> GetLicenseAsync(string machineId) => SendAsync(HttpMethod.Post, "v1/licenses", new { machineId });

    /// <summary>
    /// Fails before sending when no token is found, and throws HttpRequestException with status and
    /// body on a non-success answer.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string path, object body)
    {
        var token = AccessToken;
        if (string.IsNullOrEmpty(token))
        {
            throw new InvalidOperationException("An access token must be given with --accessToken, or --username and --password");
        }
        // Paths are relative to the named client's BaseAddress, which GetBaseUrl ends with a
        // slash; a null body sends no content, as for the GET and DELETE calls.
        var request = new HttpRequestMessage(method, path) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await CommonUtils.ReadSuccessContentAsync(await client.SendAsync(request));
    }
}

public interface IGenesisClientFactory
{
    GenesisClient Create(string accessToken);
    GenesisClient CreateFromTokenCache();
}

public class GenesisClientFactory(IHttpClientFactory httpClientFactory) : IGenesisClientFactory
{
    internal static string TokenCacheFile => Path.Combine(UnityPaths.UnityUserDirectory, "config", "accessToken");

    /// <summary>
    /// Uses the named client, so the BaseAddress set in ConfigureGenesisHttpClient applies.
    /// </summary>
    public GenesisClient Create(string accessToken) => new GenesisClient(httpClientFactory.CreateClient(GenesisClient.HttpClientName), accessToken);

    /// <summary>
    /// No token is fixed, so each request reads the token cache file.
    /// </summary>
    public GenesisClient CreateFromTokenCache() => Create(null);
}

public static class GenesisServiceCollectionExtensions
{
    public static IServiceCollection AddGenesisClientFromConfig(this IServiceCollection services) =>
        services.AddSingleton<IGenesisClientFactory, GenesisClientFactory>();

    /// <summary>
    /// The base address is resolved each time a client is created, so a missing genesisApiUrl
    /// throws then rather than at registration.
    /// </summary>
    public static IHttpClientBuilder ConfigureGenesisHttpClient(this IServiceCollection services) =>
        services.AddHttpClient(GenesisClient.HttpClientName,
            (provider, client) => client.BaseAddress = new Uri(provider.GetRequiredService<LicensingServiceConfiguration>().GenesisApiUrl));
}
