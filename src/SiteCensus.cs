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

/// <summary>
/// Measures how much of a relocated site is actually present, so a real arrival can be
/// told from the empty holes that appear while a client downloads a site it has not
/// instantiated yet. Two components:
///
/// 1. A recorded figure: how many build pieces the site is expected to hold, stamped
///    onto the site ZDO under <see cref="PiecesKey"/> by whoever owns it. See
///    <see cref="WriteMark"/>.
///
/// 2. A present-state census (<see cref="Take"/>): which zones in the ring are loaded,
///    how many objects and build pieces they hold, and how many are not yet
///    instantiated.
/// </summary>
public static class SiteCensus
{

    /// <summary>
    /// Caches whether each prefab hash has a Piece, including false results from failed or early
    /// lookups.
    /// </summary>
    // Memoised "is this prefab a build piece?" answers. Prefab identity never changes,
    // so the answer is a lookup after the first sighting.
    private static readonly Dictionary<int, bool> PieceByPrefab = new();

    /// <summary>
    /// The key on the stone's ZDO that holds the expected piece count.
    /// </summary>
    /// <summary>ZDO key of the site's expected piece count.</summary>
    public const string PiecesKey = "afh_pieces";

    // Reused object-collection buffer (cleared at the start of each region query).
    private static readonly List<ZDO> Scratch = new List<ZDO>();

    // 90% of the expected pieces present counts as present - a few lost objects
    // must not hold a visitor captive.
    // How many of a site's build pieces must be present for it to count as delivered - see Result.MeetsMark
    private const float PresentFraction = 0.9f;

    /// <summary>
    /// True when a prefab identifies as a build piece (Piece component). Failures fall
    /// back to false rather than throwing - this backs a completeness HEURISTIC, where
    /// under-counting only makes the gate more conservative.
    /// </summary>
    private static bool IsPiece(int prefab)
    {
        // The cache stores false answers too, including ones from a failure or from ZNetScene
        // not existing yet. Such a prefab is never examined again and stays uncounted as a
        // piece.
        if (PieceByPrefab.TryGetValue(prefab, out bool known)) return known;
        bool piece = false;
        try
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            piece = go != null && go.GetComponent<Piece>() != null;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: could not tell whether a prefab was a build piece (treated as not). Reason: " + e);
        }
        PieceByPrefab[prefab] = piece;
        return piece;
    }

    /// <summary>
    /// How many objects lie in the site's ring right now, over every zone around it.
    /// Returns -1 when the state is unavailable.
    /// </summary>
    // every object in the ring, or -1 when that can't be told
    public static int CountRingObjects(Vector3 pos, int ring)
    {
        // -1 keeps "unavailable" apart from a ring that really holds 0 objects.
        if (ZDOMan.instance == null || ZoneSystem.instance == null) return -1;
        try
        {
            Scratch.Clear();
            ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
            // The list is cleared again so the shared Scratch holds no ZDO references after
            // counting.
            int count = Scratch.Count;
            // Cleared again so the shared buffer keeps no ZDO references between calls.
            Scratch.Clear();
            return count;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: counting the objects at a site failed (non-fatal, treated as unknown). Reason: " + e);
            return -1;
        }
    }

    /// <summary>
    /// Takes the site's present-state census: which zones in its ring are loaded, what
    /// objects they hold (total, build-piece ZDOs, and those not yet instantiated).
    /// </summary>
    public static Result Take(Vector3 pos, int ring)
    {
        // Valid false marks this as no census at all, distinct from a measured empty site.
        if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null)
            return new Result(0, 0, 0, false, false);
        try
        {
            Vector2s centre = ZoneSystem.GetZone(pos);

            bool zonesLoaded = true;
            // The outer condition and the inner break together stop at the first unloaded
            // zone. A ring of r checks (2r+1)^2 zones, e.g. 9 for r = 1.
            // The outer condition ends the scan at the first unloaded zone.
            for (int dy = centre.y - ring; dy <= centre.y + ring && zonesLoaded; dy++)
                for (int dx = centre.x - ring; dx <= centre.x + ring; dx++)
                    if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(dx, dy)))
                    {
                        zonesLoaded = false;
                        break;
                    }

            Scratch.Clear();
            ZoneCompat.FindSector(centre, ring, 0, Scratch);

            int pieces = 0, unbuilt = 0;
            foreach (ZDO z in Scratch)
            {
                if (z == null) continue;
                int prefab = z.GetPrefab();
                // Objects without a known prefab still count in Total, but neither as pieces
                // nor as unbuilt.
                // Prefabs with a hash of 0 or unknown to the scene still count in Total, but not
                // as pieces or unbuilt.
                if (prefab == 0 || ZNetScene.instance.GetPrefab(prefab) == null) continue;
                if (IsPiece(prefab)) pieces++;
                // Unbuilt counts every object lacking a scene instance, not only build pieces.
                // An object that is a piece and has no instance is counted in both Pieces and
                // Unbuilt.
                if (ZNetScene.instance.FindInstance(z) == null) unbuilt++;
            }

            return new Result(Scratch.Count, pieces, unbuilt, zonesLoaded, true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: taking a census of a site failed (non-fatal, treated as not-ready). Reason: " + e);
            return new Result(0, 0, 0, false, false);
        }
    }

    /// <summary>
    /// The site's recorded expected piece count, 0 when none has been recorded. Readable
    /// by any client: the expected count travels in the site's own ZDO.
    /// </summary>
    // how many build pieces this site is expected to hold. 0 means never marked, which MeetsMark takes as nothing to wait for
    public static int ReadMark(ZDOID siteId)
    {
        try
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(siteId);
            // A missing, invalid or never-stamped ZDO all read as 0, the same as no recorded
            // figure.
            return zdo != null && zdo.IsValid() ? zdo.GetInt(PiecesKey, 0) : 0;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: reading a site's expected piece count failed (non-fatal, treated as unknown). Reason: " + e);
            return 0;
        }
    }

    /// <summary>
    /// Records the expected piece count on the site ZDO. Writes only a positive count and
    /// only when the caller owns the ZDO; an unchanged count is reported as success.
    /// </summary>
    public static bool WriteMark(ZDOID siteId, int pieces)
    {
        // Only positive counts are stored, so 0 keeps meaning that no figure was recorded.
        if (pieces <= 0) return false;
        try
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(siteId);
            if (zdo == null || !zdo.IsValid()) return false;
            // This is checked before ownership, so a non-owner still gets true when the stored
            // count already matches.
            // An unchanged value succeeds without the ownership check, so a non-owner can confirm
            // a mark it did not write.
            if (zdo.GetInt(PiecesKey, 0) == pieces) return true;
            // A non-owner gets false, and ownership is never taken here.
            // Only the owning session writes, and any other session gets false.
            if (zdo.GetOwner() != ZDOMan.GetSessionID()) return false;
            zdo.Set(PiecesKey, pieces);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("AwayFromHome: recording a site's piece count failed (non-fatal). Reason: " + e);
            return false;
        }
    }

    /// <summary>One present-state census. Immutable snapshot.</summary>
    /// Valid is false whenever the census could not be taken; the counts are then all 0.
    public readonly struct Result
    {
        /// Counts every ZDO found, including ones with unknown prefabs that the other counts skip.
        public readonly int Total;
        public readonly int Pieces;
        /// Known-prefab objects with no instance in the scene yet.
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

        /// <summary>
        /// True when at least PresentFraction of the expected pieces are present. With no
        /// recorded figure there is no count to gate on, and it is met outright.
        /// </summary>
        // a site counts as delivered once PresentFraction of its expected pieces are present; without a mark there is nothing to wait for
        public bool MeetsMark(int mark)
        {
            if (mark <= 0) return true;
            // Rounded up. A mark of 45 needs 41 pieces (40.5 rounded up), and a mark of 1
            // still needs its one piece.
            // Example: a mark of 45 needs ceil(40.5) = 41 pieces.
            return Pieces >= Mathf.CeilToInt(mark * PresentFraction);
        }

        public string Describe(int mark) =>
            $"{Pieces} piece(s) of an expected {(mark > 0 ? mark.ToString() : "unknown")}, " +
            $"{Total} object(s) total, {Unbuilt} not yet instantiated, " +
            $"zones {(ZonesLoaded ? "all loaded" : "still loading")}";
    }
}
