// Stand-in for the game's damage types and the player's damage path: DamageData, IDamageSource,
// and Player's ApplyDamage_Owner, SetHealth_Owner and ApplyHeal_Owner. Not the game's code.
using System;
using System.Runtime.CompilerServices;

public enum EffectType { None, Fire, Acid, Shock, Ice }

[Flags]
public enum DamageFlags { None = 0 }

public struct DamageData
{
    public float damage;
    public EffectType effect;
    public float effectAmount;
    public DamageFlags damageFlags;
    public bool IsDOT => false;
}

public interface IDamageSource
{
    IDamageSource GetBase();
}

namespace Pigeon.Movement
{
    public partial class Player
    {
        public bool hasDeathProtection;
        public event Func<DamageData, bool> OnBeforeTakeDamage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDamage_Owner(ref DamageData data, IDamageSource source)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHealth_Owner(float value) => Health = value;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyHeal_Owner(float amount)
        {
        }
    }
}
