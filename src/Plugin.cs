/*
 * Is the BepInEx entry point. Awake stores the instance and logger for other code to reach. It
 * then sets up configuration, the site registry, the UI and localisation, and finally applies the
 * Harmony patches type by type. OnDestroy stops KeeperManager.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace AwayFromHome;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGUID = "weldevex.AwayFromHome";
    public const string PluginName = "AwayFromHome";
    public const string PluginVersion = "1.0.19";

    /// <summary>
    /// Both are set in Awake; code that logs through Plugin.Log before then would find it null.
    /// </summary>
    public static Plugin Instance;
    public static ManualLogSource Log;

    /// <summary>
    /// The Harmony id is the plugin GUID, so all of these patches sit under one id.
    /// </summary>
    private readonly Harmony _harmony = new(PluginGUID);

    /// <summary>
    /// These are the only types whose Harmony patches are applied. A patched type left out of this
    /// list never takes effect.
    /// </summary>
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
        typeof(AFHLocalizationPatches),
        typeof(SiteRegistry.RoutedRpcArrival),
    };

    private void Awake()
    {
        Instance = this;
        // Set before anything else so the steps below can log.
        Log = Logger;

        // Configuration is set up first; among other uses, the closing log line reads menuKey from
        // it.
        Configuration.Init(Config);
        SiteRegistry.Init();
        KeeperUIManager.Init();
        AFHLocalization.Setup();

        ApplyPatches();

        Log.LogInfo($"{PluginName} v{PluginVersion} loaded successfully. " +
                     $"Ranches breed, smelters smelt, kilns burn, wherever you aren't standing - build a Keeper Stone with the hammer, " +
                     $"or press {Configuration.menuKey.Value} for the admin panel.");
    }

    private void OnDestroy()
    {
        KeeperManager.Stop();
    }

    // Patch each type on its own so one failing target can't scuttle the others

    private void ApplyPatches()
    {
        foreach (Type type in PatchTypes)
        {
            try
            {
                // Applies only the patches declared on this one type, so a failure here leaves the
                // other types patched.
                _harmony.PatchAll(type);
                Log.LogInfo($"AwayFromHome: patched {type.Name} successfully.");
            }
            catch (Exception ex)
            {
                Log.LogError($"AwayFromHome: failed to patch {type.Name} - related feature(s) will be disabled. Reason: {ex}");
            }
        }
    }
}

/// <summary>
/// BepInEx's Harmony build patches one type with PatchAll(Type); plain Harmony spells it
/// CreateClassProcessor(type).Patch(). Where the instance method exists it wins over this one.
/// </summary>
internal static class HarmonyTypePatching
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
