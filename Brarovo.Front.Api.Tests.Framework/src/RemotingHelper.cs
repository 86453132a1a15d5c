/*
 * Builds and registers an IPC remoting channel that both listens and sends over a named pipe named
 * after the channel. The property table makes the channel secure, allows connections only from the
 * current Windows user's account, uses binary formatting with full type filtering and limits
 * connection attempts to five seconds. The channel is registered with ChannelServices before it is
 * returned, so callers do not register it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;

namespace Brarovo.Front.Api.Tests.Framework
{
    /// <summary>
    /// Вспомогательный класс для работы с remoting-каналами
    /// </summary>
    public static class RemotingHelper
    {
        /// <summary>
        /// Максимальный номер идентификатора канала
        /// </summary>
        private const int MaxIdentifier = 1000;

        /// <summary>
        /// Константа - имя канала внутри серверного процесса
        /// </summary>
        private const string ServerChannelName = "srv_channel";

        /// <summary>
        /// Константа - имя канала внутри клиентского процесса
        /// </summary>
        private const string ClientChannelName = "client_channel";

        private static readonly Dictionary<string, Mutex> CreatedMutexes = new Dictionary<string, Mutex>();
        /// <summary>
        /// Passed to the channel in whole milliseconds, 5000.
        /// </summary>
        private static readonly TimeSpan IpcPortConnectionTimeout = TimeSpan.FromSeconds(5);

        public static IChannel CreateAndRegisterIpcChannel(string channelName, bool exclusiveAddressUse = false)
        {
            // The current user's account name becomes authorizedGroup, so only processes running
            // under that account may connect to the port.
            var identifiedUser = WindowsIdentity.GetCurrent();
            var identifiedUserNative = new NTAccount(identifiedUser.Name);
            IDictionary props = new Hashtable();
            props["name"] = channelName;
            props["portName"] = channelName;
            props["tokenImpersonationLevel"] = TokenImpersonationLevel.Identification;
            props["includeVersions"] = false;
            props["strictBinding"] = false;
            props["secure"] = true;
            props["authorizedGroup"] = identifiedUserNative.Value;
            // Full lets the binary formatter deserialize any type that is sent, which remoting
            // needs in order to pass object references and delegates.
            props["typeFilterLevel"] = "Full";
            // When true, another process cannot open the same port name while this channel holds
            // it.
            props["exclusiveAddressUse"] = exclusiveAddressUse;
            props["connectionTimeout"] = (int)IpcPortConnectionTimeout.TotalMilliseconds;

            var channel = new IpcChannel(props,
                new BinaryClientFormatterSinkProvider(props, null),
                new BinaryServerFormatterSinkProvider(props, null));

            // The second argument asks ChannelServices to enforce security on the channel;
            // registering a name that is already registered throws, so each channelName can be
            // used once per application domain.
            ChannelServices.RegisterChannel(channel, true);
            return channel;
        }
    }
}
