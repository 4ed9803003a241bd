// Stand-in for the game's player stats (Pigeon.Movement.Player): serialized stats that upgrades
// change, its upgrade variables, its character and gear, and the Player prefab the network
// session spawns players from. Not the game's code.
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Pigeon.Movement
{
    public partial class Player
    {
        public float moveSpeed = 8f;
        public int maxJumps = 1;
        [SerializeField] float sprintMultiplier = 1.5f;
        public UpgradeVariables upgradeVariables = new();

        public Character Character { get; set; } = new() { name = "Scout" };
        public IEnumerable<GearItem> Gear { get; } = new List<GearItem>
        {
            new Gun { name = "Pistol", damage = 12f, recoil = new Recoil { kick = 1.5f, recovery = 4f } },
            new GearItem { name = "Grapple", level = 2 },
        };

        /// <summary>The prefab: inactive and out of play, as a prefab is; the session's PlayerPrefab.</summary>
        public static void MakePrefab()
        {
            var prefab = new GameObject("Player");
            prefab.SetActive(false);
            prefab.AddComponent<Player>();
            NetworkManager.Singleton.NetworkConfig.PlayerPrefab = prefab;
        }
    }
}

public class UpgradeVariables
{
    public float damageMultiplier = 1f;
    public float reloadSpeed = 1f;
    public int extraCharges;
}

public class Character : Object { }

public class GearItem : Object
{
    public int level = 1;
}

public class Gun : GearItem
{
    public float damage;
    public Recoil recoil;
}

public struct Recoil
{
    public float kick;
    public float recovery;
}
