using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IpcServiceFramework.Data.Dto;
using IpcServiceFramework.Data.Exceptions;
using IpcServiceFramework.Interfaces;

namespace IpcServiceFramework.IO
{
    /// <summary>
    /// The stream of a connection, and the connection that goes with it.
    /// </summary>
    public sealed class IpcStreamWrapper : IDisposable
    {
        private readonly IDisposable _connection;

        public IpcStreamWrapper(Stream stream, IDisposable connection = null)
        {
            Stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _connection = connection;
        }

        public Stream Stream { get; }

        public void Dispose()
        {
            Stream.Dispose();
            _connection?.Dispose();
        }
    }

    /// <summary>
    /// A framed record on a stream: its kind (one byte), the length of its body (four bytes, little-endian), and the
    /// body as the serializer writes it.
    /// </summary>
    internal static class IpcFrame
    {
        internal const byte Request = 1;
        internal const byte Response = 2;
        internal const int HeaderLength = 5;
    }

    /// <summary>
    /// Reads or writes framed records on a stream, which it closes when disposed unless told to leave it open.
    /// </summary>
    public abstract class IpcStreamAccess : IDisposable
    {
        protected readonly Stream _stream;
        protected readonly IIpcMessageSerializer _serializer;
        private readonly bool _leaveOpen;

        protected IpcStreamAccess(Stream stream, IIpcMessageSerializer serializer, bool leaveOpen)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
            _leaveOpen = leaveOpen;
        }

        public void Dispose()
        {
            if (!_leaveOpen)
            {
                _stream.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads one framed record a call, and not a byte beyond it.
    /// </summary>
    public sealed class IpcReader : IpcStreamAccess
    {
        public IpcReader(Stream stream, IIpcMessageSerializer serializer, bool leaveOpen = false)
            : base(stream, serializer, leaveOpen)
        {
        }

        /// <exception cref="EndOfStreamException">The stream ended.</exception>
        public async Task<IpcRecord> ReadIpcRecordAsync(CancellationToken cancellationToken = default)
        {
            var header = await ReadAsync(IpcFrame.HeaderLength, cancellationToken).ConfigureAwait(false);
            var body = await ReadAsync(BitConverter.ToInt32(header, 1), cancellationToken).ConfigureAwait(false);
            switch (header[0])
            {
                case IpcFrame.Request:
                    return (IpcRecord)_serializer.Deserialize(body, typeof(IpcRequest));
                case IpcFrame.Response:
                    return (IpcRecord)_serializer.Deserialize(body, typeof(IpcResponse));
                default:
                    throw new IpcSerializationException($"Unknown record kind {header[0]}.");
            }
        }

        public async Task<IpcResponse> ReadIpcResponseAsync(CancellationToken cancellationToken = default)
        {
            return await ReadIpcRecordAsync(cancellationToken).ConfigureAwait(false) as IpcResponse
                ?? throw new IpcSerializationException("A request came where a response was expected.");
        }

        private async Task<byte[]> ReadAsync(int count, CancellationToken cancellationToken)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var chunk = await _stream.ReadAsync(buffer, read, count - read, cancellationToken).ConfigureAwait(false);
                if (chunk == 0)
                {
                    throw new EndOfStreamException("The IPC stream ended.");
                }

                read += chunk;
            }

            return buffer;
        }
    }

    /// <summary>
    /// Writes one framed record a call, in one write.
    /// </summary>
    public sealed class IpcWriter : IpcStreamAccess
    {
        public IpcWriter(Stream stream, IIpcMessageSerializer serializer, bool leaveOpen = false)
            : base(stream, serializer, leaveOpen)
        {
        }

        public async Task WriteAsync(IpcRecord record, CancellationToken cancellationToken = default)
        {
            var body = _serializer.Serialize(record);
            var frame = new byte[IpcFrame.HeaderLength + body.Length];
            frame[0] = record is IpcRequest ? IpcFrame.Request : IpcFrame.Response;
            BitConverter.GetBytes(body.Length).CopyTo(frame, 1);
            body.CopyTo(frame, IpcFrame.HeaderLength);
            await _stream.WriteAsync(frame, 0, frame.Length, cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
