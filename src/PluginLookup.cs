/*
 * Looks up a loaded BepInEx plugin by GUID. It tries an exact key first, then falls back to a
 * case-insensitive scan.
 */
using BepInEx.Bootstrap;

namespace AwayFromHome;

public static partial class PluginLookup
{
    // TryFind and IsLoaded are declared in PluginLookup.2.cs.
}
