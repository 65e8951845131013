/*
 * Holds one Keeper Stone site's ZDO id, owner id and name, and position, with a label built from
 * its x and z.
 */
using UnityEngine;

namespace AwayFromHome;

public sealed class SiteRecord
{
    public ZDOID Id;
    public long OwnerId;
    public string OwnerName;
    public Vector3 Pos;

    public string Label => $"({Pos.x:0}, {Pos.z:0})";
}
