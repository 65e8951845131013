/*
 * Looks up a loaded BepInEx plugin by GUID. It tries an exact key first, then falls back to a
 * case-insensitive scan.
 */
using BepInEx.Bootstrap;

namespace AwayFromHome;

public static class PluginLookup
{
    public static bool TryFind(string guid, out PluginInfo info)
    {
        info = null;
        if (string.IsNullOrEmpty(guid)) return false;

        if (Chainloader.PluginInfos.TryGetValue(guid, out info) && info is not null) return true;

        // The case-insensitive fallback takes the first matching key in the dictionary's
        // enumeration order.
        foreach (var pair in Chainloader.PluginInfos)
        {
            if (string.Equals(pair.Key, guid, System.StringComparison.OrdinalIgnoreCase))
            {
                info = pair.Value;
                return info is not null;
            }
        }

        info = null;
        return false;
    }

    public static bool IsLoaded(string guid) => TryFind(guid, out _);
}
