/*
 * Whether the PetPantry plug-in is loaded beside this one. Probed once at world start, through
 * PluginLookup; IsArmed answers what the probe found.
 */
namespace AwayFromHome.Compat
{
    public static class PetPantryConflict
    {
        public const string PetPantryGuid = "PetPantry";

        private static bool _probed;

        public static bool IsArmed { get; private set; }

        public static void EnsureProbed()
        {
            if (_probed) return;
            _probed = true;
            IsArmed = PluginLookup.IsLoaded(PetPantryGuid);
            Plugin.Log.LogInfo("AwayFromHome: PetPantry " + (IsArmed ? "is loaded - its seam is armed." : "is not loaded."));
        }
    }
}
