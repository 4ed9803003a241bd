// Stand-in for the engine's player loop, clock and screen (UnityEngine): the host runs frames
// here. Each frame calls Update, then LateUpdate, then OnGUI (Repaint) on every active and enabled
// MonoBehaviour, in the order they were added.
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string version { get; set; } = "stand-in";
    }

    /// <summary>The host's side of the engine: runs frames and clears the scene.</summary>
    public static class Frames
    {
        public static void Run(int count = 1)
        {
            for (int i = 0; i < count; i++) RunOne();
        }

        static void RunOne()
        {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime += Time.deltaTime;
            Keyboard.current?.NextFrame();
            GUI.Drawn.Clear();
            Send("Update");
            Send("LateUpdate");
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI");
        }

        static void Send(string message)
        {
            var behaviours = GameObject.s_All.ToArray().SelectMany(go => go.m_Components.ToArray()).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in behaviours)
                if (b.isActiveAndEnabled) Messages.Send(b, message);
        }

        /// <summary>Destroys every object, as a scene unload does (tests start from an empty scene).</summary>
        public static void Reset() => GameObject.DestroyAll();
    }
}
