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
    public sealed partial class KeeperStoneRing : MonoBehaviour
    {

        /// <summary>
        /// Shared by every ring; _searched prevents a second prefab scan even after a miss, and is
        /// cleared again only when the scene is not loaded yet.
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
        /// Set while the open leash panel is drawing this stone's outline, so that Update hides it
        /// once when the panel moves away.
        /// </summary>
        private bool _panelDriven;

        /// <summary>Shows the leash outline; it hides again shortly unless shown again.</summary>
        /// Shows the pen's boundary around the stone. It stops on its own a moment after it stops being
        /// asked (<see cref="Update"/>).
        public void Show(PenArea pen)
        {
            try
            {
                // With no local player there is no one to draw for.
                if (Player.m_localPlayer == null) return;
                // A pen of none hides any outline that is up rather than leaving the old one
                // drawn.
                if (pen.IsNone) { Hide(); return; }
                if (!EnsureMarker()) return;

                // The pen is replaced on every call, so an edited pen shows on the projector's
                // next frame; the marker is switched active only on the first show.
                // Set the pen every call, so the outline follows the latest one.
                _projector.Pen = pen;
                if (!_shown)
                {
                    _marker.SetActive(true);
                    _shown = true;
                }
                // Every call pushes the deadline forward; a Show at time 10.0 hides at 10.5 unless
                // another Show comes first.
                // Every call pushes the deadline forward. A call at 10.0 s keeps the circle until
                // 10.5 s unless another call comes first.
                _hideAt = Time.time + HideAfter;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: drawing the leash outline failed (non-fatal, cosmetic only). Reason: " + e);
            }
        }

        /// <summary>
        /// The panel case comes first and returns on every frame, so the timed hide below cannot
        /// blank an outline that the panel is driving.
        /// </summary>
        private void Update()
        {
            // While the stone's leash panel is open, keep showing its pen.
            if (_nview == null) _nview = GetComponent<ZNetView>();
            if (_nview != null && _nview.IsValid() && KeeperUIManager.LeashPanelSite == _nview.GetZDO().m_uid)
            {
                // Draws the pen currently being edited in the panel instead of the one saved on
                // the ZDO.
                // Show is called every frame while the panel is open, which keeps moving _hideAt
                // ahead. The branch below only takes over after the panel closes.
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
            // Otherwise the circle goes once it has not been asked for a moment.
            if (_shown && Time.time >= _hideAt)
            {
                Hide();
            }
        }

    }

    /// <summary>
    /// Places copies of the vanilla circle segment around the pen each frame.
    /// </summary>
    internal sealed partial class PenProjector : MonoBehaviour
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

    }
}
