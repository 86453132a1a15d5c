// Stand-in for the IPC server that the part 004 client talks to. It listens on a loopback TCP port (SSL when a
// certificate is given) and on named pipes, answers each request by calling the method that it names on the
// registered service object, records event subscriptions, and pushes events to the subscribed connections as
// request records. It reuses the client's records, reader and writer.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework;
using IpcServiceFramework.Constants;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.IO;

namespace IpcServer
{
    public sealed class IpcServer : IDisposable
    {
        private readonly Dictionary<string, (Type Contract, object Implementation)> _services = new();
        private readonly List<Connection> _connections = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly IpcCommunicatorOptions _options = new();
        private readonly X509Certificate2 _certificate;
        private TcpListener _listener;

        /// <param name="certificate">The server's certificate for SSL over TCP; none when null.</param>
        public IpcServer(X509Certificate2 certificate = null)
        {
            _certificate = certificate;
        }

        /// <summary>The TCP port that the server listens on.</summary>
        public int Port
        {
            get
            {
                return ((IPEndPoint)_listener.LocalEndpoint).Port;
            }
        }

        /// <summary>Offers the service under the name of its interface, as clients call it.</summary>
        public IpcServer Register<TContract>(TContract implementation)
        {
            _services[typeof(TContract).Name] = (typeof(TContract), implementation);
            return this;
        }

        /// <summary>Listens on a loopback port; port 0 takes a free one.</summary>
        public IpcServer ListenTcp(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    _ = ServeAsync(client.GetStream(), _certificate);
                }
            });
            return this;
        }

        public IpcServer ListenNamedPipe(string pipeName)
        {
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(_stop.Token);
                    _ = ServeAsync(pipe, null);
                }
            });
            return this;
        }

        /// <summary>Pushes the event to every connection subscribed to it.</summary>
        public async Task PublishAsync(string eventName, object argument)
        {
            Connection[] subscribed;
            lock (_connections)
            {
                subscribed = _connections.Where(c => c.Events.Contains(eventName)).ToArray();
            }
            var request = new IpcRequest
            {
                Id = Guid.NewGuid(),
                MethodName = eventName,
                Parameters = new[] { argument },
                ParameterTypes = new[] { argument?.GetType() ?? typeof(object) },
            };
            foreach (var connection in subscribed)
            {
                await connection.WriteAsync(request, _options);
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener?.Stop();
            lock (_connections)
            {
                _connections.ForEach(c => c.Stream.Dispose());
            }
        }

        private async Task ServeAsync(Stream stream, X509Certificate2 serverCertificate)
        {
            if (serverCertificate != null)
            {
                var sslStream = new SslStream(stream, false);
                await sslStream.AuthenticateAsServerAsync(serverCertificate);
                stream = sslStream;
            }

            var connection = new Connection(stream);
            lock (_connections)
            {
                _connections.Add(connection);
            }
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    using var reader = new IpcReader(stream, _options.Serializer, true);
                    if (await reader.ReadIpcRecordAsync(_stop.Token) is IpcRequest request)
                    {
                        _ = Task.Run(async () => await connection.WriteAsync(await AnswerAsync(connection, request), _options));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is OperationCanceledException || e is ObjectDisposedException)
            {
                // The client closed the connection, or the server stopped.
            }
            finally
            {
                lock (_connections)
                {
                    _connections.Remove(connection);
                }
                stream.Dispose();
            }
        }

        private async Task<IpcResponse> AnswerAsync(Connection connection, IpcRequest request)
        {
            if (request.MethodName == IpcEvents.SubscribeMethodName)
            {
                lock (_connections)
                {
                    connection.Events.Add((string)request.Parameters[0]);
                }
                return new IpcResponse { Id = request.Id, Status = IpcStatus.Ok };
            }

            if (!_services.TryGetValue(request.ServiceName ?? "", out var service))
            {
                return Fault(request, IpcStatus.BadRequest, $"Unknown service '{request.ServiceName}'.");
            }

            var parameterTypes = request.ParameterTypes ?? request.ParameterTypesByName?.Select(t => t.Resolve()).ToArray() ?? Type.EmptyTypes;
            var genericArguments = request.GenericArguments ?? request.GenericArgumentsByName?.Select(t => t.Resolve()).ToArray() ?? Type.EmptyTypes;
            var method = service.Contract.GetMethods()
                .Where(m => m.Name == request.MethodName && m.GetGenericArguments().Length == genericArguments.Length)
                .Select(m => m.IsGenericMethodDefinition ? m.MakeGenericMethod(genericArguments) : m)
                .FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameterTypes));
            if (method == null)
            {
                return Fault(request, IpcStatus.BadRequest, $"Unknown method '{request.ServiceName}.{request.MethodName}'.");
            }

            var arguments = new object[parameterTypes.Length];
            for (var i = 0; i < arguments.Length; i++)
            {
                if (!_options.ValueConverter.TryConvert(request.Parameters[i], parameterTypes[i], out arguments[i]))
                {
                    return Fault(request, IpcStatus.BadRequest, $"Parameter {i} is not a '{parameterTypes[i].Name}'.");
                }
            }

            try
            {
                var result = method.Invoke(service.Implementation, arguments);
                var dataType = method.ReturnType;
                if (result is Task task)
                {
                    await task;
                    dataType = dataType.IsGenericType ? dataType.GetGenericArguments()[0] : typeof(void);
                    result = dataType == typeof(void) ? null : task.GetType().GetProperty(nameof(Task<object>.Result)).GetValue(task);
                }

                return new IpcResponse { Id = request.Id, Status = IpcStatus.Ok, Data = result, DataType = dataType == typeof(void) ? null : dataType };
            }
            catch (Exception e)
            {
                return Fault(request, IpcStatus.InternalServerError, (e as TargetInvocationException)?.InnerException?.Message ?? e.Message);
            }
        }

        private static IpcResponse Fault(IpcRequest request, IpcStatus status, string message)
        {
            return new() { Id = request.Id, Status = status, ErrorMessage = message };
        }

        private sealed class Connection
        {
            private readonly SemaphoreSlim _writeLock = new(1, 1);

            public Connection(Stream stream)
            {
                Stream = stream;
            }

            public Stream Stream { get; }

            public HashSet<string> Events { get; } = new();

            public async Task WriteAsync(IpcRecord record, IpcCommunicatorOptions options)
            {
                await _writeLock.WaitAsync();
                try
                {
                    using var writer = new IpcWriter(Stream, options.Serializer, true);
                    await writer.WriteAsync(record);
                }
                finally
                {
                    _writeLock.Release();
                }
            }
        }
    }
}
