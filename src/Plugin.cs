/*
 * Entry point of the plug-in. Awake publishes its logger and bound configuration through static
 * fields and loads the modassets bundle from beside the DLL. It then registers the bundle's
 * ExampleEnemy as a network prefab and as an enemy on all levels at the configured rarity; if the
 * bundle fails to load, it logs an error and registers nothing.
 */
using System.IO;
using BepInEx;
using BepInEx.Logging;
using ExampleEnemy.Configuration;
using LethalLib.Modules;
using UnityEngine;

namespace ExampleEnemy
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        const string ModGUID = "ExampleEnemy";
        const string ModName = "ExampleEnemy";
        const string ModVersion = "1.0.0";

        /// <summary>
        /// Set in Awake; other classes must not read Logger or BoundConfig before the plug-in has
        /// woken.
        /// </summary>
        internal static new ManualLogSource Logger = null!;
        internal static PluginConfig BoundConfig = null!;

        private void Awake()
        {
            Logger = base.Logger;
            BoundConfig = new PluginConfig(base.Config);

            // The asset bundle is built by the engine's editor and sits beside the plug-in's DLL.
            string bundlePath = Path.Combine(Path.GetDirectoryName(Info.Location)!, "modassets");
            AssetBundle? modAssets = AssetBundle.LoadFromFile(bundlePath);
            if (modAssets == null)
            {
                Logger.LogError($"Failed to load custom assets from {bundlePath}.");
                return;
            }

            EnemyType exampleEnemy = modAssets.LoadAsset<EnemyType>("ExampleEnemy");
            Sounds.Load(modAssets);
            NetworkPrefabs.RegisterNetworkPrefab(exampleEnemy.enemyPrefab);
            Enemies.RegisterEnemy(exampleEnemy, BoundConfig.Rarity.Value, Levels.LevelTypes.All);
            Logger.LogInfo($"Plugin {ModGUID} is loaded!");
        }
    }
}
