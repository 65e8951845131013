using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Server-authoritative configuration: the dedicated server's values flow to every client,
    /// and clients cannot change the ones the admin locks. The menu key and accent colour are
    /// local and not synced.
    /// </summary>
    // The entries, configSync, Init and IsAdmin are declared in Configuration.cs (the newer version,
    // 1.0.19, which adds the stone cost, the store size and the window positions).
    public static partial class Configuration
    {
    }
}
