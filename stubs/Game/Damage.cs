// Stand-in for the game's damage types and the player's damage path: DamageData, IDamageSource,
// and Player's ApplyDamage_Owner, SetHealth_Owner and ApplyHeal_Owner. Not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EffectType { None, Fire, Acid, Shock, Ice }

[Flags]
public enum DamageFlags { None = 0, DamageOverTime = 0x1, IgnoreDeathProtection = 0x20, InstantKill = 0x200 }

public struct DamageData
{
    public float damage;
    public EffectType effect;
    public float effectAmount;
    public DamageFlags damageFlags;
    public bool IsDOT => (damageFlags & DamageFlags.DamageOverTime) != 0;
}

public interface IDamageSource
{
    IDamageSource GetBase();
}

/// <summary>What deals a hit (an enemy, a projectile); its base is what it came from, else itself.</summary>
public class DamageSource : MonoBehaviour, IDamageSource
{
    public IDamageSource baseSource;
    public IDamageSource GetBase() => baseSource ?? this;
}

namespace Pigeon.Movement
{
    public partial class Player
    {
        /// <summary>The one-hit guard: a hit that would kill leaves 1 health instead, once.</summary>
        public bool hasDeathProtection = true;
        /// <summary>Each handler sees the hit first; one returning true stops it.</summary>
        public event Func<DamageData, bool> OnBeforeTakeDamage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDamage_Owner(ref DamageData data, IDamageSource source)
        {
            bool stopped = false;
            if (OnBeforeTakeDamage != null)
                foreach (Func<DamageData, bool> handler in OnBeforeTakeDamage.GetInvocationList()) stopped |= handler(data);
            if (stopped) return;
            float health = Math.Max(0f, Health - data.damage);
            if (health == 0f && hasDeathProtection && (data.damageFlags & (DamageFlags.IgnoreDeathProtection | DamageFlags.InstantKill)) == 0)
            {
                hasDeathProtection = false;
                health = 1f;
            }
            SetHealth_Owner(health);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHealth_Owner(float value) => Health = value;

        /// <summary>Heals up to max health; back at full health the guard is on again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyHeal_Owner(float amount)
        {
            SetHealth_Owner(Math.Min(MaxHealth, Health + amount));
            if (Health >= MaxHealth) hasDeathProtection = true;
        }
    }
}
