/*
 * The controllers of the pipe messages, each answering one request with a JSON object.
 */
using System.Text.Json.Nodes;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Genesis;

namespace Unity.Licensing.Client.Communication.Controllers;

/// <summary>
/// Each controller gets the parsed request object and returns the body of the answer;
/// ApiPipeHandler adds messageType and turns any exception into an ErrorResponse.
/// </summary>
public abstract class ControllerBase
{
    public abstract Task<JsonObject> HandleAsync(JsonObject message);
}

public class HandshakeController(PipeContext context) : ControllerBase
{
    public override Task<JsonObject> HandleAsync(JsonObject message)
    {
        // Stores the client name on this connection's PipeContext; a missing clientName stores
        // null.
        context.ClientName = (string)message["clientName"];
        // Answers with the version of the assembly that holds this controller.
        return Task.FromResult(new JsonObject { ["version"] = typeof(HandshakeController).Assembly.GetName().Version.ToString() });
    }
}

public class EntitlementsController(PipeContext context, IEntitlementResolverProvider resolverProvider) : ControllerBase
{
    public override Task<JsonObject> HandleAsync(JsonObject message)
    {
        var granted = new JsonObject();
        // Each requested id maps to true when some granted entitlement has that id; repeated ids
        // share one key, and a missing entitlementIds makes the request fail.
        foreach (var id in message["entitlementIds"].AsArray().Select(i => (string)i))
        {
            // The resolver is loaded on first use and reused until Reload.
            granted[id] = resolverProvider.Resolver.GrantedEntitlements.Any(e => e.Id == id);
        }
        return Task.FromResult(new JsonObject { ["entitlements"] = granted });
    }
}

public class AccessTokenController : ControllerBase
{
    public override Task<JsonObject> HandleAsync(JsonObject message)
    {
        // The token goes to the cache file that GenesisClient reads on each request made without
        // an explicit token, so later requests from any connection use it.
        new Infrastructure.FileSystem.FileSystem().WriteAllText(GenesisClientFactory.TokenCacheFile, (string)message["accessToken"]);
        return Task.FromResult(new JsonObject());
    }
}

public class GetSeatsController(PipeContext context, IGenesisLicensingService service) : ControllerBase
{
    public override async Task<JsonObject> HandleAsync(JsonObject message) =>
        new JsonObject { ["seats"] = await service.GetSeatsAsync((string)message["organization"]) };
}

public class ActivationManagementController(PipeContext context, IGenesisLicensingService service) : ControllerBase
{
    /// <summary>
    /// Only the action "deactivate" deactivates; any other value, or none, activates.
    /// </summary>
    public override async Task<JsonObject> HandleAsync(JsonObject message) =>
        new JsonObject { ["result"] = (string)message["action"] == "deactivate" ? await service.DeactivateAllAsync() : await service.ActivateAllAsync() };
}

public class UpdateLicenseController(PipeContext context, IGenesisLicensingService service, IEntitlementResolverProvider resolverProvider) : ControllerBase
{
    public override async Task<JsonObject> HandleAsync(JsonObject message)
    {
        await service.UpdateLicenseAsync();
        // The resolver caches what it read, so without Reload later entitlement requests would not
        // see the new licence file.
        resolverProvider.Reload();
        return new JsonObject();
    }
}

public class ReturnLicenseController(PipeContext context, IFloatingLicensingService service) : ControllerBase
{
    public override async Task<JsonObject> HandleAsync(JsonObject message)
    {
        await service.ReturnLeaseAsync((string)message["leaseToken"]);
        return new JsonObject();
    }
}

public class ManualLicenseActivationController(ManualLicenseActivationService service) : ControllerBase
{
    public override Task<JsonObject> HandleAsync(JsonObject message) => Task.FromResult(new JsonObject
    {
        ["filePath"] = service.GenerateRequestFile((string)message["folderPath"], (string)message["productName"], (string)message["productVersion"])
    });
}

public class EntitlementDetailsController(PipeContext context, IEntitlementResolverProvider resolverProvider, IContextProvider contextProvider,
    IPackageEnforcer packageEnforcer) : ControllerBase
{
    public override Task<JsonObject> HandleAsync(JsonObject message)
    {
        var id = (string)message["entitlementId"];
        // Unlike EntitlementsController, this lists every entitlement with the id, granted or not,
        // each with its reason; an unknown id gives an empty array.
        var details = new JsonArray(resolverProvider.Resolver.Entitlements.Where(e => e.Id == id).Select(e => (JsonNode)new JsonObject
        {
            ["owner"] = e.Owner, ["startDate"] = e.StartDate, ["expirationDate"] = e.ExpirationDate, ["file"] = e.File, ["granted"] = e.Granted, ["reason"] = e.Reason
        }).ToArray());
        // The context is copied entry by entry as string nodes, and packageAllowed is false when
        // packageName is missing or not a JSON value; otherwise the enforcer decides.
        return Task.FromResult(new JsonObject
        {
            ["entitlements"] = details,
            ["context"] = new JsonObject(contextProvider.Select(p => new KeyValuePair<string, JsonNode>(p.Key, p.Value))),
            ["packageAllowed"] = message["packageName"] is JsonValue name && packageEnforcer.IsPackageAllowed((string)name)
        });
    }
}
