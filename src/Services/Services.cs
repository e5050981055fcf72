/*
 * The HTTP logging handler, the static service locator, and the orchestrator that loads the
 * licences at start and updates the entitlement licence on a timer.
 */
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.EntitlementResolver;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// T serves only to name the logger, so each client's requests are logged under its own type.
/// </summary>
public class LoggingHttpHandler<T> : DelegatingHandler
{
    private static readonly ILog k_Log = LogManager.GetLogger(typeof(T));

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        k_Log.Info($"{request.Method} {request.RequestUri}");
        var response = await base.SendAsync(request, cancellationToken);
        k_Log.Info($"{request.Method} {request.RequestUri}: {(int)response.StatusCode} {response.StatusCode}");
        return response;
    }
}

public static class ServiceLocator
{
    /// <summary>
    /// Null until Initialize runs; GetService returns null, not an exception, for an unregistered
    /// type.
    /// </summary>
    private static IServiceProvider s_Provider;

    public static void Initialize(IServiceProvider provider) => s_Provider = provider;

    public static T GetService<T>() => s_Provider.GetService<T>();
}

public interface ILicensingOrchestrator
{
    void Start();
}

public class LicensingOrchestrator : ILicensingOrchestrator
{
    private static readonly ILog k_Log = LogManager.GetLogger(typeof(LicensingOrchestrator));
    private readonly IEntitlementResolverProvider m_ResolverProvider;
    private readonly IGenesisLicensingService m_LicensingService;
    private readonly LicensingClientConfiguration m_Configuration;
    private Timer m_Timer;

    public LicensingOrchestrator(IEntitlementResolverProvider resolverProvider, IGenesisLicensingService licensingService,
        LicensingClientConfiguration configuration)
    {
        m_ResolverProvider = resolverProvider;
        m_LicensingService = licensingService;
        m_Configuration = configuration;
    }

    public void Start()
    {
        // Loaded synchronously before the timer exists, so entitlements are available at start; an
        // exception here escapes Start and no timer is created.
        m_ResolverProvider.Reload();
        var interval = m_Configuration.LicenseUpdateIntervalMinutes;
        // Due time equals period, so the first update comes one interval after Start, not at once;
        // the field keeps the timer referenced.
        m_Timer = new Timer(_ => UpdateLicenseAsync().Wait(), null, interval, interval);
    }

    internal async Task UpdateLicenseAsync()
    {
        try
        {
            await m_LicensingService.UpdateLicenseAsync();
            // Reload runs only after a successful update; on failure just the message is logged
            // and the resolver is not reloaded.
            m_ResolverProvider.Reload();
            k_Log.Info("Entitlement licence updated");
        }
        catch (Exception e)
        {
            k_Log.Error($"Entitlement licence update failed: {e.Message}");
        }
    }
}
