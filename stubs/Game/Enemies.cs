// Stand-in for the game's enemies and boss bars: EnemyBrain with its core and class config, the
// boss health bars, the amalgamation and the global event. Not the game's code.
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

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
    }
}

public class AmalgamationHealthbar : BossHealthbar
{
    public bool canBeKilled;
    public Image totalHealthbar;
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
    }
}
