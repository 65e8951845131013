using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    // [BepInPlugin], the constants, Instance, Log, _harmony, PatchTypes, Awake, OnDestroy and
    // ApplyPatches are declared in Plugin.cs (the newer version, 1.0.19).
    public partial class Plugin : BaseUnityPlugin
    {
    }
}
