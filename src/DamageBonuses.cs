using System.Runtime.InteropServices;
using Unity.Entities;

/// <summary>
/// Up to two tag-conditional bonus damage entries carried on a unit's attack
/// profile or added by an upgrade. An entry with an empty tag (UnitTag.None) is unused.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DamageBonuses
{
    public UnitTag Tag1;
    public fp Extra1;
    public UnitTag Tag2;
    public fp Extra2;

    /// <summary>Combine another set in, e.g. an upgrade's flat additions.</summary>
    public DamageBonuses Merge(DamageBonuses other)
    {
        DamageBonuses result = this;
        result.AddOne(other.Tag1, other.Extra1);
        result.AddOne(other.Tag2, other.Extra2);
        return result;
    }

    /// <summary>
    /// When both slots already hold other tags, a third tag is dropped and its bonus lost.
    /// </summary>
    void AddOne(UnitTag tag, fp extra)
    {
        if (tag == UnitTag.None)
        {
            return;
        }

        if (Tag1 == tag)
        {
            Extra1 += extra;
            return;
        }

        if (Tag2 == tag)
        {
            Extra2 += extra;
            return;
        }

        if (Tag1 == UnitTag.None)
        {
            Tag1 = tag;
            Extra1 = extra;
            return;
        }

        if (Tag2 == UnitTag.None)
        {
            Tag2 = tag;
            Extra2 = extra;
        }
    }

    /// <summary>Total base damage against a target carrying this tag mask (each matched entry adds its Extra).</summary>
    public fp Against(UnitTag targetTags, fp baseDamage)
    {
        fp total = baseDamage;
        // A bonus applies when any bit of its tag is present on the target; an unused entry (None)
        // never matches.
        if ((Tag1 & targetTags) != 0)
        {
            total += Extra1;
        }

        if ((Tag2 & targetTags) != 0)
        {
            total += Extra2;
        }

        return total;
    }

    /// <summary>Convenience for callers that only have the entity, not its tag mask.</summary>
    public fp Against(Entity target, fp baseDamage, ref ComponentLookup<UnitTags> tagsLookup)
    {
        // A target without UnitTags is treated as untagged and takes base damage only.
        UnitTag targetTags = tagsLookup.HasComponent(target) ? tagsLookup[target].Value : UnitTag.None;
        return Against(targetTags, baseDamage);
    }
}
