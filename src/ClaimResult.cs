/*
 * Immutable pair describing a claim's outcome, an int count and a smelter flag, both fixed by the
 * constructor.
 */
using UnityEngine;

namespace AwayFromHome
{
    /// <summary>Outcome of a claim.</summary>
    public readonly partial struct ClaimResult
    {

    }
}
