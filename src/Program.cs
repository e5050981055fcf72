/*
 * Entry point: runs the selected command, or else the licensing orchestrator and the pipe server.
 */
using CommandLine;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.CommandExecutors;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Platform.FileSystem;

namespace Unity.Licensing.Client;

public static class Program
{
    private static readonly ILog k_Log = LogManager.GetLogger(typeof(Program));

    public static int Main(string[] args)
    {
        // Parser.Default prints its own help and error text, and only the exit code is chosen
        // here: 0 when every error is a help or version request (e.g. --help), 1 otherwise.
        var result = Parser.Default.ParseArguments<Options>(args);
        if (result is not Parsed<Options> parsed)
        {
            return result.Errors.All(e => e is HelpRequestedError || e is VersionRequestedError) ? 0 : 1;
        }
        var options = parsed.Value;
        // Logging is set up only after a successful parse and before any service runs, so failures
        // from RunAsync reach the log file.
        ConfigureLogging(options.DebugMode);
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so the message printed below is the real one.
            RunAsync(options).GetAwaiter().GetResult();
            return 0;
        }
        catch (Exception e)
        {
            k_Log.Error(e);
            Console.Error.WriteLine($"Error: {e.Message}");
            return 1;
        }
    }

    private static void ConfigureLogging(bool debug)
    {
        var layout = new PatternLayout("%date %-5level %logger - %message%newline");
        // The log goes to logs/Unity.Licensing.Client.log in the Unity user directory;
        // ActivateOptions applies the file setting before the appender is used.
        var file = new FileAppender { File = Path.Combine(UnityPaths.UnityUserDirectory, "logs", "Unity.Licensing.Client.log"), Layout = layout };
        file.ActivateOptions();
        var repository = (Hierarchy)LogManager.GetRepository(typeof(Program).Assembly);
        // Debug mode adds a console appender beside the file, and the next line lowers the root
        // level to Debug.
        BasicConfigurator.Configure(repository, debug ? new IAppender[] { file, new ConsoleAppender { Layout = layout } } : new IAppender[] { file });
        repository.Root.Level = debug ? Level.Debug : Level.Info;
    }

    private static async Task RunAsync(Options options)
    {
        var services = new ServiceCollection()
            .AddSingleton(options)
            .AddClientConfiguration()
            .AddServiceConfiguration()
            .AddCertificateStore()
            .AddResolverFactory()
            .AddEntitlementResolverProvider()
            .AddContextProvider()
            .AddPackageEnforcer()
            .AddFloatingLicensingService(options.DebugMode)
            .AddPackageService(options.DebugMode)
            .AddReplicationService()
            .AddGenesisClientWithLogging()
            .AddGenesisLicensingService()
            .AddLicensingOrchestrator()
            .AddMultiClientPipeServer();
        var provider = services.BuildServiceProvider();
        // Set before any executor or the orchestrator is created, so code resolving through
        // ServiceLocator sees this container.
        ServiceLocator.Initialize(provider);

        // The first set flag wins in this order: with both ShowContext and SyncEntitlements set,
        // only ContextCommandExecutor runs.
        var executor = options.ShowContext ? typeof(ContextCommandExecutor)
            : options.ShowEntitlements || options.ShowAllEntitlements ? typeof(EntitlementsCommandExecutor)
            : options.SyncEntitlements ? typeof(SyncEntitlementsCommandExecutor)
            : options.ExecuteLicensingCommand ? typeof(LicensingCommandExecutor)
            : options.ExecuteGenesisLicensingCommand ? typeof(GenesisLicensingCommandExecutor)
            : options.ExecutePackageCommand ? typeof(PackageCommandExecutor)
            : options.ExecuteLicenseActivationCommand ? typeof(LicenseActivationCommandExecutor)
            : null;
        if (executor != null)
        {
            // ActivatorUtilities fills the executor's constructor from the container without the
            // executor type itself being registered.
            await ((ICommandExecutor)ActivatorUtilities.CreateInstance(provider, executor)).ExecuteAsync(options);
            return;
        }
        // With no command flag the client becomes long-running: the orchestrator loads licences
        // and starts its timer, then the pipe server runs until it returns.
        provider.GetRequiredService<ILicensingOrchestrator>().Start();
        await provider.GetRequiredService<IMultiClientPipeServerFactory>().RunServerAsync(options.NamedPipe);
    }
}
