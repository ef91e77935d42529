/*
 * Abstract serializable base that gives members an int Id rather than a Guid.
 */
using System;

namespace UpgradeObjects.Internal;

[Serializable]
public abstract class UpgradeInternalPBMember
{
    public int Id { get; set; }
}
