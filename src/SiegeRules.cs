/*
 * Holds a single fixed-point fraction, 0.7, named DeployRangeFraction.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;

// Siege deploy tuning.
public static class SiegeRules
{
    public static readonly fp DeployRangeFraction = fp.FromFloat(0.7f);
}
