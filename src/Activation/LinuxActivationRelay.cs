using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Activation
{
    /// <summary>
    /// Single instance: the process that locks instance.lock is primary and takes the argv of
    /// later launches over a Unix socket.
    /// </summary>
    public sealed class LinuxActivationRelay : IDisposable
    {
        private readonly string _socketPath;
        private readonly FileStream? _lock;
        private readonly Socket? _listener;
        private readonly ICoreLog _log;

        private LinuxActivationRelay(LinuxAppLayout layout, ICoreLog log)
        {
            _socketPath = Path.Combine(layout.RuntimeDir, "activation.sock");
            _log = log;
            try
            {
                // FileShare.None holds an exclusive lock while the file is open.
                _lock = new FileStream(Path.Combine(layout.RuntimeDir, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return;
            }

            // Drops a dead primary's socket; listening at once lets launches wait for Listen.
            File.Delete(_socketPath);
            _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            _listener.Bind(new UnixDomainSocketEndPoint(_socketPath));
            _listener.Listen();
        }

        public bool IsPrimary => _lock != null;

        public static LinuxActivationRelay For(LinuxAppLayout layout, ICoreLog log) => new LinuxActivationRelay(layout, log);

        /// <summary>Secondary: true only when the primary acknowledged the argv in time.</summary>
        public bool Forward(string[] args, int timeoutMs)
        {
            Stopwatch clock = Stopwatch.StartNew();
            using Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                while (!socket.Connected)
                {
                    try
                    {
                        socket.Connect(new UnixDomainSocketEndPoint(_socketPath));
                    }
                    catch (SocketException) when (clock.ElapsedMilliseconds < timeoutMs)
                    {
                        // The primary may not have bound its socket yet.
                        Thread.Sleep(50);
                    }
                }

                socket.ReceiveTimeout = Math.Max(1, timeoutMs - (int)clock.ElapsedMilliseconds);
                using NetworkStream stream = new NetworkStream(socket);
                using BinaryWriter writer = new BinaryWriter(stream);
                writer.Write(args.Length);
                Array.ForEach(args, writer.Write);
                return stream.ReadByte() == 1;
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                return false;
            }
        }

        /// <summary>Primary: hands each forwarded argv to the handler.</summary>
        public void Listen(Action<string[]> handler)
        {
            Task.Run(async () =>
            {
                while (true)
                {
                    Socket client;
                    try
                    {
                        client = await _listener!.AcceptAsync();
                    }
                    catch (Exception)
                    {
                        // Dispose closed the socket.
                        return;
                    }

                    try
                    {
                        using NetworkStream stream = new NetworkStream(client, ownsSocket: true);
                        using BinaryReader reader = new BinaryReader(stream);
                        handler(Enumerable.Range(0, reader.ReadInt32()).Select(_ => reader.ReadString()).ToArray());
                        stream.WriteByte(1);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn("activation", "приём пересланного запуска", ex);
                    }
                }
            });
        }

        /// <summary>Frees the socket and the lock for a later primary.</summary>
        public void Dispose()
        {
            if (_listener != null)
            {
                _listener.Dispose();
                File.Delete(_socketPath);
            }

            _lock?.Dispose();
        }
    }
}
