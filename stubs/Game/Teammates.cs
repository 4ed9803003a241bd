// Stand-in for the game's teammate HUD (TeammateHUD): a teammate's name on the HUD canvas, set up
// by Initialize when the teammate joins, and the host's call that makes a teammate join. Not the
// game's code.
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using TMPro;
using UnityEngine;

public class TeammateHUD : MonoBehaviour
{
    TextMeshProUGUI nameText;
    Player player;

    /// <summary>
    /// A teammate joins: their Player (not the local one) with this health, and their HUD on the
    /// HUD canvas under the HUDs before it, with the name text the game fills in Initialize.
    /// </summary>
    public static Player Join(string name, float health, float maxHealth)
    {
        var player = new GameObject(name).AddComponent<Player>();
        player.MaxHealth = maxHealth;
        player.Health = health;
        int index = FindObjectsByType<TeammateHUD>(FindObjectsInactive.Include).Length;
        var hud = GameHud.NewChild<TeammateHUD>("Teammate HUD", GameHud.Canvas.transform);
        GameHud.Place((RectTransform)hud.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(40f, -160f - 80f * index), new Vector2(300f, 80f));
        hud.nameText = GameHud.NewChild<TextMeshProUGUI>("Name Text", hud.transform);
        GameHud.Place(hud.nameText.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(300f, 30f));
        hud.nameText.fontSize = 24f;
        hud.nameText.color = new Color(0.4f, 0.8f, 1f, 1f);
        hud.Initialize(player);
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Player player)
    {
        this.player = player;
        nameText.text = player.name;
    }
}
