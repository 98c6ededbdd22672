// Stand-in for Unity's Netcode for GameObjects package (Unity.Netcode), written from the game's calls: the game uses
// it only as a connection manager (host/client, connection approval with the connection data, connect/disconnect
// callbacks), a named-message pipe (CustomMessagingManager with FastBufferWriter/Reader holding raw memory), the
// round-trip time and the server time. The bytes really travel between processes: the NetworkManager speaks a small
// protocol of its own over the transport (stubs/Unity/Transport.cs, TCP on this machine), and everything it receives
// is handled on the main thread, at the start of each frame (Engine.EarlyUpdate), as Unity's network update loop does.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// Marks an unmanaged struct that is sent as its raw memory.
    public interface INetworkSerializeByMemcpy { }

    public enum NetworkDelivery
    {
        Unreliable,
        UnreliableSequenced,
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }

    /// A time on the network clock: seconds since the server started, and the tick at the configured tick rate.
    public readonly struct NetworkTime
    {
        readonly double time;
        readonly uint tickRate;

        internal NetworkTime(uint tickRate, double time)
        {
            this.tickRate = tickRate;
            this.time = Math.Max(0, time);
        }

        public double Time => time;
        public float TimeAsFloat => (float)time;
        public int Tick => tickRate == 0 ? 0 : (int)Math.Floor(time * tickRate);
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public uint TickRate = 30;
        public bool EnableSceneManagement = true;
        public bool ForceSamePrefabs = true;
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
        /// Seconds a connecting client has to be approved before it is dropped.
        public int ClientConnectionBufferTimeout = 10;
    }

    /// A buffer to write a message into: unmanaged values as their raw memory, strings as a uint length and their
    /// characters (two bytes each, or one with oneByteChars). Copies of the struct share the same buffer.
    public struct FastBufferWriter : IDisposable
    {
        /// Selects the overloads that copy a struct's memory.
        public struct ForStructs { }

        sealed class Storage
        {
            public byte[] data;
            public int length;
            public int maxCapacity;
        }

        readonly Storage storage;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            storage = new Storage { data = new byte[size], maxCapacity = maxSize < size ? size : maxSize };
        }

        Storage Live => storage?.data != null ? storage : throw new InvalidOperationException("The FastBufferWriter is not initialized or was disposed.");

        public readonly int Length => Live.length;
        public readonly int Capacity => Live.data.Length;

        readonly Span<byte> Reserve(int bytes)
        {
            var s = Live;
            if (s.length + bytes > s.data.Length)
            {
                if (s.length + bytes > s.maxCapacity)
                    throw new OverflowException("Writing past the end of the buffer");
                Array.Resize(ref s.data, Math.Min(s.maxCapacity, Math.Max(s.length + bytes, s.data.Length * 2)));
            }
            var span = s.data.AsSpan(s.length, bytes);
            s.length += bytes;
            return span;
        }

        public readonly void WriteValueSafe<T>(in T value, ForStructs unused = default) where T : unmanaged
        {
            var bytes = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in value), 1));
            bytes.CopyTo(Reserve(bytes.Length));
        }

        public readonly void WriteValueSafe(string s, bool oneByteChars = false)
        {
            s ??= "";
            int size = sizeof(uint) + s.Length * (oneByteChars ? 1 : 2);
            if (Live.length + size > Live.maxCapacity) throw new OverflowException("Writing past the end of the buffer");
            WriteValueSafe((uint)s.Length);
            var span = Reserve(s.Length * (oneByteChars ? 1 : 2));
            if (oneByteChars)
                for (int i = 0; i < s.Length; i++) span[i] = (byte)s[i];
            else
                MemoryMarshal.AsBytes(s.AsSpan()).CopyTo(span);
        }

        public readonly byte[] ToArray() => Live.data.AsSpan(0, Live.length).ToArray();

        internal readonly ReadOnlySpan<byte> Written => Live.data.AsSpan(0, Live.length);

        public void Dispose()
        {
            if (storage != null) { storage.data = null; storage.length = 0; }
        }
    }

    /// Reads a message written by a FastBufferWriter, from the start. Copies of the struct share the read position.
    public struct FastBufferReader : IDisposable
    {
        sealed class Storage
        {
            public byte[] data;
            public int position;
        }

        readonly Storage storage;

        public FastBufferReader(byte[] buffer, Allocator allocator, int length = -1, int offset = 0)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            storage = new Storage { data = buffer.AsSpan(offset, length < 0 ? buffer.Length - offset : length).ToArray() };
        }

        public FastBufferReader(NativeArray<byte> buffer, Allocator allocator, int length = -1, int offset = 0)
            : this(buffer.ToArray(), allocator, length, offset) { }

        public FastBufferReader(FastBufferWriter writer, Allocator allocator, int length = -1, int offset = 0)
            : this(writer.ToArray(), allocator, length, offset) { }

        Storage Live => storage?.data != null ? storage : throw new InvalidOperationException("The FastBufferReader is not initialized or was disposed.");

        public readonly int Length => Live.data.Length;
        public readonly int Position => Live.position;

        readonly ReadOnlySpan<byte> Take(int bytes)
        {
            var s = Live;
            if (bytes < 0 || s.position + bytes > s.data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            var span = s.data.AsSpan(s.position, bytes);
            s.position += bytes;
            return span;
        }

        public readonly void ReadValueSafe<T>(out T value, FastBufferWriter.ForStructs unused = default) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(Take(Unsafe.SizeOf<T>()));
        }

        public readonly void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var s0 = Live;
            int start = s0.position;
            ReadValueSafe(out uint length);
            long size = (long)length * (oneByteChars ? 1 : 2);
            if (size > s0.data.Length - s0.position)
            {
                s0.position = start;
                throw new OverflowException("Reading past the end of the buffer");
            }
            var bytes = Take((int)size);
            if (oneByteChars)
            {
                var chars = new char[length];
                for (int i = 0; i < chars.Length; i++) chars[i] = (char)bytes[i];
                s = new string(chars);
            }
            else s = new string(MemoryMarshal.Cast<byte, char>(bytes));
        }

        public void Dispose()
        {
            if (storage != null) storage.data = null;
        }
    }

    /// The base of the component that moves the NetworkManager's bytes. The manager drives it through the internal
    /// members; transports report connections, data and disconnections as events polled on the main thread.
    public abstract class NetworkTransport : MonoBehaviour
    {
        internal enum EventKind { Connect, Data, Disconnect }

        internal struct TransportEvent
        {
            public EventKind kind;
            public ulong connection;
            public byte[] payload;
            /// Why a connection ended, as the transport saw it (empty for a plain close).
            public string reason;
        }

        /// The connection id that stands for the server, on a client.
        internal const ulong ServerConnection = 0;

        public abstract ulong GetCurrentRtt(ulong clientId);

        internal abstract bool StartServer();
        internal abstract bool StartClient();
        internal abstract bool PollEvent(out TransportEvent e);
        internal abstract void Send(ulong connection, byte[] payload, NetworkDelivery delivery);
        /// Closes one connection after what was already sent to it (the other side sees it end).
        internal abstract void Disconnect(ulong connection);
        /// Closes everything; with flush, what was already sent is delivered first.
        internal abstract void Shutdown(bool flush);
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>(StringComparer.Ordinal);

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            handlers[name] = callback;
        }

        /// Sends a copy of what the writer holds; the writer can be sent again.
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (messageName == null) throw new ArgumentNullException(nameof(messageName));
            manager.SendNamed(messageName, clientId, messageStream.Written, networkDelivery);
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (!handlers.TryGetValue(name, out var handler) || handler == null) return;
            var reader = new FastBufferReader(payload, Allocator.Temp);
            try { handler(sender, reader); }
            catch (Exception e) { Debug.LogException(e); }
            finally { reader.Dispose(); }
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // What the manager says to its peers, first byte of each transport payload.
        const byte MsgConnectionRequest = 1, MsgApproved = 2, MsgDisconnect = 3, MsgNamed = 4, MsgTime = 5;
        const double TimeSyncInterval = 1.0;

        public struct ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            public bool Pending;
            public string Reason;
        }

        sealed class PendingClient
        {
            public ulong id;
            public double since;
            public ConnectionApprovalResponse response;
        }

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        public event Action OnServerStarted;
        public event Action OnClientStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnTransportFailure;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// Why this client was disconnected (the server's reason, if it gave one).
        public string DisconnectReason { get; private set; } = "";

        public IReadOnlyList<ulong> ConnectedClientsIds => connected;

        public CustomMessagingManager CustomMessagingManager { get; private set; }

        /// The server's clock: on the server, seconds since it started; on a client, the server's last reported
        /// time advanced by the local clock and half the round trip.
        public NetworkTime ServerTime => new NetworkTime(NetworkConfig?.TickRate ?? 30, CurrentServerTime());

        readonly List<ulong> connected = new List<ulong>();
        readonly List<PendingClient> pending = new List<PendingClient>();
        readonly HashSet<ulong> awaitingRequest = new HashSet<ulong>();
        NetworkTransport transport;
        bool hooked, discardOnShutdown, toldWhy;
        double serverStartedAt, syncedServerTime, syncedAt = -1, nextTimeSync;

        public NetworkManager()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        void OnEnable()
        {
            if (Singleton == null) Singleton = this;
        }

        public void SetSingleton() => Singleton = this;

        static double Clock => Time.realtimeSinceStartupAsDouble;

        double CurrentServerTime()
        {
            if (!IsListening) return 0;
            if (IsServer) return Clock - serverStartedAt;
            if (syncedAt < 0) return 0;
            return syncedServerTime + (Clock - syncedAt) + transport.GetCurrentRtt(ServerClientId) / 2000.0;
        }

        bool Begin(bool server, bool client)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning("[Netcode] Cannot start: the NetworkManager is already running or shutting down.");
                return false;
            }
            transport = NetworkConfig?.NetworkTransport;
            if (transport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            connected.Clear(); pending.Clear(); awaitingRequest.Clear();
            DisconnectReason = "";
            toldWhy = false;
            LocalClientId = ServerClientId;
            IsConnectedClient = false;
            syncedAt = -1;
            if (!(server ? transport.StartServer() : transport.StartClient()))
            {
                Debug.LogError("[Netcode] The transport failed to start.");
                return false;
            }
            IsServer = server; IsClient = client; IsListening = true;
            serverStartedAt = Clock; nextTimeSync = 0;
            if (!hooked) { Engine.EarlyUpdate += NetworkUpdate; hooked = true; }
            return true;
        }

        public bool StartServer()
        {
            if (!Begin(true, false)) return false;
            OnServerStarted?.Invoke();
            return true;
        }

        public bool StartHost()
        {
            if (!Begin(true, true)) return false;
            var response = Approve(ServerClientId, NetworkConfig.ConnectionData);
            if (!response.Approved)
            {
                Debug.LogWarning("[Netcode] The host's own connection was not approved" + (string.IsNullOrEmpty(response.Reason) ? "." : ": " + response.Reason));
                DisconnectReason = response.Reason ?? "";
                ShutdownNow();
                return false;
            }
            connected.Add(ServerClientId);
            IsConnectedClient = true;
            OnServerStarted?.Invoke();
            OnClientStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!Begin(false, true)) return false;
            OnClientStarted?.Invoke();
            return true;
        }

        /// Stops at the start of the next frame; messages already sent are delivered unless discarded.
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            discardOnShutdown = discardMessageQueue;
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, "");

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (!IsServer) throw new InvalidOperationException("Only the server can disconnect clients.");
            if (clientId == ServerClientId) throw new InvalidOperationException("The host cannot disconnect itself: use Shutdown.");
            if (!connected.Contains(clientId) && !awaitingRequest.Contains(clientId) && pending.TrueForAll(p => p.id != clientId)) return;
            awaitingRequest.Remove(clientId); requestWaitSince.Remove(clientId);
            pending.RemoveAll(p => p.id == clientId);
            transport.Send(clientId, Frame(MsgDisconnect, w => WriteString(w, reason ?? "")), NetworkDelivery.ReliableSequenced);
            transport.Disconnect(clientId);
            DropClient(clientId, true);
        }

        ConnectionApprovalResponse Approve(ulong id, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = true };
            var callback = ConnectionApprovalCallback;
            if (NetworkConfig.ConnectionApproval && callback != null)
            {
                response.Approved = false;
                try { callback(new ConnectionApprovalRequest { Payload = payload ?? Array.Empty<byte>(), ClientNetworkId = id }, response); }
                catch (Exception e) { Debug.LogException(e); response.Approved = false; response.Pending = false; }
            }
            return response;
        }

        void NetworkUpdate()
        {
            if (!IsListening) return;
            while (IsListening && transport != null && transport.PollEvent(out var e))
            {
                switch (e.kind)
                {
                    case NetworkTransport.EventKind.Connect: Connected(e.connection); break;
                    case NetworkTransport.EventKind.Data: Received(e.connection, e.payload); break;
                    case NetworkTransport.EventKind.Disconnect: Disconnected(e.connection, e.reason); break;
                }
            }
            if (!IsListening) return;
            if (IsServer) ServerTick();
            if (ShutdownInProgress) ShutdownNow();
        }

        void ServerTick()
        {
            double now = Clock;
            foreach (var p in pending.ToArray())
            {
                if (!p.response.Pending) { pending.Remove(p); Conclude(p.id, p.response); }
                else if (now - p.since > NetworkConfig.ClientConnectionBufferTimeout) { pending.Remove(p); p.response.Approved = false; p.response.Pending = false; Conclude(p.id, p.response); }
            }
            foreach (var id in new List<ulong>(awaitingRequest))
                if (requestWaitSince.TryGetValue(id, out var since) && now - since > NetworkConfig.ClientConnectionBufferTimeout)
                {
                    awaitingRequest.Remove(id); requestWaitSince.Remove(id);
                    transport.Disconnect(id);
                }
            if (now >= nextTimeSync)
            {
                nextTimeSync = now + TimeSyncInterval;
                foreach (var id in connected)
                    if (id != ServerClientId) transport.Send(id, Frame(MsgTime, w => w.AddRange(BitConverter.GetBytes(CurrentServerTime()))), NetworkDelivery.Unreliable);
            }
        }

        readonly Dictionary<ulong, double> requestWaitSince = new Dictionary<ulong, double>();

        void Connected(ulong connection)
        {
            if (IsServer)
            {
                awaitingRequest.Add(connection);
                requestWaitSince[connection] = Clock;
            }
            else
            {
                var data = NetworkConfig.ConnectionData ?? Array.Empty<byte>();
                transport.Send(NetworkTransport.ServerConnection, Frame(MsgConnectionRequest, w => w.AddRange(data)), NetworkDelivery.ReliableSequenced);
            }
        }

        void Received(ulong connection, byte[] payload)
        {
            if (payload == null || payload.Length == 0) return;
            var body = payload.AsSpan(1);
            switch (payload[0])
            {
                case MsgConnectionRequest when IsServer && awaitingRequest.Remove(connection):
                    requestWaitSince.Remove(connection);
                    var response = Approve(connection, body.ToArray());
                    if (response.Pending) pending.Add(new PendingClient { id = connection, since = Clock, response = response });
                    else Conclude(connection, response);
                    break;
                case MsgApproved when !IsServer && !IsConnectedClient && body.Length >= 16:
                    LocalClientId = BitConverter.ToUInt64(body);
                    syncedServerTime = BitConverter.ToDouble(body.Slice(8)); syncedAt = Clock;
                    connected.Clear(); connected.Add(LocalClientId);
                    IsConnectedClient = true;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case MsgTime when !IsServer && body.Length >= 8:
                    syncedServerTime = BitConverter.ToDouble(body); syncedAt = Clock;
                    break;
                case MsgDisconnect when !IsServer:
                    int at = 0;
                    DisconnectReason = ReadString(body, ref at) ?? "";
                    toldWhy = true;
                    break;
                case MsgNamed:
                    if (IsServer && !connected.Contains(connection)) return;
                    if (!IsServer && !IsConnectedClient) return;
                    int offset = 0;
                    string name = ReadString(body, ref offset);
                    if (name == null) return;
                    CustomMessagingManager.Deliver(name, IsServer ? connection : ServerClientId, body.Slice(offset).ToArray());
                    break;
            }
        }

        void Conclude(ulong id, ConnectionApprovalResponse response)
        {
            if (!IsListening) return;
            if (!response.Approved)
            {
                transport.Send(id, Frame(MsgDisconnect, w => WriteString(w, response.Reason ?? "")), NetworkDelivery.ReliableSequenced);
                transport.Disconnect(id);
                return;
            }
            connected.Add(id);
            transport.Send(id, Frame(MsgApproved, w => { w.AddRange(BitConverter.GetBytes(id)); w.AddRange(BitConverter.GetBytes(CurrentServerTime())); }), NetworkDelivery.ReliableSequenced);
            OnClientConnectedCallback?.Invoke(id);
        }

        void Disconnected(ulong connection, string reason)
        {
            if (reason == UnityTransportFailure)
            {
                ShutdownNow();
                OnTransportFailure?.Invoke();
                return;
            }
            if (IsServer)
            {
                awaitingRequest.Remove(connection); requestWaitSince.Remove(connection);
                pending.RemoveAll(p => p.id == connection);
                DropClient(connection, true);
                return;
            }
            // The server went away or turned this client down: the client stops.
            if (!toldWhy) DisconnectReason = reason ?? "";
            var id = LocalClientId;
            ShutdownNow();
            OnClientDisconnectCallback?.Invoke(id);
        }

        /// The reason a transport gives when it could not run at all (as opposed to a connection that ended).
        internal const string UnityTransportFailure = "transport failure";

        void DropClient(ulong id, bool notify)
        {
            if (!connected.Remove(id)) return;
            if (notify) OnClientDisconnectCallback?.Invoke(id);
        }

        internal void SendNamed(string name, ulong clientId, ReadOnlySpan<byte> payload, NetworkDelivery delivery)
        {
            if (!IsListening) throw new InvalidOperationException("Cannot send a named message: the NetworkManager is not listening.");
            if (IsServer)
            {
                if (clientId == ServerClientId)
                {
                    if (IsHost) CustomMessagingManager.Deliver(name, ServerClientId, payload.ToArray());
                    return;
                }
                if (!connected.Contains(clientId)) return;
            }
            else
            {
                if (clientId != ServerClientId) throw new InvalidOperationException("A client can only send named messages to the server.");
                if (!IsConnectedClient) return;
            }
            var bytes = payload.ToArray();
            transport.Send(IsServer ? clientId : NetworkTransport.ServerConnection, Frame(MsgNamed, w => { WriteString(w, name); w.AddRange(bytes); }), delivery);
        }

        void ShutdownNow()
        {
            bool wasServer = IsServer;
            if (transport != null && IsListening)
            {
                if (wasServer && !discardOnShutdown)
                    foreach (var id in connected)
                        if (id != ServerClientId) transport.Send(id, Frame(MsgDisconnect, w => WriteString(w, "Host disconnected")), NetworkDelivery.ReliableSequenced);
                transport.Shutdown(!discardOnShutdown);
            }
            IsListening = IsServer = IsClient = IsConnectedClient = false;
            ShutdownInProgress = false;
            discardOnShutdown = false;
            connected.Clear(); pending.Clear(); awaitingRequest.Clear(); requestWaitSince.Clear();
            if (hooked) { Engine.EarlyUpdate -= NetworkUpdate; hooked = false; }
        }

        internal override void OnDestroyObject()
        {
            if (IsListening) ShutdownNow();
            if (Singleton == this) Singleton = null;
            base.OnDestroyObject();
        }

        static byte[] Frame(byte kind, Action<List<byte>> write)
        {
            var bytes = new List<byte> { kind };
            write(bytes);
            return bytes.ToArray();
        }

        static void WriteString(List<byte> to, string s)
        {
            var utf8 = Encoding.UTF8.GetBytes(s);
            to.AddRange(BitConverter.GetBytes(utf8.Length));
            to.AddRange(utf8);
        }

        static string ReadString(ReadOnlySpan<byte> from, ref int offset)
        {
            if (from.Length - offset < 4) return null;
            int length = BitConverter.ToInt32(from.Slice(offset));
            if (length < 0 || length > from.Length - offset - 4) return null;
            var s = Encoding.UTF8.GetString(from.Slice(offset + 4, length));
            offset += 4 + length;
            return s;
        }
    }
}
