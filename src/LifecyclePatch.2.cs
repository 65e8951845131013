using System;
using HarmonyLib;
using AwayFromHome.Compat;

namespace AwayFromHome
{
    // [HarmonyPatch], ZNet_Start_Postfix and ZNet_Shutdown_Postfix are declared in LifecyclePatch.cs.
    public static partial class LifecyclePatch
    {
    }
}
