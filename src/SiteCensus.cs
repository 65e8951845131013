/*
 * Measures how complete a Keeper Stone's site looks. Take checks whether every zone in the square
 * of ring zones around the site is loaded. It then counts the ZDOs FindSector returns, how many
 * are build pieces, and how many have no live instance. ReadMark and WriteMark keep the expected
 * piece count on the stone's ZDO, and Result.MeetsMark compares a census against it. Piece lookups
 * are cached per prefab, and the scratch list is shared between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AwayFromHome;

public static partial class SiteCensus
{

    /// <summary>
    /// Caches whether each prefab hash has a Piece, including false results from failed or early
    /// lookups.
    /// </summary>
    // Memoised "is this prefab a build piece?" answers. Prefab identity never changes,
    // so the answer is a lookup after the first sighting.
    private static readonly Dictionary<int, bool> PieceByPrefab = new();

    /// <summary>
    /// The key on the stone's ZDO that holds the expected piece count.
    /// </summary>
    /// <summary>ZDO key of the site's expected piece count.</summary>
    public const string PiecesKey = "afh_pieces";

}
