/*
 * Looks up a loaded BepInEx plugin by GUID. It tries an exact key first, then falls back to a
 * case-insensitive scan.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;

namespace AwayFromHome;

public static class PluginLookup
{
    // Chainloader.PluginInfos is the single source of truth; an exact key is tried first,
    // then the keys are matched case-insensitively.
    public static bool TryFind(string guid, out BepInEx.PluginInfo info)
    {
        info = null;
        // Null or empty never matches anything.
        if (string.IsNullOrEmpty(guid)) return false;
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) && info != null)
            return true;
        // If several keys differ only by case, the first in dictionary order is returned.
        foreach (KeyValuePair<string, BepInEx.PluginInfo> kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            if (string.Equals(kv.Key, guid, StringComparison.OrdinalIgnoreCase))
            {
                info = kv.Value;
                return info != null;
            }
        }
        info = null;
        return false;
    }

    public static bool IsLoaded(string guid)
    {
        return TryFind(guid, out _);
    }
}
