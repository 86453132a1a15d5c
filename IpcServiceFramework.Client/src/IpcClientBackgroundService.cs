/*
 * Runs an IPC client as a hosted background service. On start it blocks until the client's Init
 * completes, then hands back the client's receive loop as the service's running task. Disposing
 * the service disposes the client before the base service and then logs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IpcServiceFramework.Client
{
    /// <inheritdoc />
    public sealed class IpcClientBackgroundService : BackgroundService
    {
        private readonly IIpcClient _client;
        private readonly ILogger<IpcClientBackgroundService> _logger;

        /// <summary>
        /// Creates a new instance of the background service.
        /// </summary>
        public IpcClientBackgroundService(IIpcClient client, ILogger<IpcClientBackgroundService> logger)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Task.WaitAll blocks the start thread until Init finishes, and an Init failure is
            // thrown as an AggregateException before the loop ever runs.
            Task.WaitAll(_client.Init(stoppingToken));

            // WhenAll over one task only wraps it, so the service runs until the client loop stops
            // on cancellation or a read error.
            return Task.WhenAll(_client.ExecuteAsync(stoppingToken));
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            _client.Dispose();
            base.Dispose();
            _logger.LogInformation("IPC background service disposed.");
        }
    }
}
