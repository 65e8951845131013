/*
 * Immutable pair describing a claim's outcome, an int count and a smelter flag, both fixed by the
 * constructor.
 */
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>Outcome of a claim.</summary>
    public readonly struct ClaimResult
    {
        public readonly int Claimed;
        public readonly bool HasSmelter;

        public ClaimResult(int claimed, bool hasSmelter)
        {
            Claimed = claimed;
            HasSmelter = hasSmelter;
        }
    }
}
