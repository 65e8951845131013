/*
 * Holds one Keeper Stone site's ZDO id, owner id and name, and position, with a label built from
 * its x and z.
 */
using UnityEngine;

namespace AwayFromHome;

/// <summary>One Keeper Stone the server has found standing in the world.</summary>
public sealed class SiteRecord
{
    /// <summary>
    /// Id, owner and position are copied from the stone's ZDO at scan time. OwnerId is the
    /// creator id, 0 when the stone has none.
    /// </summary>
    public ZDOID Id;
    public long OwnerId;
    public string OwnerName;
    public Vector3 Pos;

    /// <summary>Where the stone stands, for a log line or an admin list.</summary>
    public string Label => $"({Pos.x:0}, {Pos.z:0})";
}
