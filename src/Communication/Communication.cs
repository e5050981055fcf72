/*
 * The named-pipe server: one JSON line a message, whose messageType picks a controller, and one
 * JSON line back; it stops after the auto-shutdown delay with no client.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Unity.Licensing.Client.Communication.Controllers;

namespace Unity.Licensing.Client.Communication;

/// <summary>
/// One instance per connection, created in ApiPipeHandler.HandleAsync and passed to every
/// controller the mapper creates for it, so a handshake's client name stays visible to later
/// messages on the same pipe.
/// </summary>
public class PipeContext
{
    public string ClientName { get; set; }
}

public interface IControllerMapper
{
    ControllerBase Map(string messageType, PipeContext context);
}

/// <summary>
/// Delegates to the supplied function; a null result is treated as an unknown message type.
/// </summary>
public class ControllerMapper(Func<string, PipeContext, ControllerBase> map) : IControllerMapper
{
    public ControllerBase Map(string messageType, PipeContext context) => map(messageType, context);
}

public class ApiPipeHandler(IControllerMapper mapper)
{
    private static readonly ILog k_Log = LogManager.GetLogger(typeof(ApiPipeHandler));

    /// <summary>
    /// Reads one JSON object per line until the client closes the stream, when ReadLineAsync
    /// returns null.
    /// </summary>
    public async Task HandleAsync(Stream stream)
    {
        var context = new PipeContext();
        var reader = new StreamReader(stream);
        // AutoFlush sends each answer as soon as it is written, so the client can read it before
        // sending its next line.
        var writer = new StreamWriter(stream) { AutoFlush = true };
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            JsonObject answer;
            // A failure in parsing, mapping or handling becomes an ErrorResponse carrying the
            // message, and the loop goes on with the next line instead of dropping the connection.
            try
            {
                var message = JsonNode.Parse(line).AsObject();
                var messageType = (string)message["messageType"];
                var controller = mapper.Map(messageType, context) ?? throw new InvalidOperationException($"Unknown message type {messageType}");
                answer = await controller.HandleAsync(message);
                // The answer's type is the request type with "Request" replaced, so
                // "HandshakeRequest" becomes "HandshakeResponse"; any messageType the controller
                // set itself is overwritten.
                answer["messageType"] = messageType.Replace("Request", "Response");
            }
            catch (Exception e)
            {
                k_Log.Error($"Message failed: {e.Message}");
                answer = new JsonObject { ["messageType"] = "ErrorResponse", ["error"] = e.Message };
            }
            await writer.WriteLineAsync(answer.ToJsonString());
        }
    }
}

public interface IPipeHandlerFactory
{
    Task HandleConnectionAsync(Stream stream);
}

public class ApiPipeHandlerFactory(IServiceProvider provider) : IPipeHandlerFactory
{
    public async Task HandleConnectionAsync(Stream stream)
    {
        // A new DI scope per connection gives that connection its own scoped services, which are
        // disposed when the client leaves.
        using (var scope = provider.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<ApiPipeHandler>().HandleAsync(stream);
        }
    }
}

public interface IMultiClientPipeServerFactory
{
    Task RunServerAsync(string pipeName);
}

public class MultiClientPipeServerFactory(IPipeHandlerFactory handlerFactory, LicensingClientConfiguration configuration, Options options)
    : IMultiClientPipeServerFactory
{
    private static readonly ILog k_Log = LogManager.GetLogger(typeof(MultiClientPipeServerFactory));
    /// <summary>
    /// Shared by the accept loop and every ServeAsync; cancelling it ends the wait for the next
    /// connection and with it the server.
    /// </summary>
    private readonly CancellationTokenSource m_Shutdown = new CancellationTokenSource();
    /// <summary>
    /// Number of connections being served, changed only through Interlocked because ServeAsync
    /// calls run concurrently.
    /// </summary>
    private int m_Clients;

    public async Task RunServerAsync(string pipeName)
    {
        k_Log.Info($"Listening on pipe {pipeName}");
        // Armed before the first wait, so a server that no client ever reaches stops after the
        // delay.
        ScheduleShutdown();
        try
        {
            while (true)
            {
                // A new server instance is created for each client; MaxAllowedServerInstances lets
                // it wait while earlier instances are still serving.
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(m_Shutdown.Token);
                Interlocked.Increment(ref m_Clients);
                // An infinite CancelAfter disarms any pending shutdown timer while a client is
                // connected.
                m_Shutdown.CancelAfter(Timeout.InfiniteTimeSpan);
                // The connection is served without awaiting so the loop can accept the next client
                // at once.
                _ = ServeAsync(pipe);
            }
        }
        catch (OperationCanceledException)
        {
            k_Log.Info("No client connected, shutting down");
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        try
        {
            await handlerFactory.HandleConnectionAsync(pipe);
        }
        catch (IOException e)
        {
            k_Log.Warn($"Client left: {e.Message}");
        }
        finally
        {
            pipe.Dispose();
            // When the last client leaves the timer is armed again; with AutoShutdownMs 5000 the
            // server stops 5 seconds later unless another client connects.
            if (Interlocked.Decrement(ref m_Clients) == 0)
            {
                ScheduleShutdown();
            }
        }
    }

    private void ScheduleShutdown()
    {
        var delay = configuration.AutoShutdownMs;
        // A zero or negative delay, or DisableAutoShutdown, leaves the timer unarmed, so the
        // server never times out.
        if (delay > 0 && !options.DisableAutoShutdown)
        {
            m_Shutdown.CancelAfter(TimeSpan.FromMilliseconds(delay));
        }
    }
}
