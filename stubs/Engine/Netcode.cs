// Stand-in for the engine's networking (Unity.Netcode, Unity.Collections): a NetworkManager with
// spawned objects and named messages, and the byte buffers they carry; named messages travel
// between processes over a loopback TCP port (the transport). Not the engine's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        MemoryStream m_Stream;

        /// <summary>
        /// Size, allocator and maxSize are ignored and the stream grows as needed. WriteValueSafe
        /// therefore never throws OverflowException, which the library's fixed-size writer does
        /// when it runs out of room.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => m_Stream = new MemoryStream(size);

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            m_Stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        public byte[] ToArray() => m_Stream.ToArray();
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] m_Data;
        int m_Position;

        public FastBufferReader(byte[] data, Allocator allocator) { m_Data = data; m_Position = 0; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (m_Position + size > m_Data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(m_Data.AsSpan(m_Position, size));
            m_Position += size;
        }

        public void Dispose() { }
    }

    public sealed class NetworkClient
    {
        public ulong ClientId;
    }

    public sealed class NetworkConfig
    {
        public GameObject PlayerPrefab;
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager m_Manager;
        internal readonly Dictionary<string, HandleNamedMessageDelegate> m_Handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => m_Manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => m_Handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => m_Handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored. Every message goes in order over the one TCP link, or
        /// straight into the inbox when it is addressed to this process.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            m_Manager.Send(clientId, name, messageStream.ToArray());

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (m_Handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    /// <summary>
    /// The session: a host (server and local client 0) or a client. Socket threads queue what
    /// arrives; Update handles it on the main thread.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        /// <summary>A message, or (name null) a client that joined (payload empty) or a link gone (payload null). New each session.</summary>
        ConcurrentQueue<(ulong sender, string name, byte[] payload)> m_Inbox = new();
        /// <summary>The host's link to each client; a client's link to the host under ServerClientId.</summary>
        readonly ConcurrentDictionary<ulong, NetworkStream> m_Links = new();
        TcpListener m_Listener;
        ulong m_LastClientId;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new();
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>
        /// Readable on a client too, where the library throws NotServerException.
        /// </summary>
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();

        void Awake() => Singleton = this;

        public void SetSingleton() => Singleton = this;

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>
        /// Only sets the session flags, where the library's StartHost starts the transport itself.
        /// Clients can join only after Listen opens the port.
        /// </summary>
        public bool StartHost()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = IsServer = IsClient = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            return true;
        }

        /// <summary>The transport: the host takes clients on 127.0.0.1:port (0: a free one) and tells each its id (1, 2, ...). Returns the port.</summary>
        public int Listen(int port)
        {
            var listener = m_Listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var inbox = m_Inbox;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var link = new NetworkStream(listener.AcceptSocket(), true);
                        ulong id = ++m_LastClientId;
                        link.Write(BitConverter.GetBytes(id));
                        m_Links[id] = link;
                        inbox.Enqueue((id, null, Array.Empty<byte>()));
                        Read(id, link, inbox);
                    }
                }
                catch (Exception) { }   // the listener stopped
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Joins the host on 127.0.0.1:port. Spawned ids start again, as the host's did.</summary>
        public bool StartClient(int port)
        {
            if (IsListening) return false;
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };
            socket.Connect(IPAddress.Loopback, port);
            var link = new NetworkStream(socket, true);
            var id = new byte[8];
            link.ReadExactly(id);
            socket.ReceiveTimeout = 0;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = IsClient = IsConnectedClient = true;
            LocalClientId = BitConverter.ToUInt64(id);
            foreach (var o in SpawnManager.SpawnedObjects.Values) o.IsSpawned = false;
            SpawnManager.SpawnedObjects.Clear();
            m_LastId = 0;
            m_Links[ServerClientId] = link;
            Read(ServerClientId, link, m_Inbox);
            return true;
        }

        /// <summary>Queues each frame (sender, name, payload) from the link, then the link gone.</summary>
        static void Read(ulong id, NetworkStream link, ConcurrentQueue<(ulong, string, byte[])> inbox) => new Thread(() =>
        {
            var reader = new BinaryReader(link);
            try { while (true) inbox.Enqueue((reader.ReadUInt64(), reader.ReadString(), reader.ReadBytes(reader.ReadInt32()))); }
            catch (Exception) { }   // closed by either side
            inbox.Enqueue((id, null, null));
        }) { IsBackground = true }.Start();

        public void Shutdown()
        {
            m_Listener?.Stop();
            m_Listener = null;
            foreach (var link in m_Links.Values) link.Dispose();
            m_Links.Clear();
            IsListening = IsServer = IsClient = IsConnectedClient = false;
            ConnectedClients.Clear();
            m_Inbox = new();
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!IsListening) return;
            if (clientId == LocalClientId) m_Inbox.Enqueue((LocalClientId, name, payload));
            else if (m_Links.TryGetValue(clientId, out var link))
            {
                var frame = new MemoryStream();
                using (var writer = new BinaryWriter(frame)) { writer.Write(LocalClientId); writer.Write(name); writer.Write(payload.Length); writer.Write(payload); }
                try { link.Write(frame.ToArray()); } catch (IOException) { }   // its reader reports the link gone
            }
        }

        void Update()
        {
            while (m_Inbox.TryDequeue(out var m))
            {
                if (m.name != null) CustomMessagingManager?.Deliver(m.sender, m.name, m.payload);
                else if (!IsServer) Shutdown();   // the host is gone
                else if (m.payload != null) ConnectedClients[m.sender] = new NetworkClient { ClientId = m.sender };
                else
                {
                    ConnectedClients.Remove(m.sender);
                    if (m_Links.TryRemove(m.sender, out var link)) link.Dispose();
                }
            }
        }

        /// <summary>Spawns the object under the next id (a host and a client that spawn in the same order agree on ids).</summary>
        public ulong Spawn(NetworkObject networkObject)
        {
            networkObject.NetworkObjectId = ++m_LastId;
            networkObject.IsSpawned = true;
            SpawnManager.SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
            return networkObject.NetworkObjectId;
        }

        ulong m_LastId;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        void OnDestroy()
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }
}
