using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "weldevex.AwayFromHome";
        public const string PluginName = "AwayFromHome";
        public const string PluginVersion = "1.0.13";

        public static Plugin Instance;
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// The Harmony id is the plugin GUID, so all of these patches sit under one id.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            Instance = this;
            // Set before anything else so the steps below can log.
            Log = Logger;

            // Runs before the startup message, which reads menuKey.
            Configuration.Init(Config);
            SiteRegistry.Init();
            KeeperUIManager.Init();
            ApplyPatches();

            Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully. " +
                        $"Ranches breed, smelters smelt, kilns burn, wherever you aren't standing - " +
                        $"build a Keeper Stone with the hammer, or press {Configuration.menuKey.Value} for the admin panel.");
        }

        private void OnDestroy()
        {
            KeeperManager.Stop();
        }

        // One bad patch must not stop the others applying.
        private static readonly Type[] PatchTypes =
        {
            typeof(LifecyclePatch),
            typeof(ZoneAnchor),
            typeof(SectorSubscription),
            typeof(InputFocusPatch),
            typeof(KeeperStoneRegistrationPatch),
            typeof(KeeperStoneLifecyclePatch),
            typeof(TerrainCompGuard),
            typeof(SnapGuard),
            typeof(TraderRepair),
        };

        private void ApplyPatches()
        {
            foreach (Type type in PatchTypes)
            {
                try
                {
                    // Patches only the methods this one type declares, so each failure is logged
                    // and the loop goes on.
                    _harmony.PatchAll(type);
                    Log.LogInfo($"AwayFromHome: patched {type.Name} successfully.");
                }
                catch (Exception ex)
                {
                    Log.LogError($"AwayFromHome: failed to patch {type.Name} - " +
                                 $"related feature(s) will be disabled. Reason: {ex}");
                }
            }
        }
    }
}
