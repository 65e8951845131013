/*
 * Holds tamed animals near a stone's site through shared static state that callers drive in order.
 * HoldStill switches off each kept animal's AI and stops its body while sectors load, recording
 * the earlier state in Frozen until Release restores it. Snapshot sets the pass's pen from the
 * stone's ZDO settings, records the kept animals around the site in Tracked and calls JudgeHerd.
 * EnforceLeash and RestoreAndClear then run Sweep, which moves owned strays to a free spot inside
 * the pen. When JudgeHerd finds the whole herd outside, sweeps are skipped and RecordHerdVerdict
 * stores the outside count on the stone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Keeps the animals at a Keeper Stone where the owner left them.
    ///
    /// While a site's sectors load, its kept animals are held still (their BaseAI switched
    /// off, any moving body stopped). During a visit, the kept animals around the site's
    /// stone are tracked, and any that stray outside the stone's leash are put back inside it.
    /// A herd that stands wholly outside its leash is judged a misplaced stone: nothing is
    /// moved, and the stone carries a warning instead.
    /// </summary>
    public static partial class LivestockPin
    {
        /// <summary>
        /// Set by each Snapshot and read by every later sweep and spot search; PenArea.None means
        /// no leash is enforced.
        /// Set by Snapshot. While it is None, EnforceLeash and RestoreAndClear move nothing.
        /// </summary>
        private static PenArea _pen = PenArea.None;   // circle / square / rectangle

        /// <summary>
        /// Per prefab hash, whether the prefab root carries a Tameable; cached for the process,
        /// false results included.
        /// </summary>
        // Per prefab: does it have a Tameable?
        private static readonly Dictionary<int, bool> TameableByPrefab = new Dictionary<int, bool>();
        /// <summary>
        /// ZDO ids of this pass's kept animals; Snapshot refills the list, and RestoreAndClear and
        /// Forget empty it.
        /// </summary>
        private static readonly List<ZDOID> Tracked = new List<ZDOID>();
        public static int FrozenCount { get { return Frozen.Count; } }

        /// <summary>
        /// Hold the stone's kept animals STILL while a site's sectors are loading: each kept
        /// animal's BaseAI is switched off and any moving body is stopped. Release is the way
        /// it gets unfrozen.
        /// </summary>
        //  Hold and release
        public static void HoldStill(Vector3 pos, int ring)
        {
            // Does nothing until the zone, record and scene systems all exist.
            if (ZDOMan.instance == null || ZoneSystem.instance == null || ZNetScene.instance == null) return;
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                foreach (ZDO z in Scratch)
                {
                    // Only persistent ZDOs of tameable prefabs that are kept are held; wild
                    // animals in the same zones keep moving.
                    if (z == null || !z.Persistent) continue;
                    if (!IsLivestock(z) || !IsKept(z)) continue;
                    ZNetView nv = ZNetScene.instance.FindInstance(z);
                    if (nv == null) continue;
                    // The first freeze of an animal records whether its AI was on. Later calls
                    // skip this step, so a second HoldStill cannot overwrite that record with the
                    // disabled state it set itself. An animal with no BaseAI is still recorded,
                    // with false.
                    // Only the first hold records and disables the AI. Later calls while held only
                    // zero the velocity again.
                    if (!Frozen.ContainsKey(z.m_uid))
                    {
                        // Kinematic bodies are not driven by velocity, so they are left alone.
                        BaseAI ai = nv.GetComponentInChildren<BaseAI>();
                        Frozen[z.m_uid] = new Held { Ai = ai, AiWasEnabled = ai != null && ai.enabled };
                        if (ai != null) ai.enabled = false;   // stops wandering AND herd bonding on the next Tick
                    }
                    // The body is re-zeroed on every call, not only the first.
                    Rigidbody rb = nv.GetComponentInChildren<Rigidbody>();   // already-moving bodies settle where held
                    if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: holding animals still while a site loaded failed (non-fatal, they simply are not held this visit). Reason: {ex}");
            }
        }

        public const string LeashKey = "afh_leash";   // per-stone leash override in meters (0 = stand still, <0 = unset)
        public const string ShapeKey = "afh_leash_shape"; // PenShape as an int; 0 = circle (every existing stone)
        public const string DepthKey = "afh_leash_z";     // rectangle depth in metres; 0 = unset
        public const string YawKey = "afh_leash_yaw";     // rectangle yaw in degrees

        private const int ReturnRayHeadroom = 2;
        private const float MaxFloorStep = 1.5f;      // a return spot whose ground is this far from the expected floor height is refused
        /// <summary>
        /// A HowFarOutside result at or below this counts as inside in both JudgeHerd and Sweep.
        /// </summary>
        // How far past the pen's edge an animal may stand before it is walked back.
        private const float StrayTolerance = 0.5f;    // clears a frozen position's vertical noise while keeping a departing animal's absences short
        internal const int MisplacedHerdMinimum = 2;  // a herd this large, all outside and none inside, means a misplaced stone

        // The verdict goes on the stone: a ZDO Int of how many animals stand outside its leash
        // this pass; 0 = settled (that is what clears the warning).
        public const string HerdOutsideKey = "afh_herd_outside";   // Int on the stone: animals outside its leash this pass; 0 = all inside
        private static bool _herdOutside;     // the verdict of the pass in progress (claim-local, like _pen)
        private static int _herdOutsideCount;
        public static bool HerdOutside { get { return _herdOutside; } }   // diagnostics: the pass in progress
        public static int TrackedCount { get { return Tracked.Count; } }  // diagnostics: kept animals tracked this pass
        /// <summary>
        /// Zero means no sweep yet this pass; Snapshot resets it, so the first sweep takes no speed
        /// reading.
        /// Real time of the previous sweep. 0 means no sweep since the last Snapshot, so the first
        /// sweep skips the speed check.
        /// </summary>
        private static float _lastSeenAt;     // Time.realtimeSinceStartup of the previous sweep
        // LOGGING ONLY: a kept animal walks a few metres a second, so 15 m/s names something
        // that went THROUGH a collider or was re-seated.
        // Faster than this between two sweeps, in m/s, and the animal did not walk there.
        private const float ImpossibleSpeed = 15f;
        /// <summary>
        /// Last recorded position of each tracked animal for the speed reading; a put-back animal
        /// is recorded at its return spot.
        /// Position at the last sweep, or the return spot after a move. Storing the spot keeps the
        /// walk-back itself from being reported as a jump next sweep.
        /// </summary>
        private static readonly Dictionary<ZDOID, Vector3> LastSeen = new Dictionary<ZDOID, Vector3>();

        // Working dwarves: one with a prefab-defined job, and fed, is at work rather than astray.
        // Detection only: no RPC, no ZDO write, no animal command.
        private const string DvergrJobKey = "dvergr_job";   // Tameable's own ZDO job switch — data, not code
        private const int DvergrFirstJob = 3;               // the first prefab-defined job in dvergr_job's range
        private static bool IsWorkingAndFed(ZDO zdo)
        {
            // A job value of 3 or more is needed; 0 (unset), 1 or 2 return false at once.
            if (zdo.GetInt(DvergrJobKey, 0) < DvergrFirstJob) return false;   // unset, or an earlier job

            // The Tameable comes from the loaded instance when there is one, otherwise from the
            // prefab, so an animal not instantiated here can still be judged.
            Tameable t = null;
            ZNetView nv = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (nv != null) t = nv.GetComponent<Tameable>();
            if (t == null && ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (prefab != null) t = prefab.GetComponent<Tameable>();
            }
            if (t == null) return false;                            // nothing proven
            // With a Tameable found, the animal counts as working only when KeeperFeeder reports
            // it not hungry.
            return !KeeperFeeder.IsHungryByZdo(zdo, t);
        }

        /// <summary>
        /// Measured against this site's own leash, not the Keeper Stone placement radius:
        /// a kept animal can belong to a stone whose area is larger than the default, and
        /// silently respecting the default would rubber-band it at the outer edge.
        /// </summary>
        public static PenArea PenFor(ZDO stone)
        {
            // A null stone or a leash of 0 gives PenArea.None, which EnforceLeash, RestoreAndClear
            // and JudgeHerd treat as nothing to enforce.
            if (stone == null) return PenArea.None;
            float leash = LeashFor(stone);
            if (leash <= 0f) return PenArea.None;   // 0 = stand still: "outside the leash" is meaningless there
            float max = Configuration.maxLeashMeters.Value;
            // A stored shape other than Square or Rectangle, including unknown values, falls back
            // to Circle.
            PenShape shape = (PenShape)stone.GetInt(ShapeKey, (int)PenShape.Circle);
            // Any stored int other than Square or Rectangle is read as Circle.
            if (shape != PenShape.Square && shape != PenShape.Rectangle) shape = PenShape.Circle;
            // A depth of zero or less, or none stored, makes the rectangle as deep as it is
            // wide. Depth is capped by the same maximum as the leash.
            float depth = leash;
            if (shape == PenShape.Rectangle)
            {
                float d = stone.GetFloat(DepthKey, 0f);
                // With a leash of 12 and a 30 m cap, a stored depth of 40 gives 30, and 0 gives
                // 12.
                depth = d > 0f ? Mathf.Min(d, max) : leash;   // unset rectangle == its width
            }
            // The width is the leash itself, and the yaw defaults to 0 degrees when unset.
            return new PenArea(shape, stone.GetPosition(), leash, depth, stone.GetFloat(YawKey, 0f));
        }

        public static PenArea PenForSite(ZDOID siteId)
        {
            // Any failure reading the stone yields no pen, so the leash is simply not enforced.
            // Any failure, including a missing ZDO manager or a ZDO that is not found, yields
            // PenArea.None instead of an exception.
            try { return PenFor(ZDOMan.instance?.GetZDO(siteId)); }
            catch { return PenArea.None; }
        }

        // A return spot must stand on a floor within MaxFloorStep of the expected floor height.
        internal static bool FloorAt(Vector3 at, float floorY, out float height)
        {
            // height starts at floorY, so a refusal leaves the expected height in place;
            // FindReturnSpot only uses it when true is returned.
            height = floorY;
            if (ZoneSystem.instance == null) return false;
            // The probe stands at the expected floor height, not at the candidate's own y.
            Vector3 probe = new Vector3(at.x, floorY, at.z);
            float found;
            if (!ZoneSystem.instance.GetSolidHeight(probe, out found, ReturnRayHeadroom)) return false;
            // With floorY 30, ground found at 31.2 is accepted (1.2 ≤ 1.5) and ground at 32 is
            // refused.
            if (Mathf.Abs(found - floorY) > MaxFloorStep) return false;
            height = found;
            return true;
        }

        /// <summary>
        /// Walkable ground for a return, preferring SCATTERED spots around the pen over a cluster at its
        /// centre: candidate rings around the pen's centre, each spot inside the pen, on a floor near the
        /// pen's own height, and clear of other kept animals. A pen with no such spot gets its centre.
        /// </summary>
        //  Helpers
        // Rings around the stone, smallest first, each point on solid ground inside the pen
        // and clear of every other tracked animal. The stone itself when nothing is free.
        private static Vector3 FindReturnSpot(ZDOID moving)
        {
            // 1.2 and 1.8 lie inside ReturnRadius, so they are always tried.
            float[] rings = { 1.2f, 1.8f, ReturnRadius, 3.5f, 5f, 7f, 10f };
            // searchRadius is a radius limit: the pen's outer radius, or ReturnRadius when there is
            // no pen.
            float searchRadius = _pen.IsNone ? ReturnRadius : _pen.OuterRadius;   // the pen's own edge for shaped ones
            foreach (float r in rings)
            {
                // Rings stop once a radius exceeds both that limit and 2 m. With an outer radius
                // of 5, rings 1.2 to 5 are tried and 7 ends the search; a pen smaller than 2 m
                // still gets rings 1.2, 1.8 and 2.
                // Rings up to ReturnRadius are tried even in a smaller pen. Past that, the search
                // stops at the first ring beyond both. Example: a 3 m circle tries 1.2, 1.8 and 2,
                // then stops at 3.5. Points outside the pen are dropped by Contains below.
                if (r > searchRadius && r > ReturnRadius) break;
                // r 1.2 gives 5, which is raised to the minimum of 6; r 5 gives 20; r 10 gives 40.
                // About four points per metre of radius, never fewer than 6. Radius 1.2 gives
                // round(4.8)=5, raised to 6. Radius 10 gives 40.
                int steps = Mathf.Max(6, Mathf.RoundToInt(r * 4f));   // ~4 candidate spots per metre of radius
                for (int i = 0; i < steps; i++)
                {
                    // Adding r in radians shifts each ring's starting angle, so the candidates of
                    // neighbouring rings do not line up on the same rays.
                    // Adding the radius turns each ring's start angle, so successive rings do not
                    // test points on the same rays.
                    float angle = (float)i / steps * Mathf.PI * 2f + r;   // per-ring angular stagger
                    Vector3 c = _pen.Centre + new Vector3(Mathf.Cos(angle) * r, 0f, Mathf.Sin(angle) * r);
                    // Rings past a square or rectangle's edge are still tried, but only candidates
                    // inside the pen pass.
                    if (!_pen.Contains(c)) continue;
                    float ground;
                    if (!FloorAt(c, _pen.Centre.y, out ground)) continue;
                    c.y = ground;
                    if (!IsSpotClear(c, moving)) continue;   // a kept animal is already standing there
                    return c;
                }
            }
            // With no candidate found, the animal goes to the pen's centre, lifted onto solid
            // ground only when that ground is within the floor step of the centre's height.
            // Nothing free. The centre is used without a clearance check, at ground height when
            // found, else at the stone's own height.
            Vector3 fallback = _pen.Centre;
            float centreGround;
            if (FloorAt(fallback, fallback.y, out centreGround)) fallback.y = centreGround;
            return fallback;
        }

        /// <summary>No other tracked animal stands within 1.1m of the spot.</summary>
        private static bool IsSpotClear(Vector3 at, ZDOID moving)
        {
            // 1.21 is 1.1 squared, compared against squared distances to avoid a square root.
            const float MinSeparationSq = ReturnClearance * ReturnClearance;
            // Only tracked animals count as obstacles, judged by their ZDO positions. Sweep writes
            // a moved animal's new ZDO position, so later returns in the same sweep avoid that
            // spot.
            foreach (ZDOID other in Tracked)
            {
                // The animal being placed does not block its own spot.
                if (other == moving) continue;
                ZDO zdo = ZDOMan.instance?.GetZDO(other);
                if (zdo == null || !zdo.IsValid()) continue;
                // Other animals are tested at their recorded positions, including ones not yet
                // moved this sweep.
                if ((zdo.GetPosition() - at).sqrMagnitude < MinSeparationSq) return false;
            }
            return true;
        }

        /// <summary>Note the kept animals around a site's stone, and the stone's pen, for this visit.</summary>
        //  Snapshot and leash
        public static void Snapshot(Vector3 pos, int ring, ZDOID siteId)
        {
            // Every pass starts from scratch: Tracked, the pen, LastSeen and the sweep clock are
            // reset before the ZDO manager is checked, so a missing manager leaves an empty pass.
            // All state is reset before the engine check, so a missing engine leaves nothing
            // tracked from an earlier site.
            // A partly filled list is discarded, so no animal is pinned on a half-taken
            // snapshot.
            Tracked.Clear();
            _pen = PenForSite(siteId);
            LastSeen.Clear();
            _lastSeenAt = 0f;
            if (ZDOMan.instance == null || ZoneSystem.instance == null) return;
            try
            {
                Scratch.Clear();
                ZoneCompat.FindSector(ZoneSystem.GetZone(pos), ring, 0, Scratch);
                foreach (ZDO z in Scratch)
                {
                    // The list is fixed for the pass, so an animal that arrives after the snapshot
                    // is never swept.
                    if (z == null || !z.Persistent) continue;
                    if (!IsLivestock(z) || !IsKept(z)) continue;
                    Tracked.Add(z.m_uid);
                }
                // The herd verdict is made once, from the positions at snapshot time, and holds
                // until RestoreAndClear.
                JudgeHerd();
                if (Configuration.verboseLogging.Value && Tracked.Count > 0)
                    Plugin.Log.LogInfo(
                        $"AwayFromHome: watching {Tracked.Count} animal(s) inside a {_pen.Describe()} leash around this site's stone.");
            }
            catch (Exception ex)
            {
                // On failure the pen is kept but Tracked is emptied, so the later sweeps do
                // nothing this pass.
                Tracked.Clear();
                Plugin.Log.LogError(
                    $"AwayFromHome: noting animal positions failed (non-fatal, they simply will not be pinned this visit). Reason: {ex}");
            }
        }

        /// <summary>Put back any tracked animal that strayed outside the leash during the visit.</summary>
        public static void EnforceLeash()
        {
            // Skipped while JudgeHerd's verdict stands, so a stone placed away from its herd does
            // not pull every animal to it on each call.
            if (_pen.IsNone || Tracked.Count == 0 || _herdOutside) return;
            // quiet suppresses only the nothing-to-put-back message; returns are still logged.
            // Quiet: periodic sweeps log only when something was moved.
            Sweep("strayed outside the leash", quiet: true);
        }

        /// <summary>At the end of a visit: put back what drifted outside the leash, then forget the pass.</summary>
        public static void RestoreAndClear()
        {
            // One last sweep before tracking stops. Tracked is emptied even if it throws.
            try
            {
                if (Tracked.Count > 0 && !_pen.IsNone && !_herdOutside)   // nothing to put back for a herd whose pen was refused
                    Sweep("drifted outside the leash", quiet: false);
            }
            finally
            {
                // The clearing sits in finally so the next pass starts unjudged even if the sweep
                // throws; _pen and LastSeen wait for the next Snapshot.
                Tracked.Clear();
                _herdOutside = false;
                _herdOutsideCount = 0;
            }
        }

        /// <summary>
        /// Decide whether this pass's herd is STANDING OUTSIDE the pen. An animal at work is not
        /// evidence of anything. Only the remainder judges: the herd is standing outside when at
        /// least two such animals are out and none is inside.
        /// </summary>
        private static void JudgeHerd()
        {
            _herdOutside = false;
            _herdOutsideCount = 0;
            if (_pen.IsNone || ZDOMan.instance == null) return;
            // With three tracked animals, one working and fed and two standing 4 m and 6 m
            // outside, inside is 0 and outside is 2, so the herd is judged outside with the
            // nearest at 4.0 m; one more animal 0.3 m out would count as inside and prevent the
            // verdict.
            int inside = 0, outside = 0;
            float nearestOut = float.MaxValue;
            foreach (ZDOID id in Tracked)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null || !zdo.IsValid()) continue;
                // A working, fed animal counts neither as inside nor as outside.
                if (IsWorkingAndFed(zdo)) continue;
                float out_by = _pen.HowFarOutside(zdo.GetPosition());
                if (out_by <= StrayTolerance) { inside++; continue; }
                outside++;
                if (out_by < nearestOut) nearestOut = out_by;
            }
            // A lone animal outside with none inside is not enough; it stays a stray for Sweep to
            // return.
            if (inside == 0 && outside >= MisplacedHerdMinimum)
            {
                _herdOutside = true;
                _herdOutsideCount = outside;
                Plugin.Log.LogWarning(
                    $"AwayFromHome: all {outside} kept animal(s) at the stone at ({_pen.Centre.x:0}, {_pen.Centre.z:0}) stand outside its " +
                    $"{_pen.Describe()} leash (the nearest {nearestOut:0.0}m out) and none inside - that is a stone away from its pen, not {outside} escapes, " +
                    $"so nothing is moved this visit. The owner can move the stone into the pen or widen its leash (Shift+E); the stone shows a warning until then.");
            }
        }

        /// <summary>Write the pass's verdict onto the stone. Owner only: a verdict of zero from a peer that holds no animals must not clear the owner's warning.</summary>
        public static void RecordHerdVerdict(ZDOID siteId)
        {
            try
            {
                ZDO stone = ZDOMan.instance?.GetZDO(siteId);
                if (stone == null || !stone.IsValid()) return;
                // A herd not judged outside records 0, the value that clears the stone's warning.
                int verdict = _herdOutside ? _herdOutsideCount : 0;
                // The unchanged-value check comes before the ownership check, so a settled stone
                // costs no owner lookup and no write on any peer.
                if (stone.GetInt(HerdOutsideKey, 0) == verdict) return;   // settled: no write, no sync traffic
                if (stone.GetOwner() != ZDOMan.GetSessionID()) return;   // not the stone's owner: the owner writes
                stone.Set(HerdOutsideKey, verdict);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"AwayFromHome: recording the herd's place on the stone failed (non-fatal). Reason: {ex}");
            }
        }

        /// <summary>
        /// Put back every owned, tracked animal that stands outside the pen (beyond the stray
        /// tolerance) and is not at work: a return spot is found inside the pen and the animal's
        /// transform, body and ZDO position are set to it. Animals inside are left alone.
        /// </summary>
        private static void Sweep(string what, bool quiet)
        {
            int put_back = 0;
            float worst = 0f;
            string worst_what = "?";
            // The speed reading is measured once per pass.
            float now = Time.realtimeSinceStartup;
            // dt stays 0 on the first sweep of a pass, and a reading needs more than 0.1 s between
            // sweeps, so back-to-back calls take none.
            // Seconds since the previous sweep. 0 on the first sweep after a Snapshot.
            float dt = _lastSeenAt > 0f ? now - _lastSeenAt : 0f;
            _lastSeenAt = now;
            try
            {
                long session = ZDOMan.GetSessionID();
                foreach (ZDOID id in Tracked)
                {
                    ZDO zdo = ZDOMan.instance?.GetZDO(id);
                    // Only records this machine owns are read for speed or moved. Others keep
                    // their old LastSeen entry.
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (zdo.GetOwner() != session) continue;   // someone else's to manage

                    Vector3 now_pos = zdo.GetPosition();
                    // LOGGING ONLY: a plausibility reading, never authority.
                    // Example: 20 m in 1 s is 20 m/s, above 15, so it is logged. The check only
                    // logs; it moves nothing. Intervals of 0.1 s or less are skipped.
                    if (dt > 0.1f && LastSeen.TryGetValue(id, out Vector3 before))
                    {
                        // An animal that moved 40 m between sweeps 2 s apart reads 20 m/s and is
                        // logged; this reading never changes what the sweep does.
                        float speed = Vector3.Distance(now_pos, before) / dt;
                        if (speed > ImpossibleSpeed)
                        {
                            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                            Plugin.Log.LogWarning(
                                $"AwayFromHome: a {(p != null ? p.name : "?")} JUMPED {Vector3.Distance(now_pos, before):0.0}m in {dt:0.0}s " +
                                $"({speed:0} m/s) - too fast to have walked, so it went THROUGH something or was re-seated. " +
                                $"This is the escape mechanism worth chasing, not ordinary wandering.");
                        }
                    }
                    // Working animals report where their WORK is, not where the pen is
                    // (JudgeHerd's rule).
                    if (IsWorkingAndFed(zdo))
                    {
                        LastSeen[id] = now_pos;
                        continue;
                    }
                    float how_far = _pen.HowFarOutside(now_pos);
                    // At or under StrayTolerance the animal is left where it stands, and its
                    // position is recorded for the next reading.
                    // Example: a 10 m circle. An animal at 10.4 m is 0.4 outside and stays. At
                    // 10.6 m it is walked back.
                    if (how_far <= StrayTolerance)
                    {
                        LastSeen[id] = now_pos;
                        continue;   // inside (or within the noise floor): leave it
                    }

                    Vector3 spot = FindReturnSpot(id);
                    // The return spot, not the stray position, is recorded, so the put-back itself
                    // does not read as a jump on the next sweep.
                    LastSeen[id] = spot;
                    if (how_far > worst)
                    {
                        worst = how_far;
                        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                        worst_what = prefab != null ? prefab.name : "?";
                    }

                    // The loaded object, its body and its ZDO are all set to the spot; when the
                    // animal is not instantiated here, only the ZDO moves.
                    ZNetView animal = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    // The loaded instance and its body are moved as well as the record, so neither
                    // is left at the old spot.
                    if (animal != null)
                    {
                        animal.transform.position = spot;
                        Rigidbody body = animal.GetComponentInChildren<Rigidbody>();
                        if (body != null)
                        {
                            // Written even when the animal is not loaded, so the record alone carries the
                            // new spot.
                            body.position = spot;
                            // Velocity is zeroed only on a non-kinematic body, as in HoldStill.
                            if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                        }
                    }
                    zdo.SetPosition(spot);      // the field the animal syncs from
                    put_back++;
                }

                // A put-back is always logged, even on the quiet path; the all-inside message
                // needs both a non-quiet sweep and verbose logging.
                if (put_back > 0)
                    Plugin.Log.LogInfo(
                        $"AwayFromHome: {put_back} of {Tracked.Count} animal(s) had {what} and were walked back to the stone (furthest was a {worst_what} at {worst:0.0}m).");
                else if (!quiet && Configuration.verboseLogging.Value)
                    Plugin.Log.LogInfo(
                        $"AwayFromHome: all {Tracked.Count} animal(s) were where they belong - nothing to put back.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"AwayFromHome: putting animals back failed (non-fatal). Reason: {ex}");
            }
        }

        /// <summary>
        /// Drops only the tracked list and leaves the pen, herd verdict, frozen animals and
        /// LastSeen as they are; with Tracked empty, EnforceLeash and RestoreAndClear's sweep do
        /// nothing.
        /// </summary>
        public static void Forget()
        {
            // Stops tracking without a final sweep. LastSeen and the pen stay until the next
            // Snapshot resets them.
            Tracked.Clear();
        }
    }
}
