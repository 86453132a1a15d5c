/*
 * Connects the IPC client to its server through a duplex named pipe on the local machine and wraps
 * the pipe for the base class's request and event handling. Init opens the connection once and
 * stores the wrapper in the inherited _streamWrapper field. SubscribeForEvent registers a local
 * handler and then sends a subscription request through the same client.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.IO;
using Microsoft.Extensions.Logging;

namespace IpcServiceFramework.Client
{
    /// <summary>
    /// A client that reaches its server over a named pipe on this machine.
    /// </summary>
    public class NamedPipeIpcClient : IpcClient
    {
        /// <summary>
        /// Kept as the derived options type so that the pipe name can be read; the base class
        /// receives the same object.
        /// </summary>
        private readonly NamedPipeIpcClientOptions _pipeOptions;

        public NamedPipeIpcClient(ILogger<NamedPipeIpcClient> logger, NamedPipeIpcClientOptions options, IServiceProvider serviceProvider)
            : base(logger, options, serviceProvider)
        {
            _pipeOptions = options;
        }

        /// <inheritdoc />
        public override async Task Init(CancellationToken cancellationToken)
        {
            _streamWrapper = await ConnectToServerAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override async Task<IpcStreamWrapper> ConnectToServerAsync(CancellationToken cancellationToken)
        {
            // The server name "." means the local machine, and PipeOptions.Asynchronous lets the
            // awaited pipe I/O run without blocking a thread.
            var pipe = new NamedPipeClientStream(".", _pipeOptions.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // ConnectAsync with only a token has no timeout: it waits until a server opens the
            // pipe or the token is cancelled.
            await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return new IpcStreamWrapper(pipe);
        }

        /// <inheritdoc />
        public override Task SubscribeForEvent<TInterface, T>(string eventName, Action<T> handler,
            CancellationToken cancellationToken = default)
        {
            RegisterHandler(eventName, handler);
            // The interface is named by its short type name, without its namespace.
            return InvokeAsync(IpcRequest.ForSubscription(typeof(TInterface).Name, eventName), null, cancellationToken);
        }
    }
}
