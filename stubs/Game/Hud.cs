// Stand-in for the game's HUD: PlayerLook with its title text, the run-results screen, and
// GameHud.LayOut, which builds them as the game would on a 1920x1080 overlay
// canvas. Not the game's code.
using Pigeon.Movement;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Pigeon.Movement
{
    public class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; private set; }
        public TextMeshProUGUI PlayerTitleText;

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}

/// <summary>The screen the game shows at the end of a run; shown while its GameObject is active.</summary>
public class RunResultsScreen : MonoBehaviour { }

/// <summary>The host's call that lays out the game's HUD.</summary>
public static class GameHud
{
    public static Canvas Canvas { get; private set; }
    public static RunResultsScreen Results { get; private set; }

    /// <summary>
    /// The network session (started as host: a lone game is its own host), the HUD canvas, the
    /// local player with its health bar, PlayerLook with its title text, and the (closed) results screen.
    /// </summary>
    public static Player LayOut()
    {
        new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
        Player.MakePrefab();
        Canvas = new GameObject("HUD Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        Canvas.renderMode = RenderMode.ScreenSpaceOverlay;

        var bar = NewChild<Image>("Health Bar Fill", Canvas.transform);
        Place(bar.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 0.5f), new Vector2(60f, 80f), new Vector2(400f, 24f));
        bar.color = new Color(0.85f, 0.2f, 0.2f, 1f);

        var title = NewChild<TextMeshProUGUI>("Player Title Text", Canvas.transform);
        Place(title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, -60f), new Vector2(600f, 40f));
        title.fontSize = 28f;
        title.text = "";
        new GameObject("Player Look").AddComponent<PlayerLook>().PlayerTitleText = title;

        var player = new GameObject("Player (local)").AddComponent<Player>();
        player.healthbar = bar;
        Player.LocalPlayer = player;

        var results = NewChild<RunResultsScreen>("Run Results", Canvas.transform);
        results.gameObject.SetActive(false);
        Results = results;
        return player;
    }

    internal static T NewChild<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    internal static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
    {
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = pivot;
        rt.sizeDelta = size;
        rt.anchoredPosition = position;
    }
}
