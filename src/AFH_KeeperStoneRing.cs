/*
 * Draws a stone's pen outline on the ground with segment objects copied from a vanilla crafting
 * station's area marker. HarvestTemplate finds that segment prefab and its ground mask and keeps
 * them in static fields. On its first Show, each KeeperStoneRing builds one PenProjector object,
 * and that projector lays its segments around the pen perimeter every frame. A Show keeps the
 * outline up for half a second, so the hover tooltip's repeated calls hold it open. Update hides
 * it once the calls stop, or draws from the leash panel's pen while that panel is open for this
 * stone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    public sealed class KeeperStoneRing : MonoBehaviour
    {
        private const int Segments = 64;
        private const float HideAfter = 0.5f;

        /// <summary>
        /// Shared by every ring; _searched prevents a second prefab scan even after a miss, and is
        /// cleared again only when the scene is not loaded yet.
        /// </summary>
        private static GameObject _segmentPrefab;
        private static LayerMask _mask;
        private static bool _searched;

        private GameObject _marker;
        private PenProjector _projector;
        private ZNetView _nview;
        private float _hideAt;
        private bool _shown;
        /// <summary>
        /// Set while the open leash panel is drawing this stone's outline, so that Update hides it
        /// once when the panel moves away.
        /// </summary>
        private bool _panelDriven;

        /// <summary>
        /// Borrows the ground outline segment and its mask from a vanilla crafting
        /// station's area marker, so the leash is drawn with the game's own effect.
        /// </summary>
        public static void HarvestTemplate()
        {
            if (_searched) return;
            _searched = true;
            try
            {
                if (ZNetScene.instance == null) { _searched = false; return; } // retry later
                // The first crafting station whose area marker has a CircleProjector with a
                // segment prefab wins, so prefab order decides which look is used.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    CraftingStation station = prefab.GetComponent<CraftingStation>();
                    GameObject marker = station != null ? station.m_areaMarker : null;
                    if (marker == null) continue;
                    CircleProjector projector = marker.GetComponent<CircleProjector>();
                    if (projector == null || projector.m_prefab == null) continue;
                    _segmentPrefab = projector.m_prefab;
                    _mask = projector.m_mask;
                    Plugin.Log.LogInfo("AwayFromHome: took the leash outline's look from '" + prefab.name + "'.");
                    return;
                }
                Plugin.Log.LogWarning("AwayFromHome: found no vanilla ground-outline to copy - the leash will still work, it just will not be drawn.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: harvesting the leash outline failed (non-fatal, cosmetic only). Reason: " + e);
            }
        }

        /// <summary>Shows the leash outline; it hides again shortly unless shown again.</summary>
        public void Show(PenArea pen)
        {
            try
            {
                if (Player.m_localPlayer == null) return;
                // A pen of none hides any outline that is up rather than leaving the old one
                // drawn.
                if (pen.IsNone) { Hide(); return; }
                if (!EnsureMarker()) return;

                // The pen is replaced on every call, so an edited pen shows on the projector's
                // next frame; the marker is switched active only on the first show.
                _projector.Pen = pen;
                if (!_shown)
                {
                    _marker.SetActive(true);
                    _shown = true;
                }
                // Every call pushes the deadline forward; a Show at time 10.0 hides at 10.5 unless
                // another Show comes first.
                _hideAt = Time.time + HideAfter;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: drawing the leash outline failed (non-fatal, cosmetic only). Reason: " + e);
            }
        }

        public void Hide()
        {
            if (!_shown || _marker == null) return;
            _marker.SetActive(false);
            _shown = false;
        }

        private bool EnsureMarker()
        {
            if (_marker != null) return true;
            if (_segmentPrefab == null) return false; // harvest miss - benign no-op
            // The marker has no parent and lives in world space, which is why OnDestroy has to
            // remove it with the stone.
            _marker = new GameObject("AFH_LeashOutline");
            _projector = _marker.AddComponent<PenProjector>();
            _projector.SegmentPrefab = _segmentPrefab;
            _projector.Mask = _mask;
            _projector.SegmentCount = Segments;
            return true;
        }

        /// <summary>
        /// The panel case comes first and returns on every frame, so the timed hide below cannot
        /// blank an outline that the panel is driving.
        /// </summary>
        private void Update()
        {
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid() && KeeperUIManager.LeashPanelSite == _nview.GetZDO().m_uid)
            {
                // Draws the pen currently being edited in the panel instead of the one saved on
                // the ZDO.
                Show(KeeperUIManager.LeashPanelPen(transform.position));
                _panelDriven = true;
                return;
            }
            if (_panelDriven)
            {
                _panelDriven = false;
                Hide();
                return;
            }
            // With no further Show calls, such as when the hover has moved off the stone, the
            // outline disappears once the half-second deadline passes.
            if (_shown && Time.time >= _hideAt)
            {
                Hide();
            }
        }

        private void OnDestroy()
        {
            if (_marker != null) UnityEngine.Object.Destroy(_marker);
        }
    }

    /// <summary>
    /// Places copies of the vanilla circle segment around the pen each frame.
    /// </summary>
    internal sealed class PenProjector : MonoBehaviour
    {
        public GameObject SegmentPrefab;
        public LayerMask Mask;
        public int SegmentCount = 64;
        /// <summary>
        /// Set by KeeperStoneRing.Show; while it is none, Update leaves the segments where they
        /// are.
        /// </summary>
        public PenArea Pen;

        private readonly List<GameObject> _segments = new List<GameObject>();

        private void Update()
        {
            try
            {
                if (Pen.IsNone || SegmentPrefab == null) return;
                if (!EnsureSegments()) return;

                int n = _segments.Count;
                for (int i = 0; i < n; i++)
                {
                    // Segment i sits at fraction i/n of the perimeter; with 64 segments, segment
                    // 16 sits at 0.25, a quarter of the way round.
                    Vector3 p = Pen.PerimeterPoint((float)i / n);
                    // Ground height on the same mask as the vanilla outline; with no hit
                    // the segment keeps the perimeter height.
                    if (Physics.Raycast(p + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, Mask.value))
                    {
                        p.y = hit.point.y;
                    }
                    _segments[i].transform.position = p;
                }
                // A second pass is needed because all positions must be set first: each segment
                // faces along the line from its previous to its next neighbour, wrapping at both
                // ends, and a near-zero direction keeps the old rotation.
                for (int i = 0; i < n; i++)
                {
                    Vector3 prev = _segments[(i - 1 + n) % n].transform.position;
                    Vector3 dir = (_segments[(i + 1) % n].transform.position - prev).normalized;
                    if (dir.sqrMagnitude > 1e-4f)
                    {
                        _segments[i].transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    }
                }
            }
            catch (Exception e)
            {
                // Switching the projector off stops its Update, so a lasting fault is logged once
                // instead of on every frame.
                enabled = false;
                Plugin.Log.LogError("AwayFromHome: the leash outline failed and has been switched off for this stone (non-fatal, cosmetic only). Reason: " + e);
            }
        }

        private bool EnsureSegments()
        {
            // Rebuilds only when the count differs from SegmentCount; new segments are children of
            // the projector and start at its position until Update moves them. A count of 0 or
            // less returns false, and nothing is drawn.
            if (_segments.Count == SegmentCount) return true;
            foreach (GameObject segment in _segments)
            {
                if (segment != null) Destroy(segment);
            }
            _segments.Clear();
            for (int i = 0; i < SegmentCount; i++)
            {
                GameObject segment = Instantiate(SegmentPrefab, transform.position, Quaternion.identity, transform);
                _segments.Add(segment);
            }
            return _segments.Count > 0;
        }
    }
}
