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
    public sealed partial class KeeperStoneRing : MonoBehaviour
    {
        /// <summary>Segments in the circle.</summary>
        private const int Segments = 64;

        /// <summary>How long the circle stays once nothing is asking for it.</summary>
        private const float HideAfter = 0.5f;

        /// <summary>
        /// Copies the workbench outline's look off a vanilla prefab, once per session: its segment prefab
        /// and its ground mask.
        /// Borrows the ground outline segment and its mask from a vanilla crafting
        /// station's area marker, so the leash is drawn with the game's own effect.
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
                // The first crafting station whose area marker has a CircleProjector with a
                // segment prefab wins, so prefab order decides which look is used.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    // This compares as Unity objects so a destroyed prefab also counts as null.
                    if (prefab == null)
                    {
                        continue;
                    }
                    CraftingStation station = prefab.GetComponent<CraftingStation>();
                    GameObject marker = station != null ? station.m_areaMarker : null;
                    if (marker == null)
                    {
                        continue;
                    }
                    CircleProjector projector = marker.GetComponent<CircleProjector>();
                    if (projector == null
                        || projector.m_prefab == null)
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
            if (_segmentPrefab == null)
            {
                // Nothing to copy: drawing this circle is purely cosmetic and the leash works.
                return false;
            }

            // The marker is a separate object, not a child of the stone, so OnDestroy must remove
            // it.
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
    internal sealed partial class PenProjector : MonoBehaviour
    {

        private void Update()
        {
            try
            {
                if (Pen.IsNone || SegmentPrefab == null)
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
                    // Segment i sits at fraction i/n of the perimeter; with 64 segments, segment
                    // 16 sits at 0.25, a quarter of the way round.
                    Vector3 p = Pen.PerimeterPoint((float)i / n);
                    // Ground height on the same mask as the vanilla outline; with no hit
                    // the segment keeps the perimeter height.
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
                // A second pass is needed because all positions must be set first: each segment
                // faces along the line from its previous to its next neighbour, wrapping at both
                // ends, and a near-zero direction keeps the old rotation.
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
                // Switching the projector off stops its Update, so a lasting fault is logged once
                // instead of on every frame.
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
            // Rebuilds only when the count differs from SegmentCount; new segments are children of
            // the projector and start at its position until Update moves them. A count of 0 or
            // less returns false, and nothing is drawn.
            if (_segments.Count == SegmentCount)
            {
                return true;
            }

            foreach (GameObject go in _segments)
            {
                if (go != null)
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
