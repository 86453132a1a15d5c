using System.Net;
using System.Net.Security;

namespace IpcServiceFramework.Client
{
    public class IpcClientOptions : IpcCommunicatorOptions
    {
        /// <summary>
        /// This is the maximal time a client will wait for getting a response from the server.
        /// </summary>
        public int ConnectionTimeout { get; set; } = 100;
    }

    public class TcpIpcClientOptions : IpcClientOptions
    {
        /// <summary>
        /// Because the default is loopback, a client left unconfigured only reaches a server on
        /// this machine.
        /// </summary>
        public IPAddress ServerIp { get; set; } = IPAddress.Loopback;

        public int ServerPort { get; set; } = 11843;

        /// <summary>
        /// SSL is off by default, so the stream is not upgraded unless this is set.
        /// </summary>
        public bool EnableSsl { get; set; } = false;

        public string SslServerIdentity { get; set; }
        
        /// <summary>
        /// This delegate is used in the process of upgrading a stream to a encrypted SslStream.
        /// When a client is connecting to a server, we need to verify the server's identity. 
        /// (This can be done easily by examiming the servers certificate, by leaving this unset the 
        /// it will result in traffic being encrypted, but not nessesarily from an intentional actor in the middle.) 
        /// </summary>
        public RemoteCertificateValidationCallback SslValidationCallback { get; set; }
    }

    /// <inheritdoc />
    public class NamedPipeIpcClientOptions : IpcClientOptions
    {
        /// <summary>
        /// There is no default, so PipeName stays null until it is set.
        /// </summary>
        public string PipeName { get; set; }
    }
}
