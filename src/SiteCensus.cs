/*
 * Measures how complete a Keeper Stone's site looks. Take checks whether every zone in the square
 * of ring zones around the site is loaded. It then counts the ZDOs FindSector returns, how many
 * are build pieces, and how many have no live instance. ReadMark and WriteMark keep the expected
 * piece count on the stone's ZDO, and Result.MeetsMark compares a census against it. Piece lookups
 * are cached per prefab, and the scratch list is shared between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome;

public static class SiteCensus
{
    /// <summary>
    /// Valid is false whenever the census could not be taken; the counts are then all 0.
    /// </summary>
    public readonly struct Result
    {
        /// <summary>
        /// Counts every ZDO found, including ones with unknown prefabs that the other counts skip.
        /// </summary>
        public readonly int Total;

        public readonly int Pieces;

        /// <summary>
        /// Known-prefab objects with no instance in the scene yet.
        /// </summary>
        public readonly int Unbuilt;

        public readonly bool ZonesLoaded;

        public readonly bool Valid;

        public Result(int total, int pieces, int unbuilt, bool zonesLoaded, bool valid)
        {
            Total = total;
            Pieces = pieces;
            Unbuilt = unbuilt;
            ZonesLoaded = zonesLoaded;
            Valid = valid;
        }

        // a site counts as delivered once PresentFraction of its expected pieces are present; without a mark there is nothing to wait for
        public bool MeetsMark(int mark)
        {
            if (mark <= 0) return true;
            // Example: a mark of 45 needs ceil(40.5) = 41 pieces.
            return Pieces >= Mathf.CeilToInt(mark * PresentFraction);
        }

        public string Describe(int mark)
        {
            return $"{Pieces} piece(s) of an expected {(mark > 0 ? mark.ToString() : "unknown")}, " +
                   $"{Total} object(s) total, {Unbuilt} not yet instantiated, zones {(ZonesLoaded ? "all loaded" : "still loading")}";
        }
    }

    // How many of a site's build pieces must be present for it to count as delivered - see Result.MeetsMark
    private const float PresentFraction = 0.9f;

    /// <summary>
    /// Caches whether each prefab hash has a Piece, including false results from failed or early
    /// lookups.
    /// </summary>
    private static readonly Dictionary<int, bool> PieceByPrefab = new();

    private static readonly List<ZDO> Scratch = new();

    /// <summary>
    /// The key on the stone's ZDO that holds the expected piece count.
    /// </summary>
    public const string PiecesKey = "afh_pieces";

    private static bool IsPiece(int prefab)
    {
        if (PieceByPrefab.TryGetValue(prefab, out bool cached)) return cached;

        bool piece = false;
        try
        {
            GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            piece = prefabObject != null && prefabObject.GetComponent<Piece>() != null;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: could not tell whether a prefab was a build piece (treated as not). Reason: {ex}");
        }

        PieceByPrefab[prefab] = piece;
        return piece;
    }

    // every object in the ring, or -1 when that can't be told
    public static int CountRingObjects(Vector3 pos, int ring)
    {
        if (ZDOMan.instance is null || ZoneSystem.instance == null) return -1;

        try
        {
            Scratch.Clear();
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
            // The list is cleared again so the shared Scratch holds no ZDO references after
            // counting.
            int total = Scratch.Count;
            Scratch.Clear();
            return total;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: counting the objects at a site failed (non-fatal, treated as unknown). Reason: {ex}");
            return -1;
        }
    }

    public static Result Take(Vector3 pos, int ring)
    {
        if (ZDOMan.instance is null || ZoneSystem.instance == null || ZNetScene.instance == null)
        {
            return new Result(0, 0, 0, false, false);
        }

        try
        {
            Vector2s zone = ZoneSystem.GetZone(pos);
            bool zonesLoaded = true;
            // The outer condition ends the scan at the first unloaded zone.
            for (int j = zone.y - ring; j <= zone.y + ring && zonesLoaded; j++)
            {
                for (int i = zone.x - ring; i <= zone.x + ring; i++)
                {
                    if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(i, j)))
                    {
                        zonesLoaded = false;
                        break;
                    }
                }
            }

            Scratch.Clear();
            ZoneCompat.FindSector(zone, ring, 0, Scratch);

            int pieces = 0;
            int unbuilt = 0;
            for (int i = 0; i < Scratch.Count; i++)
            {
                ZDO zdo = Scratch[i];
                if (zdo is null) continue;

                int prefab = zdo.GetPrefab();
                // Prefabs with a hash of 0 or unknown to the scene still count in Total, but not
                // as pieces or unbuilt.
                if (prefab == 0 || ZNetScene.instance.GetPrefab(prefab) == null) continue;

                if (IsPiece(prefab)) pieces++;
                // An object that is a piece and has no instance is counted in both Pieces and
                // Unbuilt.
                if (ZNetScene.instance.FindInstance(zdo) == null) unbuilt++;
            }

            return new Result(Scratch.Count, pieces, unbuilt, zonesLoaded, true);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: taking a census of a site failed (non-fatal, treated as not-ready). Reason: {ex}");
            return new Result(0, 0, 0, false, false);
        }
    }

    // how many build pieces this site is expected to hold. 0 means never marked, which MeetsMark takes as nothing to wait for
    public static int ReadMark(ZDOID siteId)
    {
        try
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(siteId);
            return zdo is not null && zdo.IsValid() ? zdo.GetInt(PiecesKey, 0) : 0;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: reading a site's expected piece count failed (non-fatal, treated as unknown). Reason: {ex}");
            return 0;
        }
    }

    public static bool WriteMark(ZDOID siteId, int pieces)
    {
        if (pieces <= 0) return false;

        try
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(siteId);
            if (zdo is null || !zdo.IsValid()) return false;

            // An unchanged value succeeds without the ownership check, so a non-owner can confirm
            // a mark it did not write.
            if (zdo.GetInt(PiecesKey, 0) == pieces) return true;
            // Only the owning session writes, and any other session gets false.
            if (zdo.GetOwner() != ZDOMan.GetSessionID()) return false;

            zdo.Set(PiecesKey, pieces);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: recording a site's piece count failed (non-fatal). Reason: {ex}");
            return false;
        }
    }
}
