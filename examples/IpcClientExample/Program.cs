/*
 * Runs an IPC server with one IGreeter service on a TCP port in the same process. It reaches the
 * server through a TcpIpcClient built by a generic host, and starting the host also starts its
 * hosted service. The client invokes a plain method and an async method, subscribes to an event,
 * triggers it through the service and waits at most ten seconds for it.
 */
using System;
using System.Threading.Tasks;
using IpcServiceFramework.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// The server (a stand-in) with a small service, on a free loopback port.
using var server = new IpcServer.IpcServer();
server.Register<IGreeter>(new Greeter(server)).ListenTcp();

// A generic host that runs the client's read loop.
var builder = Host.CreateApplicationBuilder();
builder.Logging.ClearProviders();
builder.Services.AddSingleton(new TcpIpcClientOptions { ServerPort = server.Port });
builder.Services.AddSingleton<IIpcClient, TcpIpcClient>();
builder.Services.AddHostedService<IpcClientBackgroundService>();
using var host = builder.Build();
await host.StartAsync();

var client = host.Services.GetRequiredService<IIpcClient>();
Console.WriteLine(await client.InvokeAsync<IGreeter, string>(g => g.Greet("world"), null));
// Greet has run once by this point, so the count printed is 1.
Console.WriteLine($"Greetings so far: {await client.InvokeAsync<IGreeter, int>(g => g.CountAsync(), null)}");

var announced = new TaskCompletionSource<string>();
// SetResult can complete the source only once, so a second Announced event would make it throw.
await client.SubscribeForEvent<IGreeter, string>("Announced", announced.SetResult);
await client.InvokeAsync<IGreeter>(g => g.AnnounceAsync("the server is up"), null);
Console.WriteLine($"Event received: {await announced.Task.WaitAsync(TimeSpan.FromSeconds(10))}");

await host.StopAsync();

public interface IGreeter
{
    string Greet(string name);

    Task<int> CountAsync();

    Task AnnounceAsync(string text);
}

public sealed class Greeter(IpcServer.IpcServer server) : IGreeter
{
    private int greetings;

    public string Greet(string name) => $"Hello, {name}! (greeting {++greetings})";

    public Task<int> CountAsync() => Task.FromResult(greetings);

    public Task AnnounceAsync(string text) => server.PublishAsync("Announced", text);
}
