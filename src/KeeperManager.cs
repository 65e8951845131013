using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AwayFromHome
{
    /// <summary>
    /// The rotation: cycle through every known Keeper Stone site, and at each one move the server's
    /// active area over the site, hold until it has settled, claim the objects there,
    /// dwell for a while, then release and move on.
    ///
    /// Runs for the whole session, not once at boot: the site list is re-read on each lap.
    /// </summary>
    public static class KeeperManager
    {
        private static Coroutine _routine;

        /// <summary>Tells the loop to exit on its next check, which is what makes Stop() actually stop it.</summary>
        private static volatile bool _wantRunning;

        /// <summary>Set once the "standing down" notice has been logged, so it is not repeated every pass.</summary>
        private static bool _saidStandingDown;

        /// <summary>
        /// At a 0.25s interval, six steady polls span 1.5s.
        /// </summary>
        private const int SettledPolls = 6;             // polls the census must hold steady for
        private const float PollInterval = 0.25f;

        /// <summary>
        /// A full rotation longer than this is warned about: production buildings may lose
        /// progress between visits.
        /// </summary>
        private const float SmelterSafeCycleSeconds = 3300f;
        /// <summary>
        /// Negative infinity lets the first warning through immediately.
        /// </summary>
        private static float _lastCapWarnAt = float.NegativeInfinity;
        private static float _lastCycleWarnAt = float.NegativeInfinity;

        /// <summary>The site currently being held; null between sites.</summary>
        public static string ActiveSiteLabel { get; private set; }

        /// <summary>The owner of the site currently being held; null between sites.</summary>
        public static string ActiveSiteOwner { get; private set; }

        /// <summary>The id of the site currently being held; ZDOID.None between sites.</summary>
        public static ZDOID ActiveSiteId { get; private set; } = ZDOID.None;

        /// <summary>What the keeper is doing at the active site.</summary>
        public static string ActivePhase { get; private set; } = "Idle";

        public static void Start()
        {
            // A second Start while the loop is running does nothing.
            if (_routine != null) return;
            _wantRunning = true;
            _routine = Plugin.Instance.StartCoroutine(Loop());
            Plugin.Log.LogInfo("AwayFromHome: keeper started.");
        }

        public static void Stop()
        {
            _wantRunning = false;
            if (_routine != null)
            {
                Plugin.Instance.StopCoroutine(_routine);
                _routine = null;
            }
            // StopCoroutine does not run the finally block in HoldSite, so the site it was holding
            // is torn down here by hand.
            TearDownActiveSite();
            // Cleared so that after a restart over-cap stones are reported again at once.
            ObjectCapWarnedAt.Clear();
            Plugin.Log.LogInfo("AwayFromHome: keeper stopped.");
        }

        /// <summary>
        /// Release everything the current site holds. Safe to call when nothing is active.
        /// </summary>
        private static void TearDownActiveSite()
        {
            LivestockPin.RestoreAndClear();
            LivestockPin.Release();
            // Step the zone system back off the site now, rather than waiting for its pin to expire.
            ZoneAnchor.Clear();
            // The role is checked at teardown time, not at the time the subscription was taken.
            if (IsRemoteClient()) SectorSubscription.Release();
            ActiveSiteId = ZDOID.None;
            ActiveSiteLabel = null;
            ActiveSiteOwner = null;
            ActivePhase = "Idle";
        }

        /// <summary>True when connected to someone else's server rather than hosting.</summary>
        private static bool IsRemoteClient()
        {
            return ZNet.instance != null && !ZNet.instance.IsServer();
        }

        private static IEnumerator Loop()
        {
            while (_wantRunning)
            {
                if (!Configuration.enabled.Value || ZNet.instance == null)
                {
                    // Not in a world, or paused via the config toggle: idle quietly.
                    yield return new WaitForSeconds(2f);
                    continue;
                }
                if (!ZNet.instance.IsServer())
                {
                    // Connected to someone else's server: one keeper per world; the server runs it.
                    if (!_saidStandingDown)
                    {
                        _saidStandingDown = true;
                        Plugin.Log.LogInfo("AwayFromHome: connected to a server, so the keeper is standing down here - the server tends every site, including yours.");
                    }
                    // Repeats every 5s while connected as a client; teardown does nothing when no
                    // site is active.
                    TearDownActiveSite(); // leave nothing behind if we were driving when the role changed
                    yield return new WaitForSeconds(5f);
                    continue;
                }
                // Reset so that a later switch back to client logs the notice again.
                _saidStandingDown = false;

                // Built BEFORE the try, on purpose: a yield inside a try/catch is a C# compile error (CS1626).
                IReadOnlyList<SiteRecord> sites = null;
                try
                {
                    // Materialised once so Refresh and the per-player cap work on the same list.
                    List<SiteRecord> discovered = SiteRegistry.GetAllKnownSites().ToList();
                    AdminSites.Refresh(discovered);
                    sites = ApplyPerPlayerCap(discovered);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"AwayFromHome: reading the site list failed (non-fatal). Reason: {e}");
                }

                // A null list means the read threw; retry after 5s.
                if (sites == null)  { yield return new WaitForSeconds(5f); continue; }
                if (sites.Count == 0)
                {
                    // No sites logged yet. Check at a modest pace.
                    yield return new WaitForSeconds(5f);
                    continue;
                }

                WarnIfCycleUnsafe(sites.Count);

                float lapStarted = Time.realtimeSinceStartup;
                foreach (SiteRecord site in sites)
                {
                    // Checked only between sites. A hold already in progress runs to the end of
                    // its dwell.
                    if (!_wantRunning || !Configuration.enabled.Value) break; // host toggled off, or plugin being torn down
                    yield return HoldSite(site);
                }

                // Pace the laps so a short rotation does not load and unload every site over and over.
                float lapTook = Time.realtimeSinceStartup - lapStarted;
                // With a 600s minimum and a 420s lap, the rest is 180s. A lap longer than the
                // minimum gets no rest.
                float restFor = Configuration.minimumCycleSeconds.Value - lapTook;
                if (restFor > 0f)
                {
                    if (Configuration.verboseLogging.Value)
                        Plugin.Log.LogInfo($"AwayFromHome: rotation finished in {lapTook:0}s; resting {restFor:0}s to keep the cycle at {Configuration.minimumCycleSeconds.Value:0}s and spare the sites needless load/unload churn.");
                    float wakeAt = Time.realtimeSinceStartup + restFor;
                    // Rests in 1s steps so a Stop or a disable cuts the rest short.
                    while (Time.realtimeSinceStartup < wakeAt && _wantRunning && Configuration.enabled.Value)
                        yield return new WaitForSeconds(1f);
                }
            }
            _routine = null; // recognised as stopped, so a later Start() can launch a fresh loop
        }

        /// <summary>
        /// The per-player ceiling: an owner with more Keeper Stones than this gets only the first ones
        /// (by id) tended; the rest still stand, they are just not tended. Off when 0 or less.
        /// Ownerless stones and the admins' own stones are exempt (see AdminSites).
        /// </summary>
        private static IReadOnlyList<SiteRecord> ApplyPerPlayerCap(List<SiteRecord> sites)
        {
            int max = Configuration.maxSitesPerPlayer.Value;
            if (max <= 0 || sites.Count == 0) return sites;

            var kept = new List<SiteRecord>(sites.Count);
            var playerOwned = new List<SiteRecord>();
            int skipped = 0;
            foreach (SiteRecord s in sites)
            {
                // Stones with OwnerId 0 and admin-owned stones all go into kept first. The
                // per-owner groups are appended after them, so visiting order can differ from
                // discovery order.
                if (s.OwnerId == 0 || AdminSites.IsAdminOwned(s.Id, s.OwnerId)) { kept.Add(s); continue; }
                playerOwned.Add(s);
            }
            foreach (IGrouping<long, SiteRecord> perOwner in playerOwned.GroupBy(s => s.OwnerId))
            {
                // Ordering by Id.ID makes the kept subset stable across laps. With max 2, an owner
                // with 5 stones gets the two lowest ids tended and adds 3 to skipped.
                List<SiteRecord> owned = perOwner.OrderBy(s => s.Id.ID).ToList();
                kept.AddRange(owned.Take(max));
                skipped += Mathf.Max(0, owned.Count - max);
            }
            if (skipped > 0 && Time.realtimeSinceStartup - _lastCapWarnAt > ObjectCapWarnInterval)
            {
                _lastCapWarnAt = Time.realtimeSinceStartup;
                Plugin.Log.LogWarning($"AwayFromHome: {skipped} Keeper Stone(s) are past the per-player limit of {max} and are not being tended. They are still standing - raise MaxSitesPerPlayer or have the owner remove the extras.");
            }
            return kept;
        }

        private static void WarnIfCycleUnsafe(int siteCount)
        {
            // The rest pads short laps up to the minimum cycle, so the estimate never drops below
            // it.
            float cycle = Mathf.Max(siteCount * (Configuration.dwellSeconds.Value
                + Configuration.settleTimeoutSeconds.Value),
                Configuration.minimumCycleSeconds.Value);
            if (cycle <= SmelterSafeCycleSeconds) return;
            if (Time.realtimeSinceStartup - _lastCycleWarnAt < ObjectCapWarnInterval) return;
            _lastCycleWarnAt = Time.realtimeSinceStartup;
            Plugin.Log.LogWarning($"AwayFromHome: with {siteCount} site(s) at {Configuration.dwellSeconds.Value:0}s dwell each and a {Configuration.minimumCycleSeconds.Value:0}s minimum cycle, a full rotation takes roughly {cycle:0}s - over the ~1 hour a vanilla smelter/kiln can catch up in one gap. " +
                "Any site with production buildings may lose progress between visits. Lower DwellSeconds or MinimumCycleSeconds (whichever is larger here), or split sites across a second keeper install, to bring the cycle under ~55 minutes.");
        }

        /// <summary>When each over-cap stone was last reported; never more often than every ten minutes.</summary>
        private static readonly Dictionary<ZDOID, float> ObjectCapWarnedAt = new Dictionary<ZDOID, float>();
        private const  float ObjectCapWarnInterval = 600f;

        /// <summary>Fresh census each poll; false (with a default census) if taking it failed.</summary>
        private static bool IsSiteReady(Vector3 pos, int mark, int lastTotal, out SiteCensus.Result census)
        {
            try
            {
                census = SiteCensus.Take(pos, ZoneAnchor.Ring);
                // A poll can only count when the total matches the previous poll, and the first
                // poll compares against -1. Settling therefore takes at least 7 polls: one, then
                // six in a row, which is 6 waits of 0.25s, about 1.5s.
                return census.Valid
                    && census.Total > 0
                    && census.Total == lastTotal                                   // same object count across polls
                    && census.ZonesLoaded
                    && census.Unbuilt == 0
                    && census.MeetsMark(mark)                                      // back to the recorded size
                    && !Heightmap.HaveQueuedRebuild(pos, Configuration.settleRadius.Value);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"AwayFromHome: checking whether a site had settled failed (non-fatal, treated as not-ready). Reason: {e}");
                // A default census has Valid false and Total 0. After a failed poll the next poll
                // cannot match it, because Total > 0 is required, so the streak restarts.
                census = default(SiteCensus.Result);
                return false;
            }
        }

        private static bool TerrainStillRebuilding(Vector3 pos)
        {
            // A failure here counts as "not rebuilding". This only picks the log wording.
            try { return Heightmap.HaveQueuedRebuild(pos, Configuration.settleRadius.Value); }
            catch { return false; }
        }

        /// <summary>
        /// Cost cap, by object count: stones whose zones hold more objects than <c>maxObjectsPerSite</c>
        /// are not tended. Reported at most every 10 minutes per stone; the report is reset once the
        /// stone is back under the cap.
        /// </summary>
        private static bool UnderObjectCap(SiteRecord site, out int objects)
        {
            objects = SiteCensus.CountRingObjects(site.Pos, ZoneAnchor.Ring);
            int cap = Configuration.maxObjectsPerSite.Value;
            if (objects <= cap)
            {
                ObjectCapWarnedAt.Remove(site.Id);
                return true;
            }
            float now = Time.realtimeSinceStartup;
            float last;
            // A stone with no entry is reported straight away. After that, at most once per 600s
            // until it drops back under the cap.
            if (!ObjectCapWarnedAt.TryGetValue(site.Id, out last) || now - last >= ObjectCapWarnInterval)
            {
                ObjectCapWarnedAt[site.Id] = now;
                // The shortest lap, used to estimate how often the stone would be instantiated per hour.
                float floor = Mathf.Max(Configuration.minimumCycleSeconds.Value, 60f);
                Plugin.Log.LogWarning(
                    $"AwayFromHome: NOT tending the stone at {site.Label} - its zones hold {objects} objects (cap {cap}, MaxObjectsPerSite). " +
                    $"Tending it would instantiate all of them ~{Mathf.RoundToInt(3600f / floor)}x/hour and the server cannot afford that. " +
                    $"Trim the site (or, if a LetItGrow field stacked up inside this ring, 'letitgrow purge' it as an admin standing there) or raise the cap; it is re-counted every lap. Reported at most every 10 minutes.");
            }
            return false;
        }

        /// <summary>
        /// One site: step 1 moves the active area onto it; steps 2–3 then run under the ring.
        /// Split out of the loop body because `yield return` cannot appear inside a
        /// try/catch with a catch block (C# CS1626).
        /// </summary>
        private static IEnumerator HoldSite(SiteRecord site)
        {
            // 0. The cost cap, before anything gets moved.
            int capObjects;
            // Runs before ZoneAnchor.Set, so a skipped stone leaves no anchor and no Active* state
            // behind.
            if (!UnderObjectCap(site, out capObjects)) yield break;

            // 1. Pin the active area here for the duration of the visit.
            if (!ZoneAnchor.Set(site.Pos)) yield break;
            // The early exits above return before the try, so the finally only ever tears down a
            // visit that got this far.
            ActiveSiteId = site.Id;
            ActiveSiteLabel = site.Label;
            ActiveSiteOwner = string.IsNullOrEmpty(site.OwnerName) ? "unknown" : site.OwnerName;
            ActivePhase = "Loading";

            // Taken once per visit; the role is not rechecked during the hold.
            bool remote = IsRemoteClient();

            try
            {
                // Hold the sector subscription up front, before the first poll.
                if (remote) SectorSubscription.Renew(site.Pos);

                // Renewal every 5s applies only when remote is true.
                float nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;

                // 2. Wait until the site has settled, or until the settle timeout.
                float deadline = Time.realtimeSinceStartup + Configuration.settleTimeoutSeconds.Value;
                int settledStreak = 0;
                int lastTotal = -1;
                int prevTotal = -1;
                // Read once per visit, not per poll.
                int mark = SiteCensus.ReadMark(site.Id);
                // Kept outside the loop so the timeout handling below sees the census from the
                // last poll.
                var census = default(SiteCensus.Result);
                bool lastPollStable = false; // did the last poll see the same object count twice?

                while (Time.realtimeSinceStartup < deadline)
                {
                    // The game's singletons can be missing for a frame (e.g. during a reload); wait it out.
                    if (ZNet.instance == null || ZoneSystem.instance == null || ZDOMan.instance == null
                        || ZNetScene.instance == null)
                    { yield return null; continue; }

                    ZoneAnchor.PokeZones();

                    if (remote && Time.realtimeSinceStartup >= nextRenew)
                    {
                        SectorSubscription.Renew(site.Pos);
                        nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;
                    }

                    LivestockPin.HoldStill(site.Pos, ZoneAnchor.Ring);

                    bool ready = IsSiteReady(site.Pos, mark, lastTotal, out census);
                    // This is tracked apart from ready, so that at timeout a steady count whose
                    // other terms failed can be told from a count that was still moving.
                    lastPollStable = census.Valid && census.Total > 0 && census.Total == lastTotal;
                    // Used only in the "still moving" log text.
                    prevTotal = lastTotal;
                    lastTotal = census.Total;

                    if (ready)
                    {
                        settledStreak++;
                        if (settledStreak >= SettledPolls) break;
                    }
                    else settledStreak = 0;

                    yield return new WaitForSeconds(PollInterval);
                }

                if (settledStreak < SettledPolls)
                {
                    // Fully loaded and steady but smaller than the recorded size: take it as a rebuild and
                    // remember the new size, so this check does not fire on every pass.
                    if (census.Valid && lastPollStable && census.ZonesLoaded && census.Unbuilt == 0
                        && !census.MeetsMark(mark))
                    {
                        // The mark is only written once the stone has been claimed.
                        if (OwnershipClaim.ClaimStone(site.Id) && SiteCensus.WriteMark(site.Id, census.Pieces))
                        {
                            Plugin.Log.LogInfo("AwayFromHome: the stone at " + site.Label
                                + " is fully loaded but smaller than it was (" + census.Describe(mark)
                                + ") - taking that as a rebuild and remembering the new size.");
                            // The mark now holds the smaller size, so next lap's MeetsMark
                            // compares against it and this branch does not fire again.
                            yield break; // skip the claim pass this lap
                        }
                        Plugin.Log.LogWarning("AwayFromHome: the stone at " + site.Label
                            + " is fully loaded but smaller than it was (" + census.Describe(mark)
                            + ") - taking that as a rebuild, but the new size could NOT be recorded (most likely"
                            + " the stone is owned by a connected player); it will be tried again next rotation.");
                        // Nothing was written, so the same shrink check repeats on the next lap.
                        yield break;
                    }
                    // The terrain check is only consulted when the count was steady, because a
                    // moving count is reported first.
                    string blocker = lastPollStable
                        ? (TerrainStillRebuilding(site.Pos)
                            ? "terrain still has a queued rebuild"
                            : "no single term - it never held still long enough for the streak")
                        : $"the object count was still moving ({prevTotal} -> {census.Total})";
                    Plugin.Log.LogWarning($"AwayFromHome: the stone at {site.Label} did not settle within {Configuration.settleTimeoutSeconds.Value:0}s ({census.Describe(mark)}; blocked on: {blocker}); skipping this pass, will retry next rotation.");
                    yield break;
                }

                // 3. Fully loaded: claim the site's objects.
                ActivePhase = "Claiming";
                // The livestock pin used while settling is released right after the first claim
                // pass. During the hold only EnforceLeash is applied.
                LivestockPin.Snapshot(site.Pos, ZoneAnchor.Ring, site.Id);
                LivestockPin.RecordHerdVerdict(site.Id);
                ClaimResult claim = OwnershipClaim.ClaimPass(site.Pos, ZoneAnchor.Ring);
                LivestockPin.Release();
                // What is standing now becomes this stone's recorded size.
                SiteCensus.WriteMark(site.Id, census.Pieces);
                ProductionCatchUp.Credit(site.Pos, ZoneAnchor.Ring);
                if (Configuration.verboseLogging.Value)
                {
                    Plugin.Log.LogInfo($"AwayFromHome: the stone at {site.Label} settled - {census.Describe(mark)}; claimed {claim.Claimed} object(s){(claim.HasSmelter ? " (includes a smelter/kiln)" : "")}.");
                }

                // Hold the site loaded for the rest of the dwell, re-claiming at the configured interval.
                ActivePhase = "Holding";
                // The dwell starts after settling, so a visit lasts settle time plus dwell.
                float holdDeadline = Time.realtimeSinceStartup + Configuration.dwellSeconds.Value;
                float nextClaim    = Time.realtimeSinceStartup + Configuration.claimIntervalSeconds.Value;
                // Yields every frame so zones are poked each frame, while claim passes run only at
                // the configured interval.
                while (Time.realtimeSinceStartup < holdDeadline)
                {
                    // Keep the zones requested for the whole dwell.
                    ZoneAnchor.PokeZones();
                    if (remote && Time.realtimeSinceStartup >= nextRenew)
                    {
                        SectorSubscription.Renew(site.Pos);
                        nextRenew = Time.realtimeSinceStartup + SectorSubscription.RenewSeconds;
                    }
                    if (Time.realtimeSinceStartup >= nextClaim)
                    {
                        OwnershipClaim.ClaimPass(site.Pos, ZoneAnchor.Ring);
                        LivestockPin.EnforceLeash();
                        nextClaim = Time.realtimeSinceStartup + Configuration.claimIntervalSeconds.Value;
                    }
                    yield return null;
                }

                // Reached only after a full dwell. Every early exit skips the report but still
                // tears down in the finally.
                SiteTelemetry.Report(site.Pos, ZoneAnchor.Ring, site.Label);
            }
            finally
            {
                // Step the active area back off the site now, rather than waiting for its pin to expire.
                TearDownActiveSite();
            }
        }
    }
}
