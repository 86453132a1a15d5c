/*
 * Runs an IIpcClient inside a generic host against an in-process IpcServer that serves a shared
 * Calculator through ICalculator. StartTcpClient or StartClient registers the options, the client
 * and IpcClientBackgroundService, starts the host and resolves the client. Each started host is
 * kept so Dispose can stop it before the server goes away. The tests cover the invoke overloads,
 * immediate calls, named pipes, events, faults, sending types by name and SSL, checking both the
 * results and what Calculator recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework;
using IpcServiceFramework.Client;
using IpcServiceFramework.Constants;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.Data.Exceptions;
using IpcServiceFramework.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Program.Tests.Ipc;

/// <summary>
/// Service contract registered on the server, covering sync and async, void and value-returning,
/// generic, throwing and delaying methods.
/// </summary>
public interface ICalculator
{
    int Add(int a, int b);
    Task<int> AddAsync(int a, int b);
    void Remember(string value);
    Task RememberAsync(string value);
    T Echo<T>(T value);
    void Fail(string message);
    Task WaitAsync(int milliseconds);
}

/// <summary>
/// A record compares by value, so echoed or published readings can be checked with Assert.Equal
/// after a serialization round trip.
/// </summary>
public sealed record Reading(string Sensor, double Value);

/// <summary>
/// Runs the client in a generic host, as the example does, against the server stand-in.
/// </summary>
public sealed class IpcClientTests : IDisposable
{
    /// <summary>
    /// The same instance is registered on the server, so tests can inspect Remembered after remote
    /// calls.
    /// </summary>
    private readonly Calculator calculator = new();
    private readonly List<IHost> hosts = new();
    /// <summary>
    /// Not readonly because the SSL test replaces the server with one that holds a certificate.
    /// </summary>
    private IpcServer.IpcServer server;

    public IpcClientTests()
    {
        server = new IpcServer.IpcServer().Register<ICalculator>(calculator);
    }

    public void Dispose()
    {
        // Hosts are stopped and disposed before the server, so clients shut down while their
        // server is still running.
        hosts.ForEach(h => { h.StopAsync().Wait(); h.Dispose(); });
        server.Dispose();
    }

    private async Task<IIpcClient> StartClient<TClient>(IpcClientOptions options) where TClient : class, IIpcClient
    {
        // The options are registered under their runtime type, such as TcpIpcClientOptions, rather
        // than the declared IpcClientOptions type.
        var host = new HostBuilder().ConfigureServices(services => services.AddLogging()
            .AddSingleton(options.GetType(), options)
            .AddSingleton<IIpcClient, TClient>()
            .AddHostedService<IpcClientBackgroundService>()).Build();
        // The host is tracked before StartAsync, so Dispose still cleans it up if starting throws.
        hosts.Add(host);
        await host.StartAsync();
        return host.Services.GetRequiredService<IIpcClient>();
    }

    private Task<IIpcClient> StartTcpClient(Action<TcpIpcClientOptions>? configure = null)
    {
        // The port comes from the server's TCP listener, and configure runs afterwards so a test
        // can change any option.
        var options = new TcpIpcClientOptions { ServerPort = server.ListenTcp().Port };
        configure?.Invoke(options);
        return StartClient<TcpIpcClient>(options);
    }

    /// <summary>
    /// Parameters are objects, so a test can send a value such as a long while ParameterTypes still
    /// declares two ints.
    /// </summary>
    private static IpcRequest AddRequest(object a, object b) => new()
    {
        Id = Guid.NewGuid(), ServiceName = nameof(ICalculator), MethodName = nameof(ICalculator.Add),
        Parameters = new[] { a, b }, ParameterTypes = new[] { typeof(int), typeof(int) },
    };

    [Fact]
    public async Task EveryInvokeOverloadCallsTheServerOverTcp()
    {
        var client = await StartTcpClient();
        var request = AddRequest(20, 22);

        // The second argument alternates between null and 5, so both forms are exercised.
        await client.InvokeAsync<ICalculator>(c => c.Remember("a"), null);
        await client.InvokeAsync<ICalculator>(c => c.RememberAsync("b"), 5);
        Assert.Equal(3, await client.InvokeAsync<ICalculator, int>(c => c.Add(1, 2), null));
        Assert.Equal(7, await client.InvokeAsync<ICalculator, int>(c => c.AddAsync(3, 4), 5));
        Assert.Equal(42, await client.InvokeAsync<int>(request, null));
        // The request object is reused, so it gets a fresh Id before each send and no two sends
        // share an Id.
        request.Id = Guid.NewGuid();
        Assert.Equal(42, await client.InvokeAsync<ICalculator, int>(request, null));
        request.Id = Guid.NewGuid();
        await client.InvokeAsync(request, null);
        // Only the Remember calls record anything, in call order.
        Assert.Equal(new[] { "a", "b" }, calculator.Remembered);
    }

    [Fact]
    public async Task AClientConnectsOverANamedPipe()
    {
        // A unique pipe name keeps concurrent test runs from colliding.
        var pipeName = "ipc-tests-" + Guid.NewGuid().ToString("N");
        server.ListenNamedPipe(pipeName);

        var client = await StartClient<NamedPipeIpcClient>(new NamedPipeIpcClientOptions { PipeName = pipeName });

        Assert.Equal(5, await client.InvokeAsync<ICalculator, int>(c => c.Add(2, 3), null));
        Assert.Equal(9, await client.InvokeImmediateAsync<ICalculator, int>(c => c.Add(4, 5), null));
    }

    [Fact]
    public async Task ImmediateCallsUseAConnectionOfTheirOwnThroughTheStreamTranslator()
    {
        var translated = 0;
        // The translator returns the stream unchanged and only counts how often it is applied.
        var client = await StartTcpClient(o => o.StreamTranslator = stream => { translated++; return stream; });

        await client.InvokeImmediateAsync<ICalculator>(c => c.Remember("now"), null);
        Assert.Equal(11, await client.InvokeImmediateAsync<ICalculator, int>(c => c.Add(5, 6), null));
        Assert.Equal(13, await client.InvokeImmediateAsync<ICalculator, int>(AddRequest(6, 7), null));
        // Three immediate calls give a count of three, checked before the fourth, faulting call.
        Assert.Equal(3, translated);
        Assert.Equal(new[] { "now" }, calculator.Remembered);
        var fault = await Assert.ThrowsAsync<IpcFaultException>(() => client.InvokeImmediateAsync<ICalculator>(c => c.Fail("boom"), null));
        // The server-side exception message reaches the client as the fault message, with
        // InternalServerError.
        Assert.Equal((IpcStatus.InternalServerError, "boom"), (fault.Status, fault.Message));
    }

    [Fact]
    public async Task EventsReachEachKindOfHandler()
    {
        var client = await StartTcpClient();
        // Each TaskCompletionSource captures the first payload of its event.
        var typed = new TaskCompletionSource<int>();
        var text = new TaskCompletionSource<string>();
        var any = new TaskCompletionSource<object>();
        var price = new TaskCompletionSource<decimal>();
        await client.SubscribeForEvent<ICalculator, int>("Counted", typed.SetResult);
        await client.SubscribeForEvent<ICalculator, string>("Said", text.SetResult);
        await client.SubscribeForEvent<ICalculator, object>("Measured", any.SetResult);
        await client.SubscribeForEvent<ICalculator, decimal>("Priced", price.SetResult);

        await server.PublishAsync("Counted", 5);
        await server.PublishAsync("Said", "hello");
        await server.PublishAsync("Measured", new Reading("t1", 21.5));
        // A double is published to a handler typed for decimal, and the test expects 9.5m.
        await server.PublishAsync("Priced", 9.5);

        // The 10-second bound makes a lost event fail the test instead of hanging it.
        Assert.Equal(5, await typed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("hello", await text.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(new Reading("t1", 21.5), await any.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(9.5m, await price.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // A normal call after the events shows the client still works.
        Assert.Equal(8, await client.InvokeAsync<ICalculator, int>(c => c.Add(4, 4), null));
    }

    [Fact]
    public async Task FailuresAndMissingResponsesThrowIpcFaultException()
    {
        // With this ConnectionTimeout, a 3000 ms server wait is expected to fail, while a 1500 ms
        // wait passed with 5 succeeds.
        var client = await StartTcpClient(o => o.ConnectionTimeout = 1);

        var failed = await Assert.ThrowsAsync<IpcFaultException>(() => client.InvokeAsync<ICalculator>(c => c.Fail("broken"), null));
        var late = await Assert.ThrowsAsync<IpcFaultException>(() => client.InvokeAsync<ICalculator>(c => c.WaitAsync(3000), null));
        await client.InvokeAsync<ICalculator>(c => c.WaitAsync(1500), 5);
        var unknown = await Assert.ThrowsAsync<IpcFaultException>(() => client.InvokeAsync(new IpcRequest { Id = Guid.NewGuid(), ServiceName = "Nobody", MethodName = "Call" }, null));
        // 5,000,000,000 exceeds int.MaxValue (2,147,483,647), so it cannot match the declared int
        // parameter and the server answers BadRequest.
        var overflow = await Assert.ThrowsAsync<IpcFaultException>(() => client.InvokeAsync(AddRequest(5_000_000_000L, 1), null));

        Assert.Equal((IpcStatus.InternalServerError, "broken"), (failed.Status, failed.Message));
        Assert.Equal(IpcStatus.Unknown, late.Status);
        Assert.Equal(IpcStatus.BadRequest, unknown.Status);
        Assert.Equal(IpcStatus.BadRequest, overflow.Status);
        // The client still answers normally after every kind of fault.
        Assert.Equal(2, await client.InvokeAsync<ICalculator, int>(c => c.Add(1, 1), null));
    }

    [Fact]
    public async Task TypesCanBeSentByName()
    {
        var serializer = new RecordingSerializer();
        var client = await StartTcpClient(o => { o.UseSimpleTypeNameAssemblyFormatHandling = true; o.Serializer = serializer; });

        Assert.Equal(new Reading("t2", 1), await client.InvokeAsync<ICalculator, Reading>(c => c.Echo(new Reading("t2", 1)), null));
        var sent = Assert.Single(serializer.Requests);
        // With simple type names enabled, ParameterTypes is null and ParameterTypesByName carries
        // Reading's full name.
        Assert.Null(sent.ParameterTypes);
        Assert.Equal(typeof(Reading).FullName, Assert.Single(sent.ParameterTypesByName).ParameterType);
    }

    [Fact]
    public async Task TheConnectionCanBeUpgradedToSsl()
    {
        // The self-signed certificate is valid from one day back to one day ahead, then reloaded
        // from a PFX export so the server gets it with its private key.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        // The server is swapped before StartTcpClient, which reads the port of the new listener.
        server.Dispose();
        server = new IpcServer.IpcServer(certificate).Register<ICalculator>(calculator);
        var seen = new List<string>();

        var client = await StartTcpClient(o =>
        {
            o.EnableSsl = true;
            o.SslServerIdentity = "localhost";
            // Each handshake records the thumbprint and accepts the self-signed certificate.
            o.SslValidationCallback = (_, cert, _, _) => { seen.Add(cert!.GetCertHashString()); return true; };
        });

        Assert.Equal(12, await client.InvokeAsync<ICalculator, int>(c => c.Add(6, 6), null));
        // Builds 26 strings of 200,000 characters each, 'a' through 'z', sent concurrently;
        // WhenAll keeps input order for the comparison.
        var texts = Enumerable.Range(0, 26).Select(i => new string((char)('a' + i), 200_000)).ToArray();
        var echoes = await Task.WhenAll(texts.Select(t => Task.Run(() => client.InvokeAsync<ICalculator, string>(c => c.Echo(t), null))));
        Assert.Equal(texts, echoes);
        Assert.Equal(13, await client.InvokeImmediateAsync<ICalculator, int>(c => c.Add(6, 7), null));
        // Two handshakes are expected: one for the shared connection and one for the immediate
        // call. The 26 concurrent calls add none.
        Assert.Equal(new[] { certificate.GetCertHashString(), certificate.GetCertHashString() }, seen);
    }

    /// <summary>
    /// Wraps the default serializer and records each IpcRequest before serializing it.
    /// </summary>
    private sealed class RecordingSerializer : IIpcMessageSerializer
    {
        private readonly DefaultIpcMessageSerializer inner = new();

        public List<IpcRequest> Requests { get; } = new();

        public byte[] Serialize(object message)
        {
            if (message is IpcRequest request)
                Requests.Add(request);
            return inner.Serialize(message);
        }

        /// <summary>
        /// Deserialization passes straight through to the default serializer.
        /// </summary>
        public object Deserialize(byte[] binary, Type type) => inner.Deserialize(binary, type);
    }

    private sealed class Calculator : ICalculator
    {
        public List<string> Remembered { get; } = new();
        public int Add(int a, int b) => a + b;
        public Task<int> AddAsync(int a, int b) => Task.FromResult(a + b);
        public void Remember(string value) => Remembered.Add(value);
        public Task RememberAsync(string value) { Remembered.Add(value); return Task.CompletedTask; }
        public T Echo<T>(T value) => value;
        /// <summary>
        /// The tests expect this exception's message to arrive as an IpcFaultException with
        /// InternalServerError.
        /// </summary>
        public void Fail(string message) => throw new InvalidOperationException(message);
        /// <summary>
        /// Delays the reply so the timeout test can run past the client's limit.
        /// </summary>
        public Task WaitAsync(int milliseconds) => Task.Delay(milliseconds);
    }
}
