/*
 * Keeps the zones around the site the keeper is holding loaded. Set anchors the ring of zones
 * around a site; PokeZones asks the zone system to load them now and keep them another while;
 * and a postfix on the zone system's own update pokes them every frame, so the game does not
 * unload them between the keeper's polls. Clear drops the anchor and the zones expire as usual.
 */
using HarmonyLib;
using UnityEngine;

namespace AwayFromHome
{
    [HarmonyPatch]
    public static class ZoneAnchor
    {
        private static bool _anchored;
        private static Vector2s _zone;

        /// <summary>The number of zones kept on each side of a held site's zone (config "Ring").</summary>
        public static int Ring => Configuration.ring.Value;

        /// <summary>Anchors the zones around pos; false while the game has no zone system.</summary>
        public static bool Set(Vector3 pos)
        {
            if (ZoneSystem.instance == null) return false;
            _zone = ZoneSystem.GetZone(pos);
            _anchored = true;
            PokeZones();
            return true;
        }

        public static void Clear()
        {
            _anchored = false;
        }

        public static void PokeZones()
        {
            if (!_anchored || ZoneSystem.instance == null) return;
            for (int y = _zone.y - Ring; y <= _zone.y + Ring; y++)
                for (int x = _zone.x - Ring; x <= _zone.x + Ring; x++)
                    ZoneSystem.instance.PokeLocalZone(new Vector2s(x, y));
        }

        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        [HarmonyPostfix]
        private static void ZoneSystem_Update_Postfix()
        {
            PokeZones();
        }
    }
}
