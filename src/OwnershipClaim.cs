/*
 * Takes network ownership of a Keeper Stone and of the objects around it for this session, but
 * only where the current owner is nobody, this session, or a peer no longer connected. ClaimStone
 * handles the stone's own ZDO, and ClaimPass handles each persistent ZDO that FindSector gathers
 * for a site's zones. IsAbandoned is the shared test that both rely on. The calls share the static
 * Scratch list, so they must run one at a time on the same thread.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace AwayFromHome;

public static partial class OwnershipClaim
{
    /// <summary>
    /// Hash of the terrain compiler prefab, which ClaimPass leaves with its current owner.
    /// </summary>
    // Prefab hash of Valheim's _TerrainCompiler.
    private static readonly int TerrainCompilerPrefab =
        StringExtensionMethods.GetStableHashCode("_TerrainCompiler");

    /// <summary>
    /// Reused by each ClaimPass so a pass allocates no new list; it is cleared at the start of
    /// every pass.
    /// Separate from the other classes' buffers, so a claim pass cannot clear theirs.
    /// </summary>
    private static readonly List<ZDO> Scratch = new();

    // one pass over a claim area: takes every persistent object nobody present owns, and reports whether a smelter is among them
    /// Claim every abandoned persistent ZDO in a held site's sector, and note whether a
    /// loaded smelter stands there.
    public static ClaimResult ClaimPass(Vector3 pos, int ring)
    {
        if (ZDOMan.instance is null || ZoneSystem.instance == null) return default;

        try
        {
            Scratch.Clear();
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);

            long me = ZDOMan.GetSessionID();
            int claimed = 0;
            bool hasSmelter = false;

            for (int i = 0; i < Scratch.Count; i++)
            {
                ZDO zdo = Scratch[i];
                if (zdo is null || !zdo.Persistent) continue;

                // Once one live instance with a Smelter has been seen, the check stops. Objects
                // with no instance loaded in the scene are never seen here. The flag is set
                // whether or not this pass claims that object.
                // The smelter check needs the loaded instance; the claim check needs nothing
                // more than the record.
                if (!hasSmelter && ZNetScene.instance != null)
                {
                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view != null && view.GetComponent<Smelter>() != null) hasSmelter = true;
                }

                if (!zdo.HasOwner() || IsAbandoned(zdo.GetOwner(), me))
                {
                    // Terrain compiler ZDOs are skipped before SetOwner, so they are neither
                    // claimed nor counted.
                    // The terrain compiler is left with whoever owns it.
                    if (zdo.GetPrefab() == TerrainCompilerPrefab) continue;
                    zdo.SetOwner(me);
                    claimed++;
                }
            }

            return new ClaimResult(claimed, hasSmelter);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: claiming ownership at a held site failed (non-fatal). Reason: {ex}");
            return default;
        }
    }
}
