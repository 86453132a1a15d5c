/*
 * Connects the IPC client to its server over TCP and hands the network stream to the base class.
 * When the options enable SSL, it first wraps the stream in an SslStream and authenticates the
 * server. Init makes the connection once and stores the resulting wrapper in the inherited
 * _streamWrapper field. SubscribeForEvent registers the local handler before sending the
 * subscription request, which names the interface by its short type name.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.IO;
using Microsoft.Extensions.Logging;

namespace IpcServiceFramework.Client
{
    /// <summary>
    /// A client that reaches its server over TCP, upgraded to SSL when the options say so.
    /// </summary>
    public class TcpIpcClient : IpcClient
    {
        private readonly TcpIpcClientOptions _tcpOptions;

        public TcpIpcClient(ILogger<TcpIpcClient> logger, TcpIpcClientOptions options, IServiceProvider serviceProvider)
            : base(logger, options, serviceProvider)
        {
            _tcpOptions = options;
        }

        /// <inheritdoc />
        public override async Task Init(CancellationToken cancellationToken)
        {
            _streamWrapper = await ConnectToServerAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected override async Task<IpcStreamWrapper> ConnectToServerAsync(CancellationToken cancellationToken)
        {
            var client = new TcpClient();
            await client.ConnectAsync(_tcpOptions.ServerIp, _tcpOptions.ServerPort).ConfigureAwait(false);
            Stream stream = client.GetStream();
            if (_tcpOptions.EnableSsl)
            {
                // With leaveInnerStreamOpen set to false, disposing the SslStream also closes the
                // network stream. The options' callback, when set, decides whether the server's
                // certificate is accepted.
                var sslStream = new SslStream(stream, false, _tcpOptions.SslValidationCallback);
                // The server identity is the host name that the server's certificate has to match.
                await sslStream.AuthenticateAsClientAsync(_tcpOptions.SslServerIdentity).ConfigureAwait(false);
                // From here on the wrapper reads and writes through the SSL layer instead of the
                // raw network stream.
                stream = sslStream;
            }

            return new IpcStreamWrapper(stream, client);
        }

        /// <inheritdoc />
        public override Task SubscribeForEvent<TInterface, T>(string eventName, Action<T> handler,
            CancellationToken cancellationToken = default)
        {
            RegisterHandler(eventName, handler);
            return InvokeAsync(IpcRequest.ForSubscription(typeof(TInterface).Name, eventName), null, cancellationToken);
        }
    }
}
