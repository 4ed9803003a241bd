/*
 * Shares a boss's max health and health ratio from the host to clients over Netcode named
 * messages. Tick follows NetworkManager.Singleton and registers again whenever the manager changes
 * or stops listening: the host registers a request handler, a client a response handler. On a
 * client, TryGet keeps an entry per boss network object, sends a request when the entry's timer
 * allows, and returns the cached answer only while it is fresh. OnResponse fills an entry only if
 * its id, nonce and spawned object still match. Tick also periodically prunes entries whose object
 * is gone or no longer asked for.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MycopunkHealthNumbers;

// Clients ask the host for a boss's real max health and health ratio with a named message.
// A host always has its own.
internal sealed class BossHealthNetwork : IDisposable
{
    /// <summary>
    /// Host and client must use the same names, or requests and responses never reach a handler.
    /// </summary>
    private const string Request = "mycopunk.healthnumbers.boss.v1.request";
    private const string Response = "mycopunk.healthnumbers.boss.v1.response";
    /// <summary>
    /// In seconds: an answered boss is asked again 0.5 s after the answer, an unanswered request is
    /// resent after 3 s, and an answer older than 3 s is not used.
    /// </summary>
    private const float RequestInterval = 0.5f, ValueLifetime = 3f;

    private readonly ManualLogSource _log;
    /// <summary>
    /// Keyed by NetworkObjectId. Each entry's Object is compared with the current object, and a
    /// mismatch replaces the entry.
    /// </summary>
    private readonly Dictionary<ulong, Entry> _values = new();
    /// <summary>
    /// Reused buffer for keys to remove, since the dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private readonly List<ulong> _stale = new();
    private NetworkManager _manager;
    private bool _registered, _serverHandler, _failed;
    private float _nextCleanup;
    /// <summary>
    /// Seeded from the clock and incremented for each request; only a response that echoes an
    /// entry's latest nonce is accepted.
    /// </summary>
    private ulong _nextNonce = (ulong)DateTime.UtcNow.Ticks;

    private sealed class Entry
    {
        public NetworkObject Object;
        public ulong Nonce;
        /// <summary>
        /// ReceivedAt starts at negative infinity, so a new entry counts as stale until its first
        /// answer arrives.
        /// </summary>
        public float Max, Ratio, NextRequest, LastUsed, ReceivedAt = float.NegativeInfinity;
    }

    public BossHealthNetwork(ManualLogSource log) => _log = log;

    public void Tick()
    {
        var current = NetworkManager.Singleton;
        // A different singleton, or one that stopped listening, tears down the handlers and the
        // cache. A listening manager is then adopted and any earlier failure is forgotten.
        if (current != _manager || _manager != null && !_manager.IsListening)
        {
            Dispose();
            _manager = current != null && current.IsListening ? current : null;
            _failed = false;
        }
        // Nothing runs until this machine is the host or a connected client.
        if (_manager == null || _failed || !_manager.IsListening || !_manager.IsServer && !_manager.IsConnectedClient) return;

        try
        {
            var messaging = _manager.CustomMessagingManager;
            if (messaging == null) return;
            // Registration happens once per adopted manager, with the role fixed at that moment.
            if (!_registered)
            {
                _serverHandler = _manager.IsServer;
                if (_serverHandler) messaging.RegisterNamedMessageHandler(Request, OnRequest);
                else messaging.RegisterNamedMessageHandler(Response, OnResponse);
                _registered = true;
                _log.LogInfo($"Boss health sharing ready ({(_serverHandler ? "host" : "client")}).");
            }

            float now = Time.unscaledTime;
            // Pruning runs at most every 15 s and drops entries whose object is destroyed,
            // despawned, or not asked for in over 10 s.
            if (now < _nextCleanup) return;
            _nextCleanup = now + 15f;
            foreach (var pair in _values)
                if (pair.Value.Object == null || !pair.Value.Object.IsSpawned || now - pair.Value.LastUsed > 10f)
                    _stale.Add(pair.Key);
            foreach (var key in _stale) _values.Remove(key);
            _stale.Clear();
        }
        catch (Exception e)
        {
            _failed = true;
            _log.LogWarning($"Boss health sharing unavailable; using local values: {e.Message}");
        }
    }

    public bool TryGet(EnemyBrain brain, out float max, out float ratio)
    {
        max = 0f;
        ratio = 0f;
        // Only a connected client that is not the host asks; the host reads its own values
        // directly.
        if (_manager == null || _failed || !_registered || _manager.IsServer || !_manager.IsConnectedClient || brain == null) return false;
        try
        {
            var nob = brain.NetworkObject;
            if (nob == null || !nob.IsSpawned) return false;
            ulong id = nob.NetworkObjectId;
            float now = Time.unscaledTime;
            if (!_values.TryGetValue(id, out var entry) || entry.Object != nob) _values[id] = entry = new Entry { Object = nob };
            entry.LastUsed = now;
            // Sending pushes NextRequest 3 s ahead, so a lost request is retried then; an answer
            // shortens this to 0.5 s. For example, a request at 10.0 answered at 10.1 schedules
            // the next request at 10.6.
            if (now >= entry.NextRequest)
            {
                entry.NextRequest = now + ValueLifetime;
                entry.Nonce = ++_nextNonce;
                // 16 bytes: the object id and the nonce, both ulong.
                using var w = new FastBufferWriter(16, Allocator.Temp);
                w.WriteValueSafe(id); w.WriteValueSafe(entry.Nonce);
                _manager.CustomMessagingManager.SendNamedMessage(Request, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
            if (now - entry.ReceivedAt >= ValueLifetime) return false;   // no fresh answer from the host
            max = entry.Max;
            ratio = entry.Ratio;
            return max > 0f;
        }
        catch (Exception e)
        {
            _failed = true;
            _log.LogWarning($"Boss health request failed; using percentage: {e.Message}");
            return false;
        }
    }

    // The host answers with the boss's real max and the ratio its bar shows.
    private void OnRequest(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Ignores requests from the host's own client id and from senders not in
            // ConnectedClients.
            if (_manager == null || !_manager.IsServer || sender == _manager.LocalClientId || !_manager.ConnectedClients.ContainsKey(sender)) return;
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out ulong nonce);
            if (_manager.SpawnManager == null || !_manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var nob) || nob == null || !nob.IsSpawned) return;
            var boss = nob.GetComponent<EnemyBrain>();
            // The brain may sit on a child of the network object, but it must belong to this same
            // object.
            if (boss == null) boss = nob.GetComponentInChildren<EnemyBrain>(true);
            if (boss == null || boss.NetworkObject != nob) return;
            float max = boss.totalMaxHealth;
            if (max <= 0f || float.IsNaN(max) || float.IsInfinity(max)) return;
            var core = boss.Core;
            if (core == null || boss.EnemyClass == null) return;
            // The same ratio a client reads from its bar: the core fraction, multiplied by the
            // brain's overall fraction unless the class uses core health only, then clamped to
            // 0..1.
            float ratio = core.NormalizedHealth;
            if (!boss.EnemyClass.config.onlyUseCoreHealthForHealthbar) ratio *= boss.NormalizedHealth;
            if (float.IsNaN(ratio) || float.IsInfinity(ratio)) return;
            ratio = Mathf.Clamp01(ratio);
            // 24 bytes: id and nonce as ulong, then max and ratio as float.
            using var writer = new FastBufferWriter(24, Allocator.Temp);
            writer.WriteValueSafe(id); writer.WriteValueSafe(nonce);
            writer.WriteValueSafe(max); writer.WriteValueSafe(ratio);
            _manager.CustomMessagingManager.SendNamedMessage(Response, sender, writer, NetworkDelivery.Reliable);
        }
        catch (Exception e) { _log.LogWarning($"Invalid boss health request: {e.Message}"); }
    }

    private void OnResponse(ulong sender, FastBufferReader reader)
    {
        try
        {
            // Only answers from the server are read.
            if (_manager == null || _manager.IsServer || sender != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out ulong id);
            reader.ReadValueSafe(out ulong nonce);
            reader.ReadValueSafe(out float max);
            reader.ReadValueSafe(out float ratio);
            // Rejects invalid numbers, an unknown id, a nonce from an older request, and an entry
            // whose object is no longer the spawned object with that id.
            if (max <= 0f || float.IsNaN(max) || float.IsInfinity(max) || ratio < 0f || ratio > 1f || float.IsNaN(ratio) ||
                float.IsInfinity(ratio) || !_values.TryGetValue(id, out var entry) || entry.Nonce != nonce || entry.Object == null || !entry.Object.IsSpawned ||
                _manager.SpawnManager == null || !_manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var nob) || nob != entry.Object) return;
            entry.Max = max;
            entry.Ratio = ratio;
            entry.ReceivedAt = Time.unscaledTime;
            // The next request goes out 0.5 s after this answer.
            entry.NextRequest = entry.ReceivedAt + RequestInterval;
        }
        catch (Exception e) { _log.LogWarning($"Invalid boss health response: {e.Message}"); }
    }

    /// <summary>
    /// Also called from Tick when the manager changes. It unregisters only the handler this
    /// instance registered, then clears all state even if unregistering throws.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_manager != null && _registered && _manager.CustomMessagingManager != null)
            {
                if (_serverHandler) _manager.CustomMessagingManager.UnregisterNamedMessageHandler(Request);
                else _manager.CustomMessagingManager.UnregisterNamedMessageHandler(Response);
            }
        }
        catch (Exception e) { _log.LogWarning($"Boss health sharing cleanup failed: {e.Message}"); }
        _registered = false;
        _values.Clear();
        _stale.Clear();
        _manager = null;
        _nextCleanup = 0f;
    }
}
