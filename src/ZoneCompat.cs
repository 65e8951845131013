/*
 * The game's active-area sizes and its sector query, in one place for the callers that walk a
 * site's zones.
 */
using System.Collections.Generic;

namespace AwayFromHome
{
    public static class ZoneCompat
    {
        public static int ActiveArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;

        public static int ActiveDistantArea => ZoneSystem.instance != null ? ZoneSystem.instance.m_activeDistantArea : 1;

        /// <summary>Adds the ZDOs of every zone within ring of zone, and the distant ones area zones further out.</summary>
        public static void FindSector(Vector2s zone, int ring, int area, List<ZDO> into)
        {
            ZDOMan.instance?.FindSectorObjects(zone, ring, area, into, null);
        }
    }
}
