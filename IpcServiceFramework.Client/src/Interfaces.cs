using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework.Data.Dto;

namespace IpcServiceFramework.Client
{
    /// <summary>
    /// A client that calls the methods of services in a server process, over one connection that a read loop serves.
    /// </summary>
    public interface IIpcClient : IDisposable
    {
        /// <summary>Connects to the server.</summary>
        Task Init(CancellationToken cancellationToken);

        /// <summary>The read loop: files each response by its id and hands each event to its handlers.</summary>
        Task ExecuteAsync(CancellationToken cancellationToken);

        Task InvokeAsync<TInterface>(Expression<Action<TInterface>> exp, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task<TResult> InvokeAsync<TInterface, TResult>(Expression<Func<TInterface, TResult>> exp, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task InvokeAsync<TInterface>(Expression<Func<TInterface, Task>> exp, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task<TResult> InvokeAsync<TInterface, TResult>(Expression<Func<TInterface, Task<TResult>>> exp, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task<TResult> InvokeAsync<TInterface, TResult>(IpcRequest request, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task InvokeAsync(IpcRequest request, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task<TResult> InvokeAsync<TResult>(IpcRequest request, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task InvokeImmediateAsync<TInterface>(Expression<Action<TInterface>> exp, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task InvokeImmediateAsync<TInterface>(IpcRequest request, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task<TResult> InvokeImmediateAsync<TInterface, TResult>(Expression<Func<TInterface, TResult>> exp, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        Task<TResult> InvokeImmediateAsync<TInterface, TResult>(IpcRequest request, int? connectionTimeoutSeconds, CancellationToken cancellationToken = default);

        /// <summary>Registers a handler of the server's event and subscribes to it.</summary>
        Task SubscribeForEvent<TInterface, T>(string eventName, Action<T> handler, CancellationToken cancellationToken = default);
    }

}

namespace IpcServiceFramework.Interfaces
{
    /// <summary>
    /// A service that a server offers to its clients.
    /// </summary>
    public interface IIpcService
    {
    }

    public interface IIpcMessageSerializer
    {
        byte[] Serialize(object message);

        object Deserialize(byte[] binary, Type type);
    }

    public interface IValueConverter
    {
        bool TryConvert(object origValue, Type destType, out object destValue);
    }
}
