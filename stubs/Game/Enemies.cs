// Stand-in for the game's enemies and boss bars: EnemyBrain with its core and class config, the
// boss health bars, the amalgamation and the global event, and Bosses, the game's spawning of a
// boss with its bar on the HUD canvas. Not the game's code.
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class EnemyClassConfig
{
    public bool onlyUseCoreHealthForHealthbar;
}

public class EnemyClass
{
    public EnemyClassConfig config = new();
}

public class EnemyCore : MonoBehaviour
{
    public float Health { get; set; }
    public float MaxHealth { get; set; }
    public float NormalizedHealth => MaxHealth > 0f ? Health / MaxHealth : 0f;
}

public class EnemyBrain : NetworkBehaviour
{
    public EnemyCore Core { get; set; }
    public EnemyClass EnemyClass { get; set; }
    public float totalMaxHealth;
    public float NormalizedHealth { get; set; } = 1f;
}

public class BossHealthbar : MonoBehaviour
{
    public EnemyBrain target;
    public Image healthbar;
    public TextMeshProUGUI nameText;

    /// <summary>The bar goes with its boss; else it shows the core's fraction, times the brain's unless core only.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (target == null) { Destroy(gameObject); return; }
        float core = target.Core.NormalizedHealth;
        Bosses.Fill(healthbar, target.EnemyClass.config.onlyUseCoreHealthForHealthbar ? core : core * target.NormalizedHealth);
    }
}

public class AmalgamationHealthbar : BossHealthbar
{
    public bool canBeKilled;
    public Image totalHealthbar;

    /// <summary>The total bar shows only while it can be killed; else, in an amalgamation event, the bar is the cap less damage taken.</summary>
    protected override void Update()
    {
        base.Update();
        if (target == null) return;
        totalHealthbar.gameObject.SetActive(canBeKilled);
        if (canBeKilled) Bosses.Fill(totalHealthbar, target.Core.NormalizedHealth);
        else if (Global.Instance != null && Global.Instance.CurrentGlobalEvent is AmalgamationGlobalEvent e)
            Bosses.Fill(healthbar, 1f - target.GetComponent<AmalgamationBehaviour>().DamageTaken / e.CurrentMaxInstanceDamage);
    }
}

public class AmalgamationBehaviour : MonoBehaviour
{
    public float DamageTaken { get; set; }
}

public class GlobalEvent { }

public class AmalgamationGlobalEvent : GlobalEvent
{
    public float CurrentMaxInstanceDamage { get; set; }
}

public class Global : MonoBehaviour
{
    public static Global Instance { get; private set; }
    public GlobalEvent CurrentGlobalEvent { get; set; }
    void Awake() => Instance = this;
}

public class RhombominationHealthbar : MonoBehaviour
{
    public EnemyBrain source;
    public Image healthbar;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (source == null) Destroy(gameObject);
        else Bosses.Fill(healthbar, source.Core.NormalizedHealth);
    }
}

/// <summary>The game's side of a boss fight: each boss is spawned on the network (ids in spawn order) with its bar under the HUD canvas.</summary>
public static class Bosses
{
    /// <summary>An ordinary boss (core health only), or with coreOnly false a composite one whose whole max is totalMax.</summary>
    public static EnemyBrain Spawn(string name, float health, float max, bool coreOnly = true, float totalMax = 0f)
    {
        var boss = NewBoss(name, health, max, coreOnly);
        boss.totalMaxHealth = totalMax;
        var bar = NewBar<BossHealthbar>(name);
        (bar.target, bar.healthbar, bar.nameText) = (boss, NewFill(bar, "Fill"), NewName(bar, name));
        return boss;
    }

    public static EnemyBrain SpawnAmalgamation(bool canBeKilled, float health, float max, float damageTaken)
    {
        var boss = NewBoss("Amalgamation", health, max, true);
        boss.gameObject.AddComponent<AmalgamationBehaviour>().DamageTaken = damageTaken;
        var bar = NewBar<AmalgamationHealthbar>("Amalgamation");
        (bar.target, bar.canBeKilled, bar.healthbar, bar.totalHealthbar, bar.nameText) =
            (boss, canBeKilled, NewFill(bar, "Fill"), NewFill(bar, "Total Fill"), NewName(bar, "Amalgamation"));
        return boss;
    }

    public static EnemyBrain SpawnRhombomination(float health, float max)
    {
        var boss = NewBoss("Rhombomination", health, max, true);
        var bar = NewBar<RhombominationHealthbar>("Rhombomination");
        (bar.source, bar.healthbar) = (boss, NewFill(bar, "Fill"));
        return boss;
    }

    /// <summary>The core's health, and the brain's fraction (a composite boss's other parts).</summary>
    public static void SetHealth(EnemyBrain boss, float health, float fraction = 1f) => (boss.Core.Health, boss.NormalizedHealth) = (health, fraction);

    public static void Remove(EnemyBrain boss) => Object.Destroy(boss.gameObject);

    /// <summary>The current global event: an AmalgamationGlobalEvent with this cap, or none for a cap of 0.</summary>
    public static void SetEvent(float cap)
    {
        var global = Global.Instance != null ? Global.Instance : new GameObject("Global").AddComponent<Global>();
        global.CurrentGlobalEvent = cap > 0f ? new AmalgamationGlobalEvent { CurrentMaxInstanceDamage = cap } : null;
    }

    internal static void Fill(Image bar, float fraction) => bar.rectTransform.localScale = new Vector3(Mathf.Clamp01(fraction), 1f, 1f);

    static EnemyBrain NewBoss(string name, float health, float max, bool coreOnly)
    {
        var go = new GameObject(name);
        var core = go.AddComponent<EnemyCore>();
        (core.Health, core.MaxHealth) = (health, max);
        var boss = go.AddComponent<EnemyBrain>();
        boss.Core = core;
        boss.EnemyClass = new EnemyClass { config = { onlyUseCoreHealthForHealthbar = coreOnly } };
        NetworkManager.Singleton.Spawn(go.AddComponent<NetworkObject>());
        return boss;
    }

    /// <summary>Bars stack down from the top middle of the screen, one per live boss.</summary>
    static T NewBar<T>(string name) where T : Component
    {
        int n = Object.FindObjectsByType<BossHealthbar>(FindObjectsInactive.Include).Length +
                Object.FindObjectsByType<RhombominationHealthbar>(FindObjectsInactive.Include).Length;
        var bar = GameHud.NewChild<T>(name + " Bar", GameHud.Canvas.transform);
        GameHud.Place((RectTransform)bar.transform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(0f, -140f - 70f * n), new Vector2(800f, 24f));
        return bar;
    }

    static Image NewFill(Component bar, string name)
    {
        var fill = GameHud.NewChild<Image>(name, bar.transform);
        GameHud.Place(fill.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), Vector2.zero, new Vector2(800f, 24f));
        return fill;
    }

    static TextMeshProUGUI NewName(Component bar, string name)
    {
        var text = GameHud.NewChild<TextMeshProUGUI>("Boss Name", bar.transform);
        GameHud.Place(text.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 0f), new Vector2(0f, 4f), new Vector2(800f, 30f));
        (text.fontSize, text.text) = (20f, name);
        return text;
    }
}
