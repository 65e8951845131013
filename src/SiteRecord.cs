/*
 * Holds one Keeper Stone site's ZDO id, owner id and name, and position, with a label built from
 * its x and z.
 */
using UnityEngine;

namespace AwayFromHome;

public sealed partial class SiteRecord
{

}
