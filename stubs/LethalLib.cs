// Stand-in for LethalLib (the modding library that registers enemies and network prefabs with the
// game), which no registry serves. It keeps what it is given for the host to spawn.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalLib.Modules
{
    public static class Levels
    {
        [Flags]
        public enum LevelTypes { None = 1, All = ~0 }
    }

    public static class Enemies
    {
        public class RegisteredEnemy
        {
            public EnemyType enemy;
            public int rarity;
            public Levels.LevelTypes spawnLevels;
        }

        public static readonly List<RegisteredEnemy> registeredEnemies = new List<RegisteredEnemy>();

        public static void RegisterEnemy(EnemyType enemy, int rarity, Levels.LevelTypes levelFlags) =>
            registeredEnemies.Add(new RegisteredEnemy { enemy = enemy, rarity = rarity, spawnLevels = levelFlags });
    }

    public static class NetworkPrefabs
    {
        public static readonly List<GameObject> registered = new List<GameObject>();
        public static void RegisterNetworkPrefab(GameObject prefab) => registered.Add(prefab);
    }
}
