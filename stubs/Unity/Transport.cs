// Stand-in for Unity Transport as the game reaches it: Unity.Netcode.Transports.UTP.UnityTransport (the
// NetworkManager's transport component), Unity.Networking.Transport (NetworkEndpoint, NetworkFamily) and
// Unity.Networking.Transport.Relay (RelayServerData and its allocation id, connection data and HMAC key).
// Written from the game's calls. Bytes travel over TCP between processes on this machine, in length-prefixed
// frames; unreliable deliveries are carried reliably. Directly, a host listens on the address and port given by
// SetConnectionData and clients connect to them. Through a relay (SetRelayServerData), the relay endpoint is served
// by the host itself (the stand-in Multiplayer service allocates it on this machine, see Services.cs): the host
// listens there and only admits clients whose relay data names the host's allocation and is signed with the
// allocation's HMAC key; with secure relay data (IsSecure), every later frame is sealed with AES-GCM under a key derived
// from the HMAC key and the client's allocation. Each side pings the other to measure the round trip; a peer silent
// for 10 s is dropped.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using Unity.Netcode;
using Unity.Networking.Transport;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Networking.Transport
{
    public enum NetworkFamily
    {
        Invalid = 0,
        Ipv4 = 2,
        Ipv6 = 23,
    }

    [InlineArray(16)]
    internal struct EndpointAddress
    {
        byte element0;
    }

    /// An IP address and port, held by value.
    public struct NetworkEndpoint : IEquatable<NetworkEndpoint>
    {
        NetworkFamily family;
        ushort port;
        EndpointAddress address;

        public readonly NetworkFamily Family => family;
        public readonly ushort Port => port;
        public readonly bool IsValid => family != NetworkFamily.Invalid;
        public readonly bool IsAny => IsValid && IP.Equals(family == NetworkFamily.Ipv4 ? IPAddress.Any : IPAddress.IPv6Any);
        public readonly bool IsLoopback => IsValid && (IP.Equals(IPAddress.Loopback) || IP.Equals(IPAddress.IPv6Loopback));
        internal readonly string Address => IsValid ? IP + ":" + port : "";

        internal static NetworkEndpoint From(IPAddress ip, ushort port)
        {
            var e = new NetworkEndpoint { port = port };
            if (ip == null) return e;
            if (ip.AddressFamily == AddressFamily.InterNetwork) e.family = NetworkFamily.Ipv4;
            else if (ip.AddressFamily == AddressFamily.InterNetworkV6) e.family = NetworkFamily.Ipv6;
            else return default;
            ip.GetAddressBytes().CopyTo((Span<byte>)e.address);
            return e;
        }

        internal readonly IPAddress IP
        {
            get
            {
                ReadOnlySpan<byte> bytes = address;
                return family switch
                {
                    NetworkFamily.Ipv4 => new IPAddress(bytes.Slice(0, 4)),
                    NetworkFamily.Ipv6 => new IPAddress(bytes),
                    _ => null,
                };
            }
        }

        internal readonly IPEndPoint ToIPEndPoint() => IsValid ? new IPEndPoint(IP, port) : null;

        public readonly bool Equals(NetworkEndpoint other) => family == other.family && port == other.port && ((ReadOnlySpan<byte>)address).SequenceEqual(other.address);
        public override readonly bool Equals(object obj) => obj is NetworkEndpoint other && Equals(other);
        public override readonly int GetHashCode() => HashCode.Combine(family, port, IP);
        public static bool operator ==(NetworkEndpoint a, NetworkEndpoint b) => a.Equals(b);
        public static bool operator !=(NetworkEndpoint a, NetworkEndpoint b) => !a.Equals(b);
        public override readonly string ToString() => Address;
    }
}

namespace Unity.Networking.Transport.Relay
{
    [InlineArray(16)]
    internal struct Bytes16 { byte element0; }

    [InlineArray(255)]
    internal struct Bytes255 { byte element0; }

    [InlineArray(64)]
    internal struct Bytes64 { byte element0; }

    /// The id of one player's relay allocation.
    public struct RelayAllocationId : IEquatable<RelayAllocationId>
    {
        internal Bytes16 value;

        internal static RelayAllocationId From(ReadOnlySpan<byte> bytes)
        {
            var id = new RelayAllocationId();
            bytes.Slice(0, Math.Min(16, bytes.Length)).CopyTo(id.value);
            return id;
        }

        internal readonly byte[] ToArray() => ((ReadOnlySpan<byte>)value).ToArray();

        public readonly bool Equals(RelayAllocationId other) => ((ReadOnlySpan<byte>)value).SequenceEqual(other.value);
        public override readonly bool Equals(object obj) => obj is RelayAllocationId other && Equals(other);
        public override readonly int GetHashCode() => Convert.ToBase64String(ToArray()).GetHashCode();
        public static bool operator ==(RelayAllocationId a, RelayAllocationId b) => a.Equals(b);
        public static bool operator !=(RelayAllocationId a, RelayAllocationId b) => !a.Equals(b);
    }

    /// The opaque connection data of an allocation (255 bytes).
    public struct RelayConnectionData
    {
        internal Bytes255 value;

        internal static RelayConnectionData From(ReadOnlySpan<byte> bytes)
        {
            var data = new RelayConnectionData();
            bytes.Slice(0, Math.Min(255, bytes.Length)).CopyTo(data.value);
            return data;
        }

        internal readonly byte[] ToArray() => ((ReadOnlySpan<byte>)value).ToArray();
    }

    /// The key that signs a player's messages to the relay (64 bytes).
    public struct RelayHMACKey
    {
        internal Bytes64 value;

        internal static RelayHMACKey From(ReadOnlySpan<byte> bytes)
        {
            var key = new RelayHMACKey();
            bytes.Slice(0, Math.Min(64, bytes.Length)).CopyTo(key.value);
            return key;
        }

        internal readonly byte[] ToArray() => ((ReadOnlySpan<byte>)value).ToArray();
    }

    /// What a player needs to reach the relay: its endpoint, the player's allocation and the host's.
    public readonly struct RelayServerData
    {
        public readonly NetworkEndpoint Endpoint;
        public readonly RelayAllocationId AllocationId;
        public readonly RelayConnectionData ConnectionData;
        public readonly RelayConnectionData HostConnectionData;
        public readonly RelayHMACKey HMACKey;
        public readonly byte IsSecure;
        public readonly byte IsWebSocket;

        internal RelayServerData(NetworkEndpoint endpoint, RelayAllocationId allocationId, RelayConnectionData connectionData,
            RelayConnectionData hostConnectionData, RelayHMACKey key, bool isSecure, bool isWebSocket)
        {
            Endpoint = endpoint;
            AllocationId = allocationId;
            ConnectionData = connectionData;
            HostConnectionData = hostConnectionData;
            HMACKey = key;
            IsSecure = (byte)(isSecure ? 1 : 0);
            IsWebSocket = (byte)(isWebSocket ? 1 : 0);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        // Frame kinds on the wire.
        const byte Hello = 1, Welcome = 2, Data = 3, Ping = 4, Pong = 5, Sealed = 6;
        const double PingInterval = 0.5, SilenceLimit = 10, ConnectAttemptSeconds = 1;
        const int MaxConnectAttempts = 60, MaxFrame = 16 * 1024 * 1024;

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        bool relay;
        RelayServerData relayData;
        Run current;
        readonly ConcurrentQueue<TransportEvent> events = new ConcurrentQueue<TransportEvent>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
            relay = false;
        }

        public void SetRelayServerData(RelayServerData serverData)
        {
            relayData = serverData;
            relay = true;
        }

        /// Round-trip time in milliseconds to a client (on the server) or to the server (on a client).
        public override ulong GetCurrentRtt(ulong clientId)
        {
            var run = current;
            if (run == null) return 0;
            ulong key = run.listener != null ? clientId : ServerConnection;
            return run.links.TryGetValue(key, out var link) ? (ulong)Math.Round(link.rtt * 1000) : 0;
        }

        /// One start of the transport, until it shuts down: its sockets and threads.
        sealed class Run
        {
            public volatile bool live = true;
            public bool relay;
            public RelayServerData relayData;
            public TcpListener listener;
            public Timer heartbeat;
            public long nextId;
            public readonly ConcurrentDictionary<ulong, Link> links = new ConcurrentDictionary<ulong, Link>();
        }

        sealed class Link
        {
            public ulong id;
            public TcpClient socket;
            public NetworkStream stream;
            public readonly BlockingCollection<byte[]> outgoing = new BlockingCollection<byte[]>();
            public volatile bool admitted, closing, silent;
            public double heard, rtt;
            // A secure relay connection seals every frame after the client's hello (AES-GCM, one counter each way).
            public readonly object order = new object();
            public bool server, sealedIn;
            public AesGcm sealOut, openIn;
            public long sent, received;

            public void Seal(byte[] key)
            {
                sealOut = new AesGcm(key, 16);
                openIn = new AesGcm(key, 16);
            }
        }

        static byte[] Nonce(bool fromServer, long counter)
        {
            var nonce = new byte[12];
            nonce[0] = (byte)(fromServer ? 1 : 0);
            BitConverter.TryWriteBytes(nonce.AsSpan(4), counter);
            return nonce;
        }

        static byte[] SessionKey(byte[] key, byte[] allocation, byte[] data)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes("relay session").Concat(allocation).Concat(data).ToArray());
        }

        static double Now => clock.Elapsed.TotalSeconds;

        void Raise(Run run, TransportEvent e)
        {
            if (run.live && current == run) events.Enqueue(e);
        }

        internal override bool StartServer()
        {
            Stop(false);
            IPEndPoint at;
            if (relay)
            {
                at = relayData.Endpoint.ToIPEndPoint();
                if (at == null) { Debug.LogError("[UnityTransport] The relay server data has no valid endpoint."); return false; }
            }
            else
            {
                var listen = string.IsNullOrEmpty(ConnectionData.ServerListenAddress) ? ConnectionData.Address : ConnectionData.ServerListenAddress;
                if (!IPAddress.TryParse(listen ?? "", out var ip)) { Debug.LogError("[UnityTransport] Invalid listen address: " + listen); return false; }
                at = new IPEndPoint(ip, ConnectionData.Port);
            }
            var run = new Run { relay = relay, relayData = relayData };
            try
            {
                run.listener = new TcpListener(at);
                run.listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError("[UnityTransport] Server failed to bind to " + at + ": " + e.Message);
                return false;
            }
            current = run;
            new Thread(() => AcceptLoop(run)) { IsBackground = true, Name = "UnityTransport accept" }.Start();
            run.heartbeat = new Timer(_ => Beat(run), null, TimeSpan.FromSeconds(PingInterval), TimeSpan.FromSeconds(PingInterval));
            return true;
        }

        internal override bool StartClient()
        {
            Stop(false);
            IPEndPoint to;
            if (relay) to = relayData.Endpoint.ToIPEndPoint();
            else to = IPAddress.TryParse(ConnectionData.Address ?? "", out var ip) ? new IPEndPoint(ip, ConnectionData.Port) : null;
            if (to == null)
            {
                Debug.LogError("[UnityTransport] Invalid " + (relay ? "relay endpoint." : "address: " + ConnectionData.Address));
                return false;
            }
            var run = new Run { relay = relay, relayData = relayData };
            current = run;
            var hello = HelloBody(run);
            new Thread(() => Connect(run, to, hello)) { IsBackground = true, Name = "UnityTransport connect" }.Start();
            run.heartbeat = new Timer(_ => Beat(run), null, TimeSpan.FromSeconds(PingInterval), TimeSpan.FromSeconds(PingInterval));
            return true;
        }

        // A client's introduction: through a relay, its allocation and connection data, the host's connection data it
        // wants to reach, and the HMAC of its allocation and connection data under the allocation's key.
        static byte[] HelloBody(Run run)
        {
            if (!run.relay) return new byte[] { 0 };
            byte mode = (byte)(run.relayData.IsSecure == 1 ? 2 : 1);
            var allocation = run.relayData.AllocationId.ToArray();
            var data = run.relayData.ConnectionData.ToArray();
            using var hmac = new HMACSHA256(run.relayData.HMACKey.ToArray());
            var mac = hmac.ComputeHash(allocation.Concat(data).ToArray());
            return new byte[] { mode }.Concat(allocation).Concat(data).Concat(run.relayData.HostConnectionData.ToArray()).Concat(mac).ToArray();
        }

        static bool Admits(Run run, byte[] hello)
        {
            if (!run.relay) return hello.Length == 1 && hello[0] == 0;
            if (hello.Length != 1 + 16 + 255 + 255 + 32 || hello[0] != (run.relayData.IsSecure == 1 ? 2 : 1)) return false;
            var allocation = hello.AsSpan(1, 16).ToArray();
            var data = hello.AsSpan(17, 255).ToArray();
            var host = hello.AsSpan(272, 255);
            var mac = hello.AsSpan(527, 32);
            if (!host.SequenceEqual(run.relayData.ConnectionData.ToArray())) return false;
            using var hmac = new HMACSHA256(run.relayData.HMACKey.ToArray());
            var expected = hmac.ComputeHash(allocation.Concat(data).ToArray());
            return CryptographicOperations.FixedTimeEquals(expected, mac);
        }

        void AcceptLoop(Run run)
        {
            while (run.live)
            {
                TcpClient socket;
                try { socket = run.listener.AcceptTcpClient(); }
                catch (Exception e)
                {
                    if (run.live)
                    {
                        Debug.LogError("[UnityTransport] The server stopped accepting connections: " + e.Message);
                        Raise(run, new TransportEvent { kind = EventKind.Disconnect, connection = ulong.MaxValue, reason = NetworkManager.UnityTransportFailure });
                    }
                    return;
                }
                socket.NoDelay = true;
                var link = new Link { id = (ulong)Interlocked.Increment(ref run.nextId), socket = socket, stream = socket.GetStream(), heard = Now, server = true };
                run.links[link.id] = link;
                Start(run, link, true);
            }
        }

        void Connect(Run run, IPEndPoint to, byte[] hello)
        {
            for (int attempt = 0; attempt < MaxConnectAttempts && run.live; attempt++)
            {
                var started = Now;
                var socket = new TcpClient(to.AddressFamily) { NoDelay = true };
                try
                {
                    if (socket.ConnectAsync(to.Address, to.Port).Wait(TimeSpan.FromSeconds(ConnectAttemptSeconds)) && socket.Connected)
                    {
                        if (!run.live) { socket.Dispose(); return; }
                        var link = new Link { id = ServerConnection, socket = socket, stream = socket.GetStream(), heard = Now };
                        Enqueue(link, Hello, hello);
                        if (hello[0] == 2) link.Seal(SessionKey(run.relayData.HMACKey.ToArray(), run.relayData.AllocationId.ToArray(), run.relayData.ConnectionData.ToArray()));
                        run.links[ServerConnection] = link;
                        Start(run, link, false);
                        return;
                    }
                }
                catch (Exception) { }
                socket.Dispose();
                var rest = ConnectAttemptSeconds - (Now - started);
                if (rest > 0 && run.live) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
            Raise(run, new TransportEvent { kind = EventKind.Disconnect, connection = ServerConnection, reason = "" });
        }

        void Start(Run run, Link link, bool serverSide)
        {
            new Thread(() => Write(run, link)) { IsBackground = true, Name = "UnityTransport send " + link.id }.Start();
            new Thread(() => Read(run, link, serverSide)) { IsBackground = true, Name = "UnityTransport receive " + link.id }.Start();
        }

        static void Write(Run run, Link link)
        {
            try
            {
                foreach (var frame in link.outgoing.GetConsumingEnumerable())
                    link.stream.Write(frame, 0, frame.Length);
            }
            catch (Exception) { }
            finally
            {
                try { link.socket.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
                // Closed from this side: the peer reads to the end and closes; the socket goes then, or after a grace.
                if (link.closing) System.Threading.Tasks.Task.Delay(2000).ContinueWith(_ => Close(run, link));
            }
        }

        void Read(Run run, Link link, bool serverSide)
        {
            try
            {
                var header = new byte[5];
                while (true)
                {
                    if (!Fill(link.stream, header, 5)) break;
                    int length = BitConverter.ToInt32(header, 0);
                    if (length < 1 || length > MaxFrame) break;
                    var body = new byte[length - 1];
                    if (!Fill(link.stream, body, body.Length)) break;
                    link.heard = Now;
                    byte kind = header[4];
                    if (kind == Sealed)
                    {
                        if (link.openIn == null || body.Length < 17) break;
                        var plain = new byte[body.Length - 16];
                        link.openIn.Decrypt(Nonce(!link.server, link.received++), body.AsSpan(0, plain.Length), body.AsSpan(plain.Length), plain);
                        link.sealedIn = true;
                        kind = plain[0];
                        body = plain.AsSpan(1).ToArray();
                    }
                    else if (link.sealedIn) break;
                    switch (kind)
                    {
                        case Hello when serverSide && !link.admitted:
                            if (!Admits(run, body))
                            {
                                Debug.LogWarning("[UnityTransport] Refused a connection that does not belong to this " + (run.relay ? "relay allocation." : "server."));
                                return;
                            }
                            if (body[0] == 2)
                            {
                                link.Seal(SessionKey(run.relayData.HMACKey.ToArray(), body.AsSpan(1, 16).ToArray(), body.AsSpan(17, 255).ToArray()));
                                link.sealedIn = true;
                            }
                            link.admitted = true;
                            Enqueue(link, Welcome, Array.Empty<byte>());
                            Raise(run, new TransportEvent { kind = EventKind.Connect, connection = link.id });
                            break;
                        case Welcome when !serverSide && !link.admitted:
                            link.admitted = true;
                            Raise(run, new TransportEvent { kind = EventKind.Connect, connection = link.id });
                            break;
                        case Data when link.admitted:
                            Raise(run, new TransportEvent { kind = EventKind.Data, connection = link.id, payload = body });
                            break;
                        case Ping:
                            Enqueue(link, Pong, body);
                            break;
                        case Pong when body.Length == 8:
                            link.rtt = Math.Max(0, Now - BitConverter.ToDouble(body, 0));
                            break;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                bool ours = link.closing;
                Close(run, link);
                // A server that closes without a word has gone: the client reads it as the host disconnecting.
                string reason = link.silent ? (serverSide ? "The client took too long to answer." : "The host took too long to answer.")
                    : serverSide ? "" : "Host disconnected";
                if (!ours && (link.admitted || !serverSide))
                    Raise(run, new TransportEvent { kind = EventKind.Disconnect, connection = link.id, reason = link.admitted ? reason : "" });
            }
        }

        static bool Fill(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        static void Enqueue(Link link, byte kind, byte[] body)
        {
            lock (link.order)
            {
                if (link.sealOut != null)
                {
                    var plain = new byte[1 + body.Length];
                    plain[0] = kind;
                    body.CopyTo(plain, 1);
                    var cipher = new byte[plain.Length + 16];
                    link.sealOut.Encrypt(Nonce(link.server, link.sent++), plain, cipher.AsSpan(0, plain.Length), cipher.AsSpan(plain.Length));
                    kind = Sealed;
                    body = cipher;
                }
                var frame = new byte[5 + body.Length];
                BitConverter.TryWriteBytes(frame.AsSpan(0, 4), body.Length + 1);
                frame[4] = kind;
                body.CopyTo(frame, 5);
                try { link.outgoing.Add(frame); } catch (InvalidOperationException) { }
            }
        }

        static void Close(Run run, Link link)
        {
            run.links.TryRemove(new KeyValuePair<ulong, Link>(link.id, link));
            try { link.outgoing.CompleteAdding(); } catch (ObjectDisposedException) { }
            try { link.socket.Dispose(); } catch (Exception) { }
        }

        static void Beat(Run run)
        {
            var now = Now;
            foreach (var link in run.links.Values)
            {
                if (now - link.heard > SilenceLimit)
                {
                    link.silent = true;
                    try { link.socket.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
                    try { link.socket.Dispose(); } catch (Exception) { }
                    continue;
                }
                Enqueue(link, Ping, BitConverter.GetBytes(now));
            }
        }

        internal override bool PollEvent(out TransportEvent e) => events.TryDequeue(out e);

        internal override void Send(ulong connection, byte[] payload, NetworkDelivery delivery)
        {
            var run = current;
            if (run != null && run.links.TryGetValue(connection, out var link) && link.admitted && !link.closing) Enqueue(link, Data, payload);
        }

        internal override void Disconnect(ulong connection)
        {
            var run = current;
            if (run == null || !run.links.TryGetValue(connection, out var link)) return;
            link.closing = true;
            try { link.outgoing.CompleteAdding(); } catch (ObjectDisposedException) { }
        }

        internal override void Shutdown(bool flush) => Stop(flush);

        // Ends the current run; with flush, each connection is closed once what was queued for it has been sent.
        void Stop(bool flush)
        {
            var run = current;
            current = null;
            while (events.TryDequeue(out _)) { }
            if (run == null) return;
            run.live = false;
            run.heartbeat?.Dispose();
            try { run.listener?.Stop(); } catch (Exception) { }
            foreach (var link in run.links.Values)
            {
                link.closing = true;
                if (flush) { try { link.outgoing.CompleteAdding(); } catch (ObjectDisposedException) { } }
                else Close(run, link);
            }
        }

        internal override void OnDestroyObject()
        {
            Stop(false);
            base.OnDestroyObject();
        }
    }
}
