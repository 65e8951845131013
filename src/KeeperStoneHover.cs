/*
 * Supplies the Keeper Stone's hover tooltip and its use actions. Awake looks up the network view,
 * store, ring and supply components on the parent objects. GetHoverText builds a multi-line status
 * from the stone's ZDO, the enabled switch and the KeeperManager's active site, and it also asks
 * the ring to draw the pen outline each time the stone is hovered. Interact sends a plain use to
 * the store's vanilla Container and an alternate use to OpenLeashPanel. OpenLeashPanel lets only
 * the stone's creator or an admin through to KeeperUIManager.
 */
using System;
using UnityEngine;

namespace AwayFromHome
{
    public class KeeperStoneHover : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView _nview;
        private KeeperStore _store;
        private KeeperStoneRing _ring;
        private KeeperSupply _supply;

        /// <summary>
        /// GetComponentInParent also searches this object, so the script works on the stone root or
        /// on a child collider; any of the four fields may stay null, and the later uses check for
        /// that.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponentInParent<ZNetView>();
            _store = GetComponentInParent<KeeperStore>();
            _ring = GetComponentInParent<KeeperStoneRing>();
            _supply = GetComponentInParent<KeeperSupply>();
        }

        public string GetHoverName()
        {
            return AFHText.L(KeeperStone.NameToken);
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            try
            {
                // Without a network object or a ZDO there is no creator, pen or count to read, so
                // the tooltip falls back to the bare name.
                if (_nview == null || _nview.GetZDO() == null)
                {
                    return AFHText.L(KeeperStone.NameToken);
                }
                string creator = _nview.GetZDO().GetString(ZDOVars.s_creatorName, "");
                Vector3 position = transform.position;
                // Shows only x and z, each rounded to a whole number, and leaves out height; a
                // stone at (123.6, 30, -45.2) shows as "(124, -45)".
                string coords = string.Format("({0:0}, {1:0})", position.x, position.z);
                string activity;
                // The disabled switch comes first; otherwise the stone reads as active only when
                // an active site is set and its uid equals this stone's uid, and the current phase
                // is put into the text.
                if (!Configuration.enabled.Value)
                {
                    activity = AFHText.L("$afh_hover_dormant");
                }
                else if (KeeperManager.ActiveSiteId != ZDOID.None && _nview.GetZDO().m_uid == KeeperManager.ActiveSiteId)
                {
                    activity = "<color=#7ec8ff>" + AFHText.L("$afh_hover_here", new string[] { AFHText.Phase(KeeperManager.ActivePhase) }) + "</color>";
                }
                else
                {
                    activity = AFHText.L("$afh_hover_waiting");
                }
                string text = AFHText.L(KeeperStone.NameToken) + "\n" + coords + "\n" + activity;
                if (!string.IsNullOrEmpty(creator))
                {
                    text = text + "\n" + AFHText.L("$afh_hover_raised", new string[] { creator });
                }
                // The same pen read here is both described in the tooltip and handed to the ring
                // further down.
                PenArea pen = LivestockPin.PenFor(_nview.GetZDO());
                // Counts the live Container's inventory, not the saved blob; zero or a missing
                // store gives the red "empty" wording.
                int storeItems = _store != null ? _store.ItemCount() : 0;
                string storeLine = AFHText.L("$afh_hover_store",
                    new string[] { storeItems > 0 ? AFHText.L("$afh_hover_items", new string[] { storeItems.ToString() }) : "<color=#d08080>" + AFHText.L("$afh_hover_empty") + "</color>" });
                text = text + "\n" + storeLine + "   " + AFHText.L("$afh_hover_leash", new string[] { pen.DescribeLocal() });
                // Read from the stone's ZDO with a default of 0, so a warning line appears only
                // for a positive count.
                int herdOutside = _nview.GetZDO().GetInt(LivestockPin.HerdOutsideKey, 0);
                if (herdOutside > 0)
                {
                    text = text + "\n<color=#e07070>" + AFHText.L("$afh_hover_herdoutside", new string[] { herdOutside.ToString() }) + "</color>";
                }
                int producers = _supply != null ? _supply.ProducerCount : 0;
                if (producers > 0)
                {
                    // Exactly one producer uses the singular key; for example 3 uses the plural
                    // key filled with "3".
                    text = text + "\n" + (producers == 1 ? AFHText.L("$afh_hover_supplying_one") : AFHText.L("$afh_hover_supplying", new string[] { producers.ToString() }));
                }
                text = text + "\n" + AFHText.L("[<color=yellow><b>$KEY_Use</b></color>] $afh_hover_open") +
                       "\n" + AFHText.L("[<color=yellow><b>$KEY_AltPlace</b></color> + <color=yellow><b>$KEY_Use</b></color>] $afh_hover_setleash");
                // The ring is skipped while the leash panel is open for this same stone, because
                // the ring's own Update then draws the panel's pen and would be overwritten by the
                // saved one.
                ZDO zdo = _nview != null ? _nview.GetZDO() : null;
                if (_ring != null && zdo != null && KeeperUIManager.LeashPanelSite != zdo.m_uid)
                {
                    _ring.Show(pen);
                }
                return text;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: Keeper Stone hover text failed (non-fatal). Reason: " + e);
                return AFHText.L(KeeperStone.NameToken);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press returns false at once, so only a single press opens the chest or the
            // panel.
            if (hold) return false;
            try
            {
                if (_nview == null || !_nview.IsValid()) return false;
                // The alternate use reports itself as handled even when OpenLeashPanel turns the
                // user away with a message.
                if (alt)
                {
                    OpenLeashPanel(user);
                    return true;
                }
                if (_store == null || _store.Container == null)
                {
                    user.Message(MessageHud.MessageType.Center, AFHText.L("$afh_msg_nostore"), 0, null);
                    return true;
                }
                // Forwards to the vanilla chest with alt forced to false, so it sees a plain open,
                // and passes its result back.
                return _store.Container.Interact(user, hold, false);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("AwayFromHome: interacting with the Keeper Stone failed (non-fatal). Reason: " + e);
                return false;
            }
        }

        /// <summary>
        /// Compares the creator id saved on the ZDO with the local player's id, not with the user
        /// argument; an unset creator (0) matches nobody, so only an admin can edit such a stone. A
        /// refusal names the creator when a name is stored.
        /// </summary>
        private void OpenLeashPanel(Humanoid user)
        {
            ZDO zdo = _nview.GetZDO();
            long owner = zdo.GetLong(ZDOVars.s_creator, 0L);
            bool mine = Player.m_localPlayer != null && owner != 0L && owner == Player.m_localPlayer.GetPlayerID();
            if (!mine && !Configuration.IsAdmin)
            {
                string who = zdo.GetString(ZDOVars.s_creatorName, "");
                user.Message(MessageHud.MessageType.Center,
                    string.IsNullOrEmpty(who) ? AFHText.L("$afh_msg_notyours") : AFHText.L("$afh_msg_belongs", new string[] { who }),
                    0, null);
                return;
            }
            KeeperUIManager.ShowLeashPanel(zdo.m_uid, LivestockPin.PenFor(zdo));
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
