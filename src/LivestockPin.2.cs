using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    // ---------------------------------------------------------------------
    //  Tamed animals at a held site
    //
    //    1. SNAPSHOT  When a site loads, record which kept livestock are
    //                 around it, and read the pen from the site's stone.
    //    2. HOLD      While the site loads, turn each loaded animal's AI off
    //                 and zero its velocity, so it stays where it stands.
    //    3. RELEASE   Put each AI back as it was.
    //    4. KEEP      Every so often, walk any tracked animal that has left
    //                 the pen back to a free spot near the stone.
    //
    //  Exactly one thing is touched about an animal: its position, and only
    //  on records this machine owns.
    // ---------------------------------------------------------------------
    public static class LivestockPin
    {
        /// <summary>
        /// Keys stored on the stone's record. LeashKey reads as -1 when absent, which LeashFor
        /// takes as "use the configured default".
        /// </summary>
        private const string HomeKey = "afh_home";
        public const string LeashKey = "afh_leash";
        public const string ShapeKey = "afh_leash_shape";
        public const string DepthKey = "afh_leash_z";
        public const string YawKey = "afh_leash_yaw";

        // Smallest ring searched for a return spot, and how far apart two animals must stand.
        private const float ReturnRadius = 2f;
        /// <summary>
        /// Compared squared in IsSpotClear: 1.1 m becomes 1.21.
        /// </summary>
        private const float ReturnClearance = 1.1f;

        // How far past the pen's edge an animal may stand before it is walked back.
        private const float StrayTolerance = 0.5f;

        // Faster than this between two sweeps, in m/s, and the animal did not walk there.
        private const float ImpossibleSpeed = 15f;

        /// <summary>
        /// Real time of the previous sweep. 0 means no sweep since the last Snapshot, so the first
        /// sweep skips the speed check.
        /// </summary>
        private static float _lastSeenAt;

        /// <summary>
        /// Set by Snapshot. While it is None, EnforceLeash and RestoreAndClear move nothing.
        /// </summary>
        private static PenArea _pen = PenArea.None;

        // Per prefab: does it have a Tameable?
        private static readonly Dictionary<int, bool> TameableByPrefab =
            new Dictionary<int, bool>();

        private static readonly List<ZDOID> Tracked = new List<ZDOID>();
        /// <summary>
        /// One buffer shared by HoldStill and Snapshot. Each clears it first, so neither may run
        /// inside the other.
        /// </summary>
        private static readonly List<ZDO> Scratch = new List<ZDO>();
        /// <summary>
        /// Position at the last sweep, or the return spot after a move. Storing the spot keeps the
        /// walk-back itself from being reported as a jump next sweep.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector3> LastSeen = new Dictionary<ZDOID, Vector3>();
        /// <summary>
        /// Keyed by record id so a repeat HoldStill finds the entry and keeps the first AI state,
        /// not the false it wrote itself.
        /// </summary>
        private static readonly Dictionary<ZDOID, Held> Frozen = new Dictionary<ZDOID, Held>();

        private sealed class Held
        {
            public BaseAI Ai;
            public bool AiWasEnabled;
        }

        public static int TrackedCount => Tracked.Count;

        public static int FrozenCount => Frozen.Count;

        // ---------------------------------------------------------------------
        //  Pens
        // ---------------------------------------------------------------------

        // A stone's own leash, capped by the configured maximum. No value on the stone means
        // the configured default; zero means no leash at all.
        public static float LeashFor(ZDO stone)
        {
            // Example: max 50, default 30. An absent value gives 30, a stored 80 gives 50, and a
            // stored 0 gives no pen. A default above the maximum is capped as well.
            float max = Configuration.maxLeashMeters.Value;
            float fallback = Mathf.Min(Configuration.livestockLeashMeters.Value, max);
            if (stone == null) return fallback;

            float leash = stone.GetFloat(LeashKey, -1f);
            if (leash < 0f) return fallback;
            if (leash == 0f) return 0f;
            return Mathf.Min(leash, max);
        }

        public static PenArea PenFor(ZDO stone)
        {
            if (stone == null) return PenArea.None;

            float halfX = LeashFor(stone);
            if (halfX <= 0f) return PenArea.None;

            float max = Configuration.maxLeashMeters.Value;
            PenShape shape = (PenShape)stone.GetInt(ShapeKey, (int)PenShape.Circle);
            // Any stored int other than Square or Rectangle is read as Circle.
            if (shape != PenShape.Square && shape != PenShape.Rectangle) shape = PenShape.Circle;

            float halfZ = halfX;
            if (shape == PenShape.Rectangle)
            {
                float depth = stone.GetFloat(DepthKey, 0f);
                // A depth of zero or less, or none stored, makes the rectangle as deep as it is
                // wide. Depth is capped by the same maximum as the leash.
                halfZ = depth > 0f ? Mathf.Min(depth, max) : halfX;
            }
            return new PenArea(shape, stone.GetPosition(), halfX, halfZ, stone.GetFloat(YawKey, 0f));
        }

        public static PenArea PenForSite(ZDOID siteId)
        {
            // Any failure reading the stone yields no pen, so the leash is simply not enforced.
            try
            {
                return PenFor(ZDOMan.instance?.GetZDO(siteId));
            }
            catch
            {
                return PenArea.None;
            }
        }

        // ---------------------------------------------------------------------
        //  Helpers
        // ---------------------------------------------------------------------

        // Rings around the stone, smallest first, each point on solid ground inside the pen
        // and clear of every other tracked animal. The stone itself when nothing is free.
        private static Vector3 FindReturnSpot(ZDOID moving)
        {
            // 1.2 and 1.8 lie inside ReturnRadius, so they are always tried.
            float[] rings = { 1.2f, 1.8f, 2f, 3.5f, 5f, 7f, 10f };
            float limit = _pen.IsNone ? ReturnRadius : _pen.OuterRadius;

            foreach (float radius in rings)
            {
                // Rings up to ReturnRadius are tried even in a smaller pen. Past that, the search
                // stops at the first ring beyond both. Example: a 3 m circle tries 1.2, 1.8 and 2,
                // then stops at 3.5. Points outside the pen are dropped by Contains below.
                if (radius > limit && radius > ReturnRadius) break;

                // About four points per metre of radius, never fewer than 6. Radius 1.2 gives
                // round(4.8)=5, raised to 6. Radius 10 gives 40.
                int steps = Mathf.Max(6, Mathf.RoundToInt(radius * 4f));
                for (int i = 0; i < steps; i++)
                {
                    // Adding the radius turns each ring's start angle, so successive rings do not
                    // test points on the same rays.
                    float angle = (float)i / steps * Mathf.PI * 2f + radius;
                    Vector3 spot = _pen.Centre + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    float height;
                    if (!_pen.Contains(spot)) continue;
                    if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(spot, out height, 1000)) continue;

                    spot.y = height;
                    if (IsSpotClear(spot, moving)) return spot;
                }
            }

            // Nothing free. The centre is used without a clearance check, at ground height when
            // found, else at the stone's own height.
            Vector3 centre = _pen.Centre;
            float centreHeight;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(centre, out centreHeight, 1000))
                centre.y = centreHeight;
            return centre;
        }

        private static bool IsSpotClear(Vector3 at, ZDOID moving)
        {
            float clearance = ReturnClearance * ReturnClearance;
            foreach (ZDOID id in Tracked)
            {
                // The animal being placed does not block its own spot.
                if (id == moving) continue;
                ZDO other = ZDOMan.instance?.GetZDO(id);
                if (other == null || !other.IsValid()) continue;
                // Other animals are tested at their recorded positions, including ones not yet
                // moved this sweep.
                if ((other.GetPosition() - at).sqrMagnitude < clearance) return false;
            }
            return true;
        }

        internal static bool IsLivestock(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            bool cached;
            // Results are cached per prefab hash, including false ones. A lookup that threw is
            // cached as false for the rest of the session.
            if (TameableByPrefab.TryGetValue(prefab, out cached)) return cached;

            bool yes = false;
            try
            {
                GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                yes = prefabObject != null && prefabObject.GetComponent<Tameable>() != null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: could not tell whether a prefab was livestock " +
                                    "(treated as not). Reason: " + ex);
            }
            TameableByPrefab[prefab] = yes;
            return yes;
        }

        // Tamed, or on its way there (it has been fed).
        internal static bool IsKept(ZDO zdo)
        {
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return true;
            // Counts as kept once fed, before taming completes.
            return zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) > 0L;
        }

        // ---------------------------------------------------------------------
        //  Hold and release
        // ---------------------------------------------------------------------

        public static void HoldStill(Vector3 pos, int ring)
        {
            // Does nothing until the zone, record and scene systems all exist.
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                foreach (ZDO zdo in Scratch)
                {
                    if (zdo == null || !zdo.Persistent || !IsLivestock(zdo) || !IsKept(zdo)) continue;

                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    if (view == null) continue;

                    // Only the first hold records and disables the AI. Later calls while held only
                    // zero the velocity again.
                    if (!Frozen.ContainsKey(zdo.m_uid))
                    {
                        BaseAI ai = view.GetComponentInChildren<BaseAI>();
                        Frozen[zdo.m_uid] = new Held { Ai = ai, AiWasEnabled = ai != null && ai.enabled };
                        if (ai != null) ai.enabled = false;
                    }

                    Rigidbody body = view.GetComponentInChildren<Rigidbody>();
                    // Kinematic bodies are not driven by velocity, so they are left alone.
                    if (body != null && !body.isKinematic)
                    {
                        body.velocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: holding animals still while a site loaded failed " +
                                    "(non-fatal, they simply are not held this visit). Reason: " + ex);
            }
        }

        public static void Release()
        {
            if (Frozen.Count == 0) return;

            int released = 0;
            try
            {
                foreach (KeyValuePair<ZDOID, Held> entry in Frozen)
                {
                    BaseAI ai = entry.Value.Ai;
                    // A destroyed AI compares equal to null in Unity. It is skipped and not
                    // counted.
                    if (ai == null) continue;
                    ai.enabled = entry.Value.AiWasEnabled;
                    released++;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: releasing held animals failed (non-fatal). Reason: " + ex);
            }
            finally
            {
                // Cleared even after a failure, so the next HoldStill records fresh AI state
                // instead of finding stale entries.
                Frozen.Clear();
            }

            if (released > 0 && Configuration.verboseLogging.Value)
                Plugin.Log.LogInfo("AwayFromHome: released " + released +
                                   " animal(s) that were held still while the site loaded.");
        }

        // ---------------------------------------------------------------------
        //  Snapshot and leash
        // ---------------------------------------------------------------------

        public static void Snapshot(Vector3 pos, int ring, ZDOID siteId)
        {
            // All state is reset before the engine check, so a missing engine leaves nothing
            // tracked from an earlier site.
            Tracked.Clear();
            _pen = PenForSite(siteId);
            LastSeen.Clear();
            _lastSeenAt = 0f;
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return;
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                foreach (ZDO zdo in Scratch)
                {
                    if (zdo != null && zdo.Persistent && IsLivestock(zdo) && IsKept(zdo))
                        Tracked.Add(zdo.m_uid);
                }

                if (Configuration.verboseLogging.Value && Tracked.Count > 0)
                    Plugin.Log.LogInfo("AwayFromHome: watching " + Tracked.Count + " animal(s) inside a " +
                                       _pen.Describe() + " leash around this site's stone.");
            }
            catch (Exception ex)
            {
                // A partly filled list is discarded, so no animal is pinned on a half-taken
                // snapshot.
                Tracked.Clear();
                Plugin.Log.LogError("AwayFromHome: noting animal positions failed (non-fatal, they simply " +
                                    "will not be pinned this visit). Reason: " + ex);
            }
        }

        public static void EnforceLeash()
        {
            if (_pen.IsNone || Tracked.Count == 0) return;
            // Quiet: periodic sweeps log only when something was moved.
            Sweep("strayed outside the leash", true);
        }

        public static void RestoreAndClear()
        {
            try
            {
                // One last sweep before tracking stops. Tracked is emptied even if it throws.
                if (Tracked.Count > 0 && !_pen.IsNone)
                    Sweep("drifted outside the leash", false);
            }
            finally
            {
                Tracked.Clear();
            }
        }

        private static void Sweep(string what, bool quiet)
        {
            int moved = 0;
            float furthest = 0f;
            string furthestName = "?";
            float now = Time.realtimeSinceStartup;
            // Seconds since the previous sweep. 0 on the first sweep after a Snapshot.
            float elapsed = _lastSeenAt > 0f ? now - _lastSeenAt : 0f;
            _lastSeenAt = now;
            try
            {
                long me = ZDOMan.GetSessionID();
                foreach (ZDOID id in Tracked)
                {
                    ZDO zdo = ZDOMan.instance?.GetZDO(id);
                    // Only records this machine owns are read for speed or moved. Others keep
                    // their old LastSeen entry.
                    if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != me) continue;

                    Vector3 pos = zdo.GetPosition();

                    Vector3 previous;
                    // Example: 20 m in 1 s is 20 m/s, above 15, so it is logged. The check only
                    // logs; it moves nothing. Intervals of 0.1 s or less are skipped.
                    if (elapsed > 0.1f && LastSeen.TryGetValue(id, out previous))
                    {
                        float distance = Vector3.Distance(pos, previous);
                        float speed = distance / elapsed;
                        if (speed > ImpossibleSpeed)
                        {
                            GameObject jumper = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                            Plugin.Log.LogWarning(
                                "AwayFromHome: a " + (jumper != null ? jumper.name : "?") + " JUMPED " +
                                distance.ToString("0.0") + "m in " + elapsed.ToString("0.0") + "s " +
                                "(" + speed.ToString("0") + " m/s) - too fast to have walked, so it went THROUGH " +
                                "something or was re-seated. " +
                                "This is the escape mechanism worth chasing, not ordinary wandering.");
                        }
                    }

                    float outside = _pen.HowFarOutside(pos);
                    // Example: a 10 m circle. An animal at 10.4 m is 0.4 outside and stays. At
                    // 10.6 m it is walked back.
                    if (outside <= StrayTolerance)
                    {
                        LastSeen[id] = pos;
                        continue;
                    }

                    Vector3 spot = FindReturnSpot(id);
                    LastSeen[id] = spot;
                    if (outside > furthest)
                    {
                        furthest = outside;
                        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                        furthestName = prefab != null ? prefab.name : "?";
                    }

                    ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    // The loaded instance and its body are moved as well as the record, so neither
                    // is left at the old spot.
                    if (view != null)
                    {
                        view.transform.position = spot;
                        Rigidbody body = view.GetComponentInChildren<Rigidbody>();
                        if (body != null)
                        {
                            body.position = spot;
                            if (!body.isKinematic)
                            {
                                body.velocity = Vector3.zero;
                                body.angularVelocity = Vector3.zero;
                            }
                        }
                    }
                    // Written even when the animal is not loaded, so the record alone carries the
                    // new spot.
                    zdo.SetPosition(spot);
                    moved++;
                }

                if (moved > 0)
                    Plugin.Log.LogInfo("AwayFromHome: " + moved + " of " + Tracked.Count + " animal(s) had " + what +
                                       " and were walked back to the stone (furthest was a " + furthestName +
                                       " at " + furthest.ToString("0.0") + "m).");
                else if (!quiet && Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo("AwayFromHome: all " + Tracked.Count +
                                       " animal(s) were where they belong - nothing to put back.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("AwayFromHome: putting animals back failed (non-fatal). Reason: " + ex);
            }
        }

        public static void Forget()
        {
            // Stops tracking without a final sweep. LastSeen and the pen stay until the next
            // Snapshot resets them.
            Tracked.Clear();
        }
    }
}
