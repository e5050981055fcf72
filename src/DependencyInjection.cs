/*
 * Extension methods that fill an IServiceCollection with the client's configuration, typed HTTP
 * clients, licensing services and named-pipe controllers, each returning the collection (or an
 * HTTP client builder) so a host can chain the groups it needs. Several registrations are
 * factories that run on first resolve and pull other services from the container: the context
 * provider needs LicensingServiceConfiguration, which AddFloatingLicensingService or
 * AddServiceConfiguration registers, and the licensing service needs IGenesisClientFactory and
 * IContextProvider. The HTTP clients share one shape, a retry policy wrapped around a logging
 * handler. The pipe server turns an incoming message type name into a controller built per
 * request.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using System;
using System.Net.Http;
using Unity.Licensing.Client.CommandExecutors;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Communication.Controllers;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.Client.Services.Replication;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementContext.SystemInfo;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.EntitlementResolver.Package.Xml;
using Unity.Licensing.Genesis;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client
{
    public static class DependencyInjection
    {
        public static IServiceCollection AddClientConfiguration(this IServiceCollection services)
        {
            // Build runs here, so both JSON files are read at registration time; because they are
            // added with reload on change, the resulting IConfiguration follows later edits to
            // them.
            var configuration = BuildClientConfiguration(new ConfigurationBuilder())
                .Build();

            // Registers ServicesConfiguration by type, while AddServiceConfiguration registers the
            // same interface through a factory that calls Initialize; when both run, a single
            // resolve returns whichever was registered last.
            services
                .AddSingleton<IConfiguration>(configuration)
                .AddSingleton<IServicesConfiguration, ServicesConfiguration>();
            return services;
        }

        public static IConfigurationBuilder BuildClientConfiguration(this IConfigurationBuilder configurationBuilder)
        {
            // Both files are optional, so a missing file adds no keys instead of throwing. The
            // second source overrides the first for any key present in both, so
            // ServicesConfigurationFile wins over CachedRemoteServicesConfigurationFile.
            return configurationBuilder.AddJsonFile(UnityPaths.CachedRemoteServicesConfigurationFile, true, true)
                                       .AddJsonFile(UnityPaths.ServicesConfigurationFile, true, true);
        }

        public static IServiceCollection AddGenesisClientWithLogging(this IServiceCollection services)
        {
            // The logging handler must be in the container before AddHttpMessageHandler, because
            // the handler factory resolves it from the provider whenever it builds the pipeline
            // for the builder that ConfigureGenesisHttpClient returns.
            services.AddTransient<LoggingHttpHandler<GenesisClient>>()
                    .AddGenesisClientFromConfig()
                    .ConfigureGenesisHttpClient()
                    .AddHttpMessageHandler<LoggingHttpHandler<GenesisClient>>();
            return services;
        }

        public static IServiceCollection AddCertificateStore(this IServiceCollection services)
        {
            return services.AddSingleton<ILicensePublicKeyCertificateStore, LicensePublicKeyCertificateStore>();
        }

        public static IServiceCollection AddResolverFactory(this IServiceCollection services)
        {
            return services.AddSingleton<IResolverFactory, ResolverFactory>();
        }

        public static IServiceCollection AddFloatingLicensingService(this IServiceCollection services, bool addConsoleLogger = false)
        {
            var httpClientBuilder = services
                .AddSingleton<LicensingServiceConfiguration>()
                .AddTransient<LoggingHttpHandler<FloatingLicensingService>>()
                .AddHttpClient<IFloatingLicensingService, FloatingLicensingService>(client =>
                {
                    // HttpClient.Timeout bounds the whole send, including the retry handler below,
                    // so both retries and their waits must fit inside these 10 seconds.
                    client.Timeout =
                        TimeSpan
                            .FromSeconds(10); //Explicitly setting 10 seconds timeout to avoid frame freeze when entitlement pipe server receives message.
                })
                .AddTransientHttpErrorPolicy(builder =>
                {
                    // Transient errors (HttpRequestException, 5xx, 408) get up to two retries,
                    // after 100 ms and then 1 s, so a call makes at most three attempts. The
                    // policy handler is added before the logging handler, so it sits outside it
                    // and each attempt is logged.
                    return builder.WaitAndRetryAsync(new[]
                    {
                        TimeSpan.FromMilliseconds(100),
                        TimeSpan.FromSeconds(1)
                    });
                })
                .AddHttpMessageHandler<LoggingHttpHandler<FloatingLicensingService>>();

            // The console handler is added last, which makes it the innermost handler next to the
            // network, so it also sees every retry attempt.
            if (addConsoleLogger)
            {
                services.AddTransient<HttpConsoleHandler>();
                httpClientBuilder.AddHttpMessageHandler<HttpConsoleHandler>();
            }

            return services;
        }

        public static IServiceCollection AddPackageService(this IServiceCollection services, bool addConsoleLogger = false)
        {
            var httpClientBuilder = services
                .AddSingleton<PackageServiceConfiguration>()
                .AddTransient<LoggingHttpHandler<PackageService>>()
                .AddSingleton<PackagesXmlSchemaValidator>()
                .AddSingleton<IPackagesXmlReader, PackagesXmlReader>()
                .AddHttpClient<IPackageService, PackageService>()
                .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = true })
                .AddTransientHttpErrorPolicy(builder =>
                {
                    return builder.WaitAndRetryAsync(new[]
                    {
                        TimeSpan.FromMilliseconds(100),
                        TimeSpan.FromSeconds(1)
                    });
                })
                .AddHttpMessageHandler<LoggingHttpHandler<PackageService>>();

            if (addConsoleLogger)
            {
                services.AddTransient<HttpConsoleHandler>();
                httpClientBuilder.AddHttpMessageHandler<HttpConsoleHandler>();
            }

            return services;
        }

        public static IServiceCollection AddReplicationService(this IServiceCollection services)
        {
            // The builder returned by the client registration is dropped so that this method can
            // return the collection for chaining.
            services.AddReplicationServiceClient();

            return services.AddSingleton<ReplicationServiceConfiguration>();
        }
        
        public static IHttpClientBuilder AddReplicationServiceClient(this IServiceCollection services)
        {
            // Like the other logging handlers, this one is transient, so each pipeline build
            // gets its own instance.
            return services.AddTransient<LoggingHttpHandler<ReplicationService>>()
                .AddHttpClient<IReplicationService, ReplicationService>()
                .AddHttpMessageHandler<LoggingHttpHandler<ReplicationService>>();
        }

        public static IServiceCollection AddServiceConfiguration(this IServiceCollection services)
        {
            // The factory runs on the first resolve and calls Initialize once; the container then
            // keeps that instance for the provider's lifetime.
            services.AddSingleton<IServicesConfiguration>(p =>
            {
                var configuration = new ServicesConfiguration();
                configuration.Initialize();
                return configuration;
            });

            services
                .AddSingleton<LicensingServiceConfiguration>()
                .AddSingleton<LicensingClientConfiguration>();

            return services;
        }

        public static IServiceCollection AddLicensingOrchestrator(this IServiceCollection services)
        {
            services.AddSingleton<ILicensingOrchestrator, LicensingOrchestrator>();
            return services;
        }

        public static IServiceCollection AddContextProvider(this IServiceCollection services)
        {
            // Resolved lazily: if no LicensingServiceConfiguration is registered, GetService
            // returns null and reading ClientContextConfiguration throws on the first resolve of
            // IContextProvider.
            services.AddSingleton<IContextProvider>(p => ContextProviderFactory.CreateInstance(p.GetService<LicensingServiceConfiguration>().ClientContextConfiguration));
            return services;
        }

        public static IServiceCollection AddPackageEnforcer(this IServiceCollection services)
        {
            services.AddSingleton<IPackageEnforcer, PackageEnforcer>();
            return services;
        }

        public static IServiceCollection AddEntitlementResolverProvider(this IServiceCollection services)
        {
            services.AddSingleton<IEntitlementResolverProvider, EntitlementResolverProvider>();
            return services;
        }

        public static IServiceCollection AddGenesisLicensingService(this IServiceCollection services)
        {
            // The client comes from the token cache when the service is first resolved, and it is
            // kept for the singleton's whole lifetime.
            services.AddSingleton<IGenesisLicensingService>(
                p =>
                    new GenesisLicensingService(p.GetService<IGenesisClientFactory>().CreateFromTokenCache(),
                        new Infrastructure.FileSystem.FileSystem(), p.GetService<IContextProvider>()));

            return services;
        }

        public static IServiceCollection AddMultiClientPipeServer(this IServiceCollection services)
        {
            services.AddScoped<ApiPipeHandler>();
            services.AddScoped<HandshakeController>();
            services.AddScoped<EntitlementsController>();
            services.AddScoped<AccessTokenController>();
            services.AddScoped<GetSeatsController>();
            services.AddScoped<ActivationManagementController>();
            services.AddScoped<UpdateLicenseController>();
            services.AddScoped<ReturnLicenseController>();

            // The mapper is scoped and its lambda captures that scope's provider, so controller
            // dependencies resolve within the same scope. The message type is matched
            // case-sensitively against the names below.
            services.AddScoped<IControllerMapper, ControllerMapper>(provider => new ControllerMapper(
                (messageType, pipeContext) =>
                {
                    switch (messageType)
                    {
                        case "HandshakeRequest":
                            // ActivatorUtilities creates a fresh controller on each call, taking
                            // pipeContext as an extra constructor argument and every other
                            // parameter from the provider.
                            return ActivatorUtilities.CreateInstance<HandshakeController>(provider, pipeContext);
                        case "EntitlementsRequest":
                            return ActivatorUtilities.CreateInstance<EntitlementsController>(provider, pipeContext);
                        case "AccessTokenRequest":
                            // This controller is built without the pipe context.
                            return ActivatorUtilities.CreateInstance<AccessTokenController>(provider);
                        case "GetSeatsRequest":
                            return ActivatorUtilities.CreateInstance<GetSeatsController>(provider, pipeContext);
                        case "ActivationManagementRequest":
                            return ActivatorUtilities.CreateInstance<ActivationManagementController>(provider, pipeContext);
                        case "UpdateLicenseRequest":
                            return ActivatorUtilities.CreateInstance<UpdateLicenseController>(provider, pipeContext);
                        case "ReturnLicenseRequest":
                            return ActivatorUtilities.CreateInstance<ReturnLicenseController>(provider, pipeContext);
                        case "ManualLicenseActivationRequest":
                            // Built by hand rather than through the container, so system
                            // information is gathered again for every manual activation request.
                            return new ManualLicenseActivationController(
                                new ManualLicenseActivationService(
                                new XmlLicenseActivationRequestGenerator(provider.GetService<IContextProvider>(), SystemInfoProvider.GetSystemInfo(), PlatformHelper.RuntimeInfo),
                                new XmlLicenseActivationRequestWriter(new Infrastructure.FileSystem.FileSystem(), new PlatformPermissionService(), new Infrastructure.FileSystem.XmlWriter())
                                ));
                        case "EntitlementDetailsRequest":
                            // Dependencies come from the static ServiceLocator, not from the
                            // scoped provider captured above.
                            return new EntitlementDetailsController(pipeContext, ServiceLocator.GetService<IEntitlementResolverProvider>(),
                                 ServiceLocator.GetService<IContextProvider>(), ServiceLocator.GetService<IPackageEnforcer>());
                    }

                    // An unknown message type yields null, which the caller of the mapper has to
                    // handle.
                    return null;
                }));

            // Both factories are singletons, unlike the scoped mapper and controllers above.
            services.AddSingleton<IPipeHandlerFactory, ApiPipeHandlerFactory>();
            services.AddSingleton<IMultiClientPipeServerFactory, MultiClientPipeServerFactory>();
            return services;
        }
    }
}
