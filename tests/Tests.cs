/*
 * One test a job, through the services as the container builds them; HTTP answered by a refusing handler.
 */
using System.Net;
using System.Xml.Schema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Configuration;
using Unity.Licensing.Client.Services.LicenseActivation;
using Unity.Licensing.Client.Services.Licensing;
using Unity.Licensing.Client.Services.Package;
using Unity.Licensing.EntitlementContext;
using Unity.Licensing.EntitlementResolver;
using Unity.Licensing.Genesis;
using Unity.Licensing.Platform;
using Unity.Licensing.Platform.FileSystem;
using Xunit;

namespace Unity.Licensing.Client.Tests;

public class Tests
{
    private readonly ServiceProvider m_Provider;
    private readonly Refuser m_Refuser = new Refuser();

    public Tests()
    {
        // Points the per-user Unity directory at a fresh temp folder, since on Linux
        // LocalApplicationData follows XDG_DATA_HOME; xUnit builds a new instance, and so a new
        // folder, for each test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        // The configuration file must exist before the container is built; it supplies the URLs
        // and the client context the tests read.
        new Infrastructure.FileSystem.FileSystem().WriteAllText(UnityPaths.ServicesConfigurationFile,
            "{\"licensingServiceBaseUrl\":\"http://localhost\",\"genesisApiUrl\":\"http://localhost\",\"packagesAclUrl\":\"http://localhost/p.xml\",\"licenseUpdateMaxIntervalMinutes\":3,\"clientContext\":{\"Site\":\"test\"}}");
        // A partial container: services not registered here are built by hand in the tests.
        m_Provider = new ServiceCollection().AddSingleton(new Options()).AddServiceConfiguration().AddContextProvider()
            .AddPackageService().AddMultiClientPipeServer().BuildServiceProvider();
    }

    [Fact]
    public void ContextAndIntervalComeFromTheServicesConfiguration()
    {
        Assert.Equal("test", m_Provider.GetRequiredService<IContextProvider>()["Site"]);
        Assert.Equal(1440, m_Provider.GetRequiredService<LicensingClientConfiguration>().LicenseUpdateIntervalMinutes.TotalMinutes);
    }

    [Fact]
    public void UnsignedLicenceIsNotGrantedAndBrokenFileIsReported()
    {
        var unsigned = Path.GetTempFileName();
        File.WriteAllText(unsigned, "<License><Entitlement id=\"a\"/></License>");
        // One path is missing and one holds an unsigned licence: the unsigned entitlement is
        // listed with a reason but not granted, and the missing file becomes one error prefixed
        // with its name.
        var resolver = new ResolverFactory(new LicensePublicKeyCertificateStore()).Create(new[] { "missing.xml", unsigned });
        Assert.Equal("the licence is not signed", Assert.Single(resolver.Entitlements).Reason);
        Assert.Empty(resolver.GrantedEntitlements);
        Assert.StartsWith("missing.xml: ", Assert.Single(resolver.Errors));
    }

    [Fact]
    public async Task RefusedRequestsWriteNothingAndNoTokenSendsNothing()
    {
        // Refuser answers 403, so acquiring a lease throws before anything is written and the
        // licence folder is never created.
        var floating = new FloatingLicensingService(new HttpClient(m_Refuser), m_Provider.GetRequiredService<LicensingServiceConfiguration>(), null);
        await Assert.ThrowsAsync<HttpRequestException>(() => floating.AcquireLeaseAsync());
        Assert.False(Directory.Exists(Path.GetDirectoryName(LicensingClientPaths.UnityEntitlementLicenseFilePath)));
        var genesis = new GenesisClient(new HttpClient(m_Refuser) { BaseAddress = new Uri("http://localhost") }, null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => genesis.ActivateAsync("id"));
        // A Count of 1 shows the Genesis activation threw before reaching the handler; only the
        // lease request was sent.
        Assert.Equal(1, m_Refuser.Count);
    }

    [Fact]
    public async Task InvalidAccessListKeepsTheCache()
    {
        // With status OK the body reaches the validator; <packages><x/></packages> is expected to
        // fail the XSD, so nothing is cached and ReadCache returns null.
        m_Refuser.Status = HttpStatusCode.OK;
        // The HttpClient is passed explicitly; the other constructor arguments come from the
        // container.
        var service = ActivatorUtilities.CreateInstance<PackageService>(m_Provider, new HttpClient(m_Refuser));
        await Assert.ThrowsAsync<XmlSchemaValidationException>(() => service.DownloadAsync());
        Assert.Null(service.ReadCache());
    }

    [Fact]
    public void ActivationRequestIsWrittenOnlyToWritableFolders()
    {
        var service = new ManualLicenseActivationService(
            new XmlLicenseActivationRequestGenerator(m_Provider.GetRequiredService<IContextProvider>(), new Dictionary<string, string>(), PlatformHelper.RuntimeInfo),
            new XmlLicenseActivationRequestWriter(new Infrastructure.FileSystem.FileSystem(), new PlatformPermissionService(), new Infrastructure.FileSystem.XmlWriter()));
        // The temp folder is writable, so Hub.alf is written there and its XML carries the product
        // name.
        Assert.Contains("<ProductName>Hub</ProductName>", File.ReadAllText(service.GenerateRequestFile(Path.GetTempPath(), "Hub", "1")));
        // A folder that does not exist fails the write probe, which throws
        // UnauthorizedAccessException.
        Assert.Throws<UnauthorizedAccessException>(() => service.GenerateRequestFile("/missing", "Hub", "1"));
    }

    [Fact]
    public async Task PipeAnswersErrorsAndKeepsTheConnection()
    {
        var stream = new MemoryStream();
        // Three newline-separated messages: an unknown type, invalid JSON and a handshake.
        stream.Write("{\"messageType\":\"Nope\"}\nnot json\n{\"messageType\":\"HandshakeRequest\"}\n"u8);
        stream.Position = 0;
        await m_Provider.CreateScope().ServiceProvider.GetRequiredService<ApiPipeHandler>().HandleAsync(stream);
        // Replies are appended after the input in the same stream, so entries 0 to 2 are the input
        // lines and 3 to 5 the replies, one per message in order, showing errors are answered
        // without closing the connection.
        var answers = System.Text.Encoding.UTF8.GetString(stream.ToArray()).Split('\n');
        Assert.Contains("ErrorResponse", answers[3]);
        Assert.Contains("ErrorResponse", answers[4]);
        Assert.Contains("HandshakeResponse", answers[5]);
    }

    [Fact]
    public void HttpPipelinesAreRebuiltAfterTheirLifetime()
    {
        var factory = new ServiceCollection().AddSingleton(new Options()).AddServiceConfiguration().AddGenesisClientWithLogging().AddFloatingLicensingService().AddPackageService()
            .ConfigureAll<HttpClientFactoryOptions>(o => o.HandlerLifetime = TimeSpan.FromSeconds(1)).BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // Clients are created, then again after 1.5 s, past the 1 s handler lifetime, so each
        // named pipeline must be rebuilt; the test passes if no creation throws.
        foreach (var wait in new[] { 0, 1500 })
        {
            Thread.Sleep(wait);
            foreach (var name in new[] { nameof(GenesisClient), nameof(IFloatingLicensingService), nameof(IPackageService) })
                factory.CreateClient(name);
        }
    }

    private class Refuser : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request that reaches the handler.
        /// </summary>
        public int Count;
        /// <summary>
        /// Forbidden by default so requests are refused; a test sets OK to let the body through.
        /// </summary>
        public HttpStatusCode Status = HttpStatusCode.Forbidden;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Count++;
            // Every answer carries the same packages XML, whatever the request.
            return Task.FromResult(new HttpResponseMessage(Status) { Content = new StringContent("<packages><x/></packages>") });
        }
    }
}
