// Stand-in for the engine's networking (Unity.Netcode, Unity.Collections): a NetworkManager with
// spawned objects and named messages, and the byte buffers they carry. Not the engine's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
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

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            m_Manager.Send(clientId, name, messageStream.ToArray());

        internal void Deliver(ulong sender, string name, byte[] payload)
        {
            if (m_Handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload, Allocator.Temp));
        }
    }

    /// <summary>The session: a host (server and local client 0) or a client. Incoming messages are handled in Update.</summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        readonly Queue<(ulong sender, string name, byte[] payload)> m_Inbox = new();

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new();
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new();

        void Awake() => Singleton = this;

        void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        public bool StartHost()
        {
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = IsServer = IsClient = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            ConnectedClients[ServerClientId] = new NetworkClient { ClientId = ServerClientId };
            return true;
        }

        public void Shutdown()
        {
            IsListening = IsServer = IsClient = IsConnectedClient = false;
            ConnectedClients.Clear();
            m_Inbox.Clear();
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!IsListening) return;
            if (clientId == LocalClientId) m_Inbox.Enqueue((LocalClientId, name, payload));
        }

        void Update()
        {
            while (m_Inbox.Count > 0)
            {
                var (sender, name, payload) = m_Inbox.Dequeue();
                CustomMessagingManager?.Deliver(sender, name, payload);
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
