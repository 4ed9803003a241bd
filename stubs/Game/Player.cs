// Stand-in for the game's player (Pigeon.Movement.Player): health, max health, the temporary
// max-health cap and the HUD health bar, in their plainest working form. Not the game's code.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace Pigeon.Movement
{
    public partial class Player : NetworkBehaviour
    {
        public static Player LocalPlayer { get; set; }

        /// <summary>The HUD bar: its x scale shows Health / MaxHealth.</summary>
        public Image healthbar;
        /// <summary>Below 1 while max health is temporarily capped (the cap is MaxHealth x this).</summary>
        public float tempMaxHealthCap = 1f;

        public float Health { get; set; } = 100f;
        public float MaxHealth { get; set; } = 100f;
        public bool IsAlive => Health > 0f;

        void Update()
        {
            UpdateTarget();
            if (healthbar != null)
                healthbar.rectTransform.localScale = new Vector3(MaxHealth > 0f ? Mathf.Clamp01(Health / MaxHealth) : 0f, 1f, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateTarget()
        {
            // The game aims and moves here; the stand-in has nothing to aim.
        }
    }
}
