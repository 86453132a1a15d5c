using System;
using IpcServiceFramework.Constants;

namespace IpcServiceFramework.Data.Dto
{
    /// <summary>
    /// A message on an IPC stream.
    /// </summary>
    public abstract class IpcRecord
    {
        public Guid Id { get; set; }
    }

    /// <summary>
    /// A call of a service's method; from the server, an event, named by MethodName, with its argument.
    /// </summary>
    public class IpcRequest : IpcRecord
    {
        public string ServiceName { get; set; }

        public string MethodName { get; set; }

        public object[] Parameters { get; set; }

        public Type[] ParameterTypes { get; set; }

        public IpcRequestParameterType[] ParameterTypesByName { get; set; }

        public Type[] ArgumentTypes { get; set; }

        public Type[] GenericArguments { get; set; }

        public IpcRequestParameterType[] GenericArgumentsByName { get; set; }

        /// <summary>
        /// A request that subscribes its connection to the server's event of the given name.
        /// </summary>
        public static IpcRequest ForSubscription(string serviceName, string eventName)
        {
            return new IpcRequest
            {
                Id = Guid.NewGuid(),
                ServiceName = serviceName,
                MethodName = IpcEvents.SubscribeMethodName,
                Parameters = new object[] { eventName },
                ParameterTypes = new[] { typeof(string) },
            };
        }
    }

    public class IpcResponse : IpcRecord
    {
        public IpcStatus Status { get; set; }

        public object Data { get; set; }

        public Type DataType { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// A type named by its full name and the simple name of its assembly.
    /// </summary>
    public class IpcRequestParameterType
    {
        public IpcRequestParameterType()
        {
        }

        public IpcRequestParameterType(Type type)
        {
            ParameterType = type.FullName;
            AssemblyName = type.Assembly.GetName().Name;
        }

        public string ParameterType { get; set; }

        public string AssemblyName { get; set; }

        public Type Resolve()
        {
            return Type.GetType($"{ParameterType}, {AssemblyName}", true);
        }
    }
}

namespace IpcServiceFramework.Data.Exceptions
{
    /// <summary>
    /// A call failed on the server, or its response did not come.
    /// </summary>
    public class IpcFaultException : Exception
    {
        public IpcFaultException(IpcStatus status, string message)
            : base(message)
        {
            Status = status;
        }

        public IpcStatus Status { get; }
    }

    public class IpcSerializationException : Exception
    {
        public IpcSerializationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}

namespace IpcServiceFramework.Constants
{
    public enum IpcStatus
    {
        /// <summary>No response came.</summary>
        Unknown = 0,
        Ok = 200,
        BadRequest = 400,
        InternalServerError = 500,
    }

    public static class IpcEvents
    {
        /// <summary>
        /// The method name of a request that subscribes to the event named by its one parameter.
        /// </summary>
        public const string SubscribeMethodName = "SubscribeForEvent";
    }
}

namespace IpcServiceFramework.Extensions
{
    using IpcServiceFramework.Data.Dto;
    using IpcServiceFramework.Data.Exceptions;

    public static class IpcResponseExtensions
    {
        public static bool Succeed(this IpcResponse response)
        {
            return response?.Status == IpcStatus.Ok;
        }

        /// <summary>
        /// The fault that a failed response, or a missing (null) one, stands for.
        /// </summary>
        public static IpcFaultException CreateFaultException(this IpcResponse response)
        {
            return response is null
                ? new IpcFaultException(IpcStatus.Unknown, "No response came from the server in time.")
                : new IpcFaultException(response.Status, response.ErrorMessage ?? $"The server answered {response.Status}.");
        }
    }
}
