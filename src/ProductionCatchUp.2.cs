using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>
    /// Gives a smelter or kiln at a held site the time it was owed while the site was away.
    /// </summary>
    /// <remarks>
    /// A dedicated server's world clock stops while nobody is on it, so a smelt measured
    /// against that clock does not advance while the site is unattended.
    ///
    /// On each held site, every producer record this machine owns is credited with the
    /// wall-clock seconds that elapsed since the site was last tended, by moving its start
    /// time BACK that far (capped per gap). Nothing about fuel or contents is written: the
    /// game still decides when a smelt ends, what it yields, and what it consumes.
    /// </remarks>
    public static partial class ProductionCatchUp
    {

        /// <summary>
        /// Cached per prefab hash, including false results and lookups that threw.
        /// </summary>
        // whether a prefab carries a Smelter (kilns included), cached per prefab hash since Credit walks every ZDO of a sector
        private static readonly Dictionary<int, bool> SmelterByPrefab = new Dictionary<int, bool>();

    }
}
