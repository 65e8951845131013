using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Draws the Keeper Stone's leash as a circle on the ground, so the pen's edge can be seen.
    ///
    /// It copies the look of the stock workbench's boundary outline (CraftingStation.m_areaMarker):
    /// the segment prefab and ground mask of its CircleProjector.
    /// </summary>
    public sealed class KeeperStoneRing : MonoBehaviour
    {
        /// <summary>Segments in the circle.</summary>
        private const int Segments = 64;

        /// <summary>How long the circle stays once nothing is asking for it.</summary>
        private const float HideAfter = 0.5f;

        /// <summary>
        /// The look is copied into statics shared by every stone's ring. Each new marker reads
        /// them, so a harvest made before any stone is shown serves them all.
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
        /// Copies the workbench outline's look off a vanilla prefab, once per session: its segment prefab
        /// and its ground mask.
        /// </summary>
        public static void HarvestTemplate()
        {
            if (_searched)
            {
                return;
            }
            // This is set before the search so a throw is not retried on every call. If the search
            // finds nothing, it stays set for the session.
            _searched = true;
            try
            {
                if (ZNetScene.instance == null)
                {
                    // The scene is not up yet, so the flag is cleared and a later call can search
                    // again.
                    _searched = false;
                    return;
                }
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // This compares as Unity objects so a destroyed prefab also counts as null.
                    if ((UnityEngine.Object)prefab == (UnityEngine.Object)null)
                    {
                        continue;
                    }
                    CraftingStation station = prefab.GetComponent<CraftingStation>();
                    GameObject marker = station != null ? station.m_areaMarker : null;
                    if ((UnityEngine.Object)marker == (UnityEngine.Object)null)
                    {
                        continue;
                    }
                    CircleProjector projector = marker.GetComponent<CircleProjector>();
                    if ((UnityEngine.Object)projector == (UnityEngine.Object)null
                        || (UnityEngine.Object)projector.m_prefab == (UnityEngine.Object)null)
                    {
                        continue;
                    }

                    _segmentPrefab = projector.m_prefab;
                    _mask = projector.m_mask;
                    Plugin.Log.LogInfo($"AwayFromHome: took the leash outline's look from '{prefab.name}'.");
                    return;
                }
                Plugin.Log.LogWarning(
                    "AwayFromHome: found no vanilla ground-outline to copy - the leash will still work, "
                    + "it just will not be drawn.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: harvesting the leash outline failed (non-fatal, cosmetic only). Reason: {e}");
            }
        }

        /// <summary>
        /// Shows the pen's boundary around the stone. It stops on its own a moment after it stops being
        /// asked (<see cref="Update"/>).
        /// </summary>
        public void Show(PenArea pen)
        {
            try
            {
                // With no local player there is no one to draw for.
                if (Player.m_localPlayer == null)
                {
                    return;
                }
                if (pen.IsNone)
                {
                    Hide();
                    return;
                }
                if (!EnsureMarker())
                {
                    return;
                }

                // Set the pen every call, so the outline follows the latest one.
                _projector.Pen = pen;
                if (!_shown)
                {
                    _marker.SetActive(true);
                    _shown = true;
                }
                // Every call pushes the deadline forward. A call at 10.0 s keeps the circle until
                // 10.5 s unless another call comes first.
                _hideAt = Time.time + HideAfter;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError(
                    $"AwayFromHome: drawing the leash outline failed (non-fatal, cosmetic only). Reason: {e}");
            }
        }

        public void Hide()
        {
            if (!_shown || _marker == null)
            {
                return;
            }
            _marker.SetActive(false);
            _shown = false;
        }

        /// <summary>
        /// Builds the outline once, carrying the stock workbench's own look.
        /// </summary>
        private bool EnsureMarker()
        {
            if (_marker != null)
            {
                return true;
            }
            // No marker is built here, so _marker stays null and later calls retry this check
            // cheaply.
            if (_segmentPrefab == (UnityEngine.Object)null)
            {
                // Nothing to copy: drawing this circle is purely cosmetic and the leash works.
                return false;
            }

            // The marker is a separate object, not a child of the stone, so OnDestroy must remove
            // it.
            _marker = new GameObject("AFH_LeashOutline");
            _projector = _marker.AddComponent<PenProjector>();
            _projector.SegmentPrefab = _segmentPrefab;
            _projector.Mask = _mask;
            _projector.SegmentCount = Segments;
            return true;
        }

        private void Update()
        {
            // While the stone's leash panel is open, keep showing its pen.
            if (_nview == null)
            {
                _nview = GetComponent<ZNetView>();
            }
            if (_nview != null && _nview.IsValid()
                && KeeperUIManager.LeashPanelSite == _nview.GetZDO().m_uid)
            {
                // Show is called every frame while the panel is open, which keeps moving _hideAt
                // ahead. The branch below only takes over after the panel closes.
                Show(KeeperUIManager.LeashPanelPen(transform.position));
                return;
            }

            // Otherwise the circle goes once it has not been asked for a moment.
            if (_shown && Time.time >= _hideAt)
            {
                Hide();
            }
        }

        /// <summary>
        /// Without this, the standalone marker and its segments would stay behind after the stone
        /// is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (_marker != null)
            {
                UnityEngine.Object.Destroy(_marker);
            }
        }
    }

    /// <summary>
    /// Traces the circumference of a PenArea with copies of one ground-outline segment, each rotated
    /// to the tangent of the circle. The copies are children of this object.
    /// </summary>
    internal sealed class PenProjector : MonoBehaviour
    {
        public GameObject SegmentPrefab;
        public LayerMask Mask;
        public int SegmentCount = 64;
        public PenArea Pen;

        private readonly List<GameObject> _segments = new List<GameObject>();

        private void Update()
        {
            try
            {
                if (Pen.IsNone || SegmentPrefab == (UnityEngine.Object)null)
                {
                    return;
                }
                if (!EnsureSegments())
                {
                    return;
                }

                // Placed on the perimeter's own points, dropped onto the ground below them.
                int n = _segments.Count;
                for (int i = 0; i < n; i++)
                {
                    // The fraction runs over [0, 1). With 64 segments, segment 16 sits at 0.25 of
                    // the way round.
                    Vector3 p = Pen.PerimeterPoint((float)i / n);
                    // The ray starts 500 m above the point and is 1000 m long, so it finds ground
                    // from 500 m above down to 500 m below. If it hits nothing, the perimeter's
                    // own height is kept.
                    if (Physics.Raycast(
                        p + UnityEngine.Vector3.up * 500f, UnityEngine.Vector3.down,
                        out RaycastHit hit, 1000f, Mask.value))
                    {
                        p.y = hit.point.y;
                    }
                    _segments[i].transform.position = p;
                }

                // Tangent of the circle at each segment, from its neighbours, so the row of
                // segments reads as one continuous ring.
                for (int i = 0; i < n; i++)
                {
                    // Indices wrap, so segment 0 uses segment n-1 as its previous neighbour and
                    // the ring closes.
                    Vector3 prev = _segments[(i - 1 + n) % n].transform.position;
                    Vector3 next = _segments[(i + 1) % n].transform.position;
                    Vector3 fwd = (next - prev).normalized;
                    // If the neighbours coincide (for example a zero radius), the direction is
                    // zero. The segment then keeps its last rotation rather than being given a
                    // degenerate look direction.
                    if (fwd.sqrMagnitude > 0.0001f)
                    {
                        _segments[i].transform.rotation = Quaternion.LookRotation(
                            fwd, UnityEngine.Vector3.up);
                    }
                }
            }
            catch (Exception e)
            {
                // One failure switches the outline off so it does not spam the log every Update.
                enabled = false;
                Plugin.Log.LogError(
                    $"AwayFromHome: the leash outline failed and has been switched off for this stone "
                    + $"(non-fatal, cosmetic only). Reason: {e}");
            }
        }

        /// <summary>Rebuilds the ring of segments when it does not hold <see cref="SegmentCount"/>.</summary>
        private bool EnsureSegments()
        {
            // The ring is rebuilt whenever SegmentCount changes, not only the first time.
            if (_segments.Count == SegmentCount)
            {
                return true;
            }

            foreach (GameObject go in _segments)
            {
                if (go != (UnityEngine.Object)null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            _segments.Clear();

            for (int i = 0; i < SegmentCount; i++)
            {
                // Segments are parented to this object, so destroying the marker also destroys
                // them.
                GameObject seg = UnityEngine.Object.Instantiate(
                    SegmentPrefab, transform.position, UnityEngine.Quaternion.identity, transform);
                _segments.Add(seg);
            }
            // This is false when SegmentCount is zero or less, so Update draws nothing.
            return _segments.Count > 0;
        }
    }
}
