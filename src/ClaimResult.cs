/*
 * Immutable pair describing a claim's outcome, an int count and a smelter flag, both fixed by the
 * constructor.
 */
using UnityEngine;

namespace AwayFromHome
{
    // What a claim pass found: how many records were taken over this round, and whether the
    // sector holds a loaded smelter. One zone pass feeds both.
    /// <summary>Outcome of a claim.</summary>
    public readonly struct ClaimResult
    {
        /// <summary>
        /// default(ClaimResult) is (0, false). ClaimPass returns it on failure.
        /// </summary>
        public readonly int Claimed;
        public readonly bool HasSmelter;

        public ClaimResult(int claimed, bool hasSmelter)
        {
            Claimed = claimed;
            HasSmelter = hasSmelter;
        }
    }
}
