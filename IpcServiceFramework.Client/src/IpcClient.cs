using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework.Constants;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.Data.Exceptions;
using IpcServiceFramework.Extensions;
using IpcServiceFramework.Interfaces;
using IpcServiceFramework.IO;
using Microsoft.Extensions.Logging;

namespace IpcServiceFramework.Client
{
    /// <inheritdoc cref="IIpcClient"/>
    public abstract class IpcClient : IpcCommunicator<IIpcService>, IIpcClient
    {
        private readonly Dictionary<string, List<object>> _eventHandlers = new Dictionary<string, List<object>>();

        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A wrapper instance for e.g. TCP or named pipe streams.
        /// </summary>
        protected IpcStreamWrapper _streamWrapper;

        private bool _disposed;

        public IpcClient(ILogger logger, IpcClientOptions options, IServiceProvider serviceProvider)
            : base(logger, options, serviceProvider)
        {
        }

        /// <inheritdoc />
        public abstract Task Init(CancellationToken cancellationToken);

        /// <summary>
        /// Opens a new connection to the server.
        /// </summary>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The wrapped stream of the new connection.</returns>
        protected abstract Task<IpcStreamWrapper> ConnectToServerAsync(CancellationToken cancellationToken);

        /// <inheritdoc />
        public override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                using (var reader = new IpcReader(_streamWrapper.Stream, _options.Serializer, true))
                {
                    using (_logger.BeginScope(new Dictionary<string, object>
                    {
                        ["threadId"] = Thread.CurrentThread.ManagedThreadId
                    }))
                    {
                        try
                        {
                            var record = await reader.ReadIpcRecordAsync(cancellationToken).ConfigureAwait(false);

                            if (record is IpcResponse response)
                            {
                                this._responseDict[record.Id] = response;
                                continue;
                            }

                            if (record is IpcRequest request)
                            {
                                this.InvokeActions(request.MethodName, request.Parameters.First(), request.ParameterTypes.First());
                            }

                            continue;
                        }
                        catch (Exception e)
                        {
                            _logger.LogError(e, "Error on server communication");
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This is a method to be executed after the WaitAnyConnectionAsync method.
        /// So that the streamWrapper is guaranteed to be initiatlized and connected
        /// to either a TCP or a Named-Pipe client.
        /// </summary>
        /// <param name="process"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        protected async Task WaitAndProcessAsync(
            Func<Stream, CancellationToken, Task> process,
            CancellationToken cancellationToken)
        {
            if (process is null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            await process(this._streamWrapper.Stream, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Invokes a remote method without any return value and any argument.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="exp">Lambda expression that contains method and arguments invoked over the remote server.</param>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns></returns>
        public async Task InvokeAsync<TInterface>(
            Expression<Action<TInterface>> exp,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var request = this.GetRequest(exp, DispatchProxy.Create<TInterface, IpcProxy<TInterface>>());

            await this.SendRequestAsync(request, cancellationToken)
                .ConfigureAwait(false);

            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken)
                .ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }
        }

        /// <summary>
        /// Invokes a remote function with any return value and any arguments.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="exp">Lambda expression that contains method and arguments invoked over the remote server.</param>
        /// <typeparam name="TResult">The value returned from the called method.</typeparam>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The value returned from the called method.</returns>
        public async Task<TResult> InvokeAsync<TInterface, TResult>(
            Expression<Func<TInterface, TResult>> exp,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var request = this.GetRequest(exp, DispatchProxy.
                Create<TInterface, IpcProxy<TInterface, TResult>>());

            await this.SendRequestAsync(request, cancellationToken).ConfigureAwait(false);

            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }

            if (response.DataType is null)
            {
                throw new IpcFaultException(response.Status, "Response DataType is null");
            }

            if (!_options.ValueConverter.TryConvert(response.Data, response.DataType, out object res))
            {
                throw new IpcSerializationException($"Unable to convert returned value to '{response.DataType.Name}'.");
            }

            return (TResult)res;
        }

        /// <summary>
        /// Invokes a remote method without any return value and any argument.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="exp">Lambda expression that contains method and arguments invoked over the remote server.</param>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns></returns>
        public async Task InvokeAsync<TInterface>(
            Expression<Func<TInterface, Task>> exp,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var request = this.GetRequest(exp, DispatchProxy
                .Create<TInterface, IpcProxy<TInterface, Task>>());
            await this.SendRequestAsync(request, cancellationToken)
                .ConfigureAwait(false);
            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken)
                .ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }
        }

        /// <summary>
        /// Invokes a remote function with any return value and any arguments.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="exp">Lambda expression that contains method and arguments invoked over the remote server.</param>
        /// <typeparam name="TResult">The value returned from the called method.</typeparam>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The value returned from the called method.</returns>
        public async Task<TResult> InvokeAsync<TInterface, TResult>(
            Expression<Func<TInterface, Task<TResult>>> exp,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var request = this.GetRequest(exp, DispatchProxy
                .Create<TInterface, IpcProxy<TInterface, Task<TResult>>>());
            await this.SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }

            if (response.DataType is null)
            {
                throw new IpcFaultException(response.Status, "Response DataType is null");
            }

            if (!_options.ValueConverter.TryConvert(response.Data, response.DataType, out object res))
            {
                throw new IpcSerializationException($"Unable to convert returned value to '{response.DataType.Name}'.");
            }

            return (TResult)res;
        }

        /// <summary>
        /// Invokes a remote method without any return value and any argument,
        /// bypasses the IpcClients exclusive connection queue mechanism, will not
        /// wait for connections or for the disposing of other open streams.
        /// Use with caution
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="exp">Lambda expression that contains method and arguments invoked over the remote server.</param>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns></returns>
        public async Task InvokeImmediateAsync<TInterface>(
            Expression<Action<TInterface>> exp,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var request = this.GetRequest(exp, DispatchProxy.Create<TInterface, IpcProxy<TInterface>>());

            var response = await this.GetResponseAsync(request, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }
        }

        public async Task InvokeImmediateAsync<TInterface>(
            IpcRequest request,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var response = await this.GetResponseAsync(request, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }
        }

        /// <summary>
        /// Invokes a remote function with any return value and any arguments, bypasses the IpcClients exclusive connection queue
        /// mechanism, will not wait for connections or for the disposing of other open streams.
        /// Use with caution.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="exp">Lambda expression that contains method and arguments invoked over the remote server.</param>
        /// <typeparam name="TResult">The value returned from the called method.</typeparam>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The value returned from the called method.</returns>
        public async Task<TResult> InvokeImmediateAsync<TInterface, TResult>(
            Expression<Func<TInterface, TResult>> exp,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var request = this.GetRequest(exp, DispatchProxy
                .Create<TInterface, IpcProxy<TInterface, TResult>>());
            var response = await this.GetResponseAsync(request, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }

            if (response.DataType is null)
            {
                throw new IpcFaultException(response.Status, "Response DataType is null");
            }

            if (!base._options.ValueConverter.TryConvert(response.Data, response.DataType, out object result))
            {
                throw new IpcSerializationException($"Unable to convert returned value to '{response.DataType.Name}'.");
            }

            return (TResult)result;
        }

        /// <summary>
        /// Invokes a remote function with any return value and any arguments.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="request">Request that contains method and arguments invoked over the remote server.</param>
        /// <typeparam name="TResult">The value returned from the called method.</typeparam>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The value returned from the called method.</returns>
        public async Task<TResult> InvokeImmediateAsync<TInterface, TResult>(
            IpcRequest request,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            var response = await this.GetResponseAsync(request, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }

            if (!_options.ValueConverter.TryConvert(response.Data, typeof(TResult), out object res))
            {
                throw new IpcSerializationException($"Unable to convert returned value to '{typeof(TResult).Name}'.");
            }

            return (TResult)res;
        }

        /// <summary>
        /// Invokes a remote function with any return value and any arguments.
        /// </summary>
        /// <typeparam name="TInterface">Interface contains the expected methods in server.</typeparam>
        /// <param name="request">Request that contains method and arguments invoked over the remote server.</param>
        /// <typeparam name="TResult">The value returned from the called method.</typeparam>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The value returned from the called method.</returns>
        public async Task<TResult> InvokeAsync<TInterface, TResult>(
            IpcRequest request,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            await this.SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }

            if (response.DataType is null)
            {
                throw new IpcFaultException(response.Status, "Response DataType is null");
            }

            if (!_options.ValueConverter.TryConvert(response.Data, response.DataType, out object res))
            {
                throw new IpcSerializationException($"Unable to convert returned value to '{response.DataType.Name}'.");
            }

            return (TResult)res;
        }

        /// <summary>
        /// Invokes a remote function without a return value and with any arguments.
        /// </summary>
        /// <param name="request">Request that contains method and arguments invoked over the remote server.</param>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default
        /// configured with a later global timeout of 100 seconds.
        /// It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns></returns>
        public async Task InvokeAsync(
            IpcRequest request,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            await this.SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }
        }

        /// <summary>
        /// Invokes a remote function with any return value and any arguments.
        /// </summary>
        /// <param name="request">Request that contains method and arguments invoked over the remote server.</param>
        /// <typeparam name="TResult">The value returned from the called method.</typeparam>
        /// <param name="connectionTimeoutSeconds">Sets a connection timeout for this invokation. The client is default configured with a later global timeout of 100 seconds. It can be set in the constructor options.</param>
        /// <param name="cancellationToken">Propagates a notification that operations should be canceled.</param>
        /// <returns>The value returned from the called method.</returns>
        public async Task<TResult> InvokeAsync<TResult>(
            IpcRequest request,
            int? connectionTimeoutSeconds,
            CancellationToken cancellationToken = default)
        {
            await this.SendRequestAsync(request, cancellationToken).ConfigureAwait(false);
            var response = await this.GetResponseAsync(request.Id, connectionTimeoutSeconds, cancellationToken).ConfigureAwait(false);

            if (response is null || !response.Succeed())
            {
                throw response.CreateFaultException();
            }

            if (response.DataType is null)
            {
                throw new IpcFaultException(response.Status, "Response DataType is null");
            }

            if (!_options.ValueConverter.TryConvert(response.Data, response.DataType, out object res))
            {
                throw new IpcSerializationException($"Unable to convert returned value to '{response.DataType.Name}'.");
            }

            return (TResult)res;
        }

        private async Task<IpcResponse> GetResponseAsync(IpcRequest request, CancellationToken cancellationToken)
        {
#if NETSTANDARD2_0
            using (var client = await ConnectToServerAsync(cancellationToken).ConfigureAwait(false))
            using (var wrappedStream = _options.StreamTranslator is null
                ? client.Stream
                : _options.StreamTranslator(client.Stream))
            using (var writer = new IpcWriter(wrappedStream, _options.Serializer, true))
            using (var reader = new IpcReader(wrappedStream, _options.Serializer, true))
#else
                await using(var client = await ConnectToServerAsync(cancellationToken).ConfigureAwait(false))
                await using(var wrappedStream = _options.StreamTranslator is null
                    ? client.Stream
                    : _options.StreamTranslator(client.Stream))
                await using(var writer = new IpcWriter(wrappedStream, _options.Serializer, true))
                await using(var reader = new IpcReader(wrappedStream, _options.Serializer, true))
#endif
            {
                await writer.WriteAsync(request, cancellationToken).ConfigureAwait(false);
                var response = await reader.ReadIpcResponseAsync(cancellationToken).ConfigureAwait(false);
                _logger.LogDebug($"Response with ID {response?.Id} with status {response?.Status}");

                return response;
            }
        }

        /// <summary>
        /// Registers the client to the given IPC event in the Server process.
        /// </summary>
        /// <typeparam name="TInterface"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="eventName"></param>
        /// <param name="handler"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public abstract Task SubscribeForEvent<TInterface, T>(
            string eventName,
            Action<T> handler,
            CancellationToken cancellationToken = default);

        private IpcRequest GetRequest<TInterface>(Expression exp, TInterface proxy, object[] extraArgs = null)
        {
            if (!(exp is LambdaExpression lambda))
            {
                throw new ArgumentException("Only support lambda expression, ex: x => x.GetData(a, b)");
            }

            if (!(lambda.Body is MethodCallExpression))
            {
                throw new ArgumentException("Only support calling method, ex: x => x.GetData(a, b)");
            }

            Delegate del = lambda.Compile();
            object[] invokeArgs = new object[] { proxy };
            invokeArgs = extraArgs is null ? invokeArgs : new object[] { invokeArgs };
            del.DynamicInvoke(invokeArgs);

            if (!(proxy is IpcProxy<TInterface> dispatchProxy))
            {
                throw new InvalidOperationException("Provided proxy is not a IpcProxy");
            }

            if (dispatchProxy.LastInvocation is null)
            {
                throw new InvalidOperationException("IpcProxy last invocation is null");
            }

            if (_options.UseSimpleTypeNameAssemblyFormatHandling)
            {
                IpcRequestParameterType[] parameterTypesByName = null;
                IpcRequestParameterType[] genericArgumentsByName = null;

                Type[] parameterTypes = dispatchProxy.LastInvocation.Method.GetParameters().Select(p => p.ParameterType).ToArray();
                if (parameterTypes.Any())
                {
                    parameterTypesByName = parameterTypes.Select(t => new IpcRequestParameterType(t)).ToArray();
                }

                Type[] genericArguments = dispatchProxy.LastInvocation.Method.GetGenericArguments();
                if (genericArguments.Length != 0)
                {
                    genericArgumentsByName = genericArguments.Select(t => new IpcRequestParameterType(t)).ToArray();
                }

                return new IpcRequest
                {
                    Id = Guid.NewGuid(),
                    ServiceName = dispatchProxy.LastInvocation.ServiceName,
                    MethodName = dispatchProxy.LastInvocation.Method.Name,
                    Parameters = dispatchProxy.LastInvocation.Arguments,
                    ParameterTypesByName = parameterTypesByName,
                    GenericArgumentsByName = genericArgumentsByName,
                    ArgumentTypes = dispatchProxy.LastInvocation.Arguments.Select(p => p.GetType()).ToArray()
                };
            }

            return new IpcRequest
            {
                Id = Guid.NewGuid(),
                ServiceName = dispatchProxy.LastInvocation.ServiceName,
                MethodName = dispatchProxy.LastInvocation.Method.Name,
                Parameters = dispatchProxy.LastInvocation.Arguments,
                ParameterTypes = dispatchProxy.LastInvocation.Method.GetParameters().Select(p => p.ParameterType).ToArray(),
                ArgumentTypes = dispatchProxy.LastInvocation.Arguments.Select(p => p.GetType()).ToArray(),
                GenericArguments = dispatchProxy.LastInvocation.Method.GetGenericArguments()
            };
        }

        private async Task SendRequestAsync(IpcRequest request, CancellationToken cancellationToken)
        {
#if NETSTANDARD2_0
            using (var writer = new IpcWriter(this._streamWrapper.Stream, _options.Serializer, true))
#else
                await using(var writer = new IpcWriter(this._streamWrapper.Stream, _options.Serializer, true))
#endif
            {
                await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    await writer.WriteAsync(request, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }

        protected void RegisterHandler<T>(string eventName, Action<T> handler)
        {
            lock (_eventHandlers)
            {
                List<object> handlers = _eventHandlers.ContainsKey(eventName) ? _eventHandlers[eventName] : new List<object>();

                handlers.Add(handler);

                this._eventHandlers[eventName] = handlers;
            }
        }

        private void InvokeActions<T>(string eventName, T argument, Type dataType)
        {
            if (!_options.ValueConverter.TryConvert(argument, dataType, out object convertedArgument))
            {
                _logger.LogError($"Unable to convert the argument of event '{eventName}' to '{dataType.Name}'.");
                return;
            }

            object[] handlers;
            lock (_eventHandlers)
            {
                handlers = _eventHandlers.TryGetValue(eventName, out var registeredHandlers) ? registeredHandlers.ToArray() : null;
            }

            if (handlers != null)
            {
                foreach (var handler in handlers)
                {
                    if (handler is Action emptyAction)
                    {
                        emptyAction();
                        continue;
                    }

                    if (handler is Action<T> action)
                    {
                        action((T)convertedArgument);
                        continue;
                    }

                    if (handler is Action<string> stringAction)
                    {
                        stringAction(convertedArgument as string);

                        continue;
                    }

                    if (handler is Action<object> objectAction)
                    {
                        objectAction(convertedArgument);
                        continue;
                    }

                    if (handler is Delegate typedAction)
                    {
                        var handlerType = typedAction.GetType().GetGenericArguments()[0];
                        if (!_options.ValueConverter.TryConvert(convertedArgument, handlerType, out object typedArgument))
                        {
                            _logger.LogError($"Unable to convert the argument of event '{eventName}' to '{handlerType.Name}'.");
                            continue;
                        }

                        typedAction.DynamicInvoke(typedArgument);
                        continue;
                    }

                    throw new InvalidOperationException("<< Suitable exception text here, telling the user to shout at the maintainer >>");
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (!_disposed)
            {
                _streamWrapper?.Dispose();
                _disposed = true;
            }
        }

        /// <inheritdoc />
        public class IpcProxy<TInterface> : DispatchProxy
        {
            /// <summary>
            /// Represents the last invocation (or the only one).
            /// </summary>
            public Invocation LastInvocation { get; protected set; }

            /// <inheritdoc />
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                LastInvocation = new Invocation(targetMethod, args);

                return default;
            }

            /// <inheritdoc />
            public class Invocation
            {
                /// <inheritdoc />
                public Invocation(MethodInfo method, object[] args)
                {
                    ServiceName = typeof(TInterface).Name;
                    Method = method;
                    Arguments = args;
                }

                /// <summary>
                /// Name of the interface's type.
                /// </summary>
                public string ServiceName { get; }

                /// <summary>
                /// The interface's method that has been invoked.
                /// </summary>
                public MethodInfo Method { get; }

                /// <summary>
                /// The arguments that have bee provided to the invoked method.
                /// </summary>
                public object[] Arguments { get; }
            }
        }

        public class IpcProxy<TInterface, TResult> : IpcProxy<TInterface>
        {
            /// <inheritdoc />
            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                LastInvocation = new IpcProxy<TInterface>.Invocation(targetMethod, args);

                return default(TResult);
            }
        }
    }
}
