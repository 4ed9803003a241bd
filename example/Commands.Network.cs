// The start's commands for the network session: host or join on a loopback port, stop, and
// frames in real time so the other example's messages arrive.
using System;
using System.Threading;
using Unity.Netcode;
using UnityEngine;

static partial class Program
{
    [Command("host", "host <port>")]
    static void Host(string[] args)
    {
        var manager = NetworkManager.Singleton;
        if (!manager.IsListening) manager.StartHost();
        Console.WriteLine($"hosting on 127.0.0.1:{manager.Listen(int.Parse(args[0]))}");
    }

    /// <summary>The game leaves its own session for a new one as the host's client.</summary>
    [Command("join", "join <port>")]
    static void Join(string[] args)
    {
        UnityEngine.Object.Destroy(NetworkManager.Singleton.gameObject);
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        manager.StartClient(int.Parse(args[0]));
        Console.WriteLine($"joined 127.0.0.1:{args[0]} as client {manager.LocalClientId}");
    }

    [Command("stop", "stop")]
    static void Stop(string[] args)
    {
        NetworkManager.Singleton.Shutdown();
        Console.WriteLine("stopped");
    }

    [Command("wait", "wait <seconds>")]
    static void Wait(string[] args)
    {
        for (int i = (int)(Number(args[0]) * 60f); i > 0; i--) { Frames.Run(); Thread.Sleep(16); }
        PrintScreen();
    }
}
