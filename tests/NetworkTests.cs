/*
 * Runs a host and a client NetworkManager in one process to test boss health sharing. A client
 * with a boss bar asks the host, by named message, for the boss's total max and health ratio. It
 * shows "~current / max" from the answer, or a percentage from its own bar when no fresh answer is
 * held. Requests carry a network object id and a nonce that the answer echoes back. Until keeps
 * running frames while messages travel.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx.Logging;
using MycopunkHealthNumbers;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>Boss health sharing between a host and a client, two NetworkManagers over 127.0.0.1.</summary>
public class NetworkTests
{
    /// <summary>
    /// The request carries an id and a nonce. The response carries the id, the nonce, the total max
    /// and the ratio, in that order.
    /// </summary>
    const string Request = "mycopunk.healthnumbers.boss.v1.request", Response = "mycopunk.healthnumbers.boss.v1.response";

    /// <summary>A composite boss spawned on the manager: total max 5000 at 0.5 core × 0.8 = 0.4; on a client, with its bar at 0.4.</summary>
    static EnemyBrain Boss(NetworkManager manager, bool bar)
    {
        var go = new GameObject("Boss");
        // Spawning registers the object with the manager, so it gets a NetworkObjectId that
        // requests can name.
        manager.Spawn(go.AddComponent<NetworkObject>());
        var boss = go.AddComponent<EnemyBrain>();
        boss.Core = go.AddComponent<EnemyCore>();
        boss.Core.MaxHealth = 100f; boss.Core.Health = 50f;
        boss.EnemyClass = new EnemyClass();
        // The core's 50 of 100 gives 0.5, times the 0.8 bar ratio, for 0.4. On a 5000 total that
        // is 2000.
        boss.totalMaxHealth = 5000f; boss.NormalizedHealth = 0.8f;
        // Only the client needs a bar, because only the client draws the label.
        if (!bar) return boss;
        var frame = new GameObject("Boss Bar", typeof(RectTransform));
        frame.transform.SetParent(GameHud.Canvas.transform, false);
        var fill = new GameObject("Fill", typeof(RectTransform));
        fill.transform.SetParent(frame.transform, false);
        var healthbar = frame.AddComponent<BossHealthbar>();
        healthbar.target = boss;
        healthbar.healthbar = fill.AddComponent<Image>();
        // The fill's x scale is the ratio the client reads from its own bar. With no answer from
        // the host, the label falls back to 40%.
        healthbar.healthbar.rectTransform.localScale = new Vector3(0.4f, 1f, 1f);
        return boss;
    }

    static NetworkManager Join(int port)
    {
        var client = new GameObject("Client").AddComponent<NetworkManager>();
        Assert.True(client.StartClient(port));
        return client;
    }

    /// <summary>A host that hands each request (sender, id, nonce) to the test.</summary>
    static NetworkManager FakeHost(out int port, Action<ulong, ulong, ulong> onRequest)
    {
        var host = new GameObject("Host").AddComponent<NetworkManager>();
        host.StartHost();
        // Listen(0) takes a free port and returns it, so Join can connect to it.
        port = host.Listen(0);
        host.CustomMessagingManager.RegisterNamedMessageHandler(Request, (sender, r) =>
        {
            // The values are read in the order the client writes them: the id, then the nonce.
            r.ReadValueSafe(out ulong id); r.ReadValueSafe(out ulong nonce);
            onRequest(sender, id, nonce);
        });
        return host;
    }

    static void Send(NetworkManager from, string name, ulong to, params object[] values)
    {
        // 24 bytes fit the largest message sent here, two ulongs plus two floats.
        using var w = new FastBufferWriter(24, Allocator.Temp);
        foreach (var v in values)
            if (v is ulong u) w.WriteValueSafe(u); else w.WriteValueSafe((float)v);
        from.CustomMessagingManager.SendNamedMessage(name, to, w);
    }

    /// <summary>Runs frames (a few ms apart, so messages arrive) until done, at most 600.</summary>
    static bool Until(PluginRun run, Func<bool> done)
    {
        // At most 600 frames with 1 ms sleeps between them. The final done() call reports whether
        // the condition was met or the wait ran out.
        for (int i = 0; i < 600 && !done(); i++) { Thread.Sleep(1); run.Frame(); }
        return done();
    }

    static string Label(PluginRun run) => run.Text("Boss Health Numbers")?.text;

    [Fact]
    public void ClientBarShowsTheHostsMaxAndRatio()
    {
        using var run = new PluginRun(load: false);
        var host = NetworkManager.Singleton;
        int port = host.Listen(0);
        // The host side is ticked once on the singleton manager. The plugin's Load is deferred
        // until both bosses exist.
        new BossHealthNetwork(new ManualLogSource("Host")).Tick();   // the host's side, on its manager
        Boss(host, false);
        Boss(Join(port), true);
        run.Load();
        Assert.True(Until(run, () => Label(run) == "~2000 / 5000"), Label(run));
    }

    [Fact]
    public void ClientUsesOnlyTheLatestAnswerWhileFresh()
    {
        using var run = new PluginRun(load: false);
        var requests = new List<(ulong sender, ulong id, ulong nonce)>();
        var host = FakeHost(out int port, (s, id, n) => requests.Add((s, id, n)));
        Boss(Join(port), true);
        run.Load();
        Assert.True(Until(run, () => requests.Count == 1));
        var (sender, id, nonce) = requests[0];
        // Echoing the request's own id and nonce is what lets the client accept this answer.
        Send(host, Response, sender, id, nonce, 5000f, 0.4f);
        Assert.True(Until(run, () => Label(run) == "~2000 / 5000"), Label(run));
        // Trace: the answer lands at time t, and a newer request goes out at about t + 0.5. An
        // answer to the old nonce sent at t + 2.5 is ignored. The label then drops to 40% once the
        // answer is 3 s old, which the range 2.95 to 3.05 checks.
        float answered = Time.unscaledTime;
        // A newer request goes out 0.5 s later; an answer to the older one then must not renew the value.
        Assert.True(Until(run, () => Time.unscaledTime - answered >= 2.5f));
        Assert.Equal(2, requests.Count);
        Send(host, Response, sender, id, nonce, 5000f, 0.4f);
        Assert.True(Until(run, () => Label(run) == "40%"), Label(run));
        Assert.InRange(Time.unscaledTime - answered, 2.95f, 3.05f);
    }

    [Fact]
    public void HostIgnoresUnknownClientsAndObjectsThatAreNotBosses()
    {
        using var run = new PluginRun();
        var host = NetworkManager.Singleton;
        int port = host.Listen(0);
        var boss = Boss(host, false).NetworkObject.NetworkObjectId;
        var other = new GameObject("Crate").AddComponent<NetworkObject>();
        host.Spawn(other);
        var client = Join(port);
        // Makes the host NetworkManager.Singleton, so the plugin answers as the host.
        host.SetSingleton();
        var answers = new List<ulong>();
        client.CustomMessagingManager.RegisterNamedMessageHandler(Response, (s, r) => { r.ReadValueSafe(out ulong _); r.ReadValueSafe(out ulong n); answers.Add(n); });
        bool pinged = false;
        host.CustomMessagingManager.RegisterNamedMessageHandler("ping", (s, r) => pinged = true);
        ulong me = client.LocalClientId;
        Assert.True(Until(run, () => host.ConnectedClients.ContainsKey(me)));

        // The ping sent after this request tells the test the request has been handled. With the
        // client removed from ConnectedClients, that request must get no answer.
        host.ConnectedClients.Remove(me);   // a sender the host does not know
        Send(client, Request, 0, boss, 1ul);
        Send(client, "ping", 0);
        Assert.True(Until(run, () => pinged));
        // Once the client is known again, nonce 2 names an object that is not a boss and nonce 3
        // names the boss. Only 3 gets an answer.
        host.ConnectedClients[me] = new NetworkClient { ClientId = me };
        Send(client, Request, 0, other.NetworkObjectId, 2ul);
        Send(client, Request, 0, boss, 3ul);
        Assert.True(Until(run, () => answers.Count > 0));
        Assert.Equal(new ulong[] { 3 }, answers);
        // Requests that are ignored must not produce any log line containing "Invalid".
        Assert.DoesNotContain(run.Log, l => l.Contains("Invalid"));
    }

    [Fact]
    public void NewOrStoppedManagerResetsTheHandler()
    {
        using var run = new PluginRun();
        run.Frame();   // sharing ready as host on the game's own session
        NetworkManager host = null;
        float ratio = 0.4f;
        // host is set to null first because the lambda uses it before FakeHost returns. ratio is
        // captured as well, so changing it later changes what the host answers.
        host = FakeHost(out int port, (s, id, n) => Send(host, Response, s, id, n, 5000f, ratio));
        var client = Join(port);
        var boss = Boss(client, true);
        Assert.True(Until(run, () => Label(run) == "~2000 / 5000"), Label(run));

        // On the frame after the shutdown, the client falls back to the 40% shown by its own bar.
        client.Shutdown();
        run.Frame();
        Assert.Equal("40%", Label(run));
        Assert.True(client.StartClient(port));
        // The boss is spawned again on the restarted session so that requests on that session can
        // name it.
        client.Spawn(boss.NetworkObject);
        ratio = 0.3f;   // only a handler on the new session shows it
        Assert.True(Until(run, () => Label(run) == "~1500 / 5000"), Label(run));
    }
}
