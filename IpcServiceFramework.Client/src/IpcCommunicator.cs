using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework.Client;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.Interfaces;
using Microsoft.Extensions.Logging;

namespace IpcServiceFramework
{
    /// <summary>
    /// The common part of an IPC peer: its options, and the responses that its read loop has filed by request id.
    /// </summary>
    /// <typeparam name="T">The kind of service that the peer talks to.</typeparam>
    public abstract class IpcCommunicator<T>
    {
        protected readonly ILogger _logger;
        protected readonly IpcCommunicatorOptions _options;

        /// <summary>
        /// Responses read from the stream, by the id of their request, until their caller takes them.
        /// </summary>
        protected readonly ConcurrentDictionary<Guid, IpcResponse> _responseDict = new ConcurrentDictionary<Guid, IpcResponse>();

        protected IpcCommunicator(ILogger logger, IpcCommunicatorOptions options, IServiceProvider serviceProvider)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options ?? throw new ArgumentNullException(nameof(options));
        }

        /// <summary>
        /// The read loop: reads the records that arrive on the stream until it is cancelled.
        /// </summary>
        public abstract Task ExecuteAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Waits for the response to a request.
        /// </summary>
        /// <param name="timeoutSeconds">How long to wait; the client's ConnectionTimeout when null.</param>
        /// <returns>The response, or null when none came in time.</returns>
        protected async Task<IpcResponse> GetResponseAsync(Guid id, int? timeoutSeconds, CancellationToken cancellationToken)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds ?? ((IpcClientOptions)_options).ConnectionTimeout);
            IpcResponse response;
            while (!_responseDict.TryRemove(id, out response))
            {
                if (DateTime.UtcNow >= deadline)
                {
                    return null;
                }

                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
            }

            return response;
        }
    }

    public class IpcCommunicatorOptions
    {
        public IIpcMessageSerializer Serializer { get; set; } = new DefaultIpcMessageSerializer();

        public IValueConverter ValueConverter { get; set; } = new DefaultValueConverter();

        /// <summary>
        /// Wraps the stream of each immediate call's connection, such as for compression; none when null.
        /// </summary>
        public Func<Stream, Stream> StreamTranslator { get; set; }

        /// <summary>
        /// Sends the types of parameters and generic arguments by name and simple assembly name, so that the server
        /// may hold other versions of their assemblies.
        /// </summary>
        public bool UseSimpleTypeNameAssemblyFormatHandling { get; set; }
    }
}
