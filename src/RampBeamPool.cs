using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Client-side managed pool backing RampBeamRenderSystem -- same tagged-entity shape as TracerPool /
/// ShockFxPool, but the mesh/materials live on this singleton.
/// Constant-width core cylinders in `Mesh` plus a small muzzle orb per firing ramp in `OrbMesh` -- reusing
/// one beam mesh for both reads as "the core of the beam is expanding/shrinking" rather than
/// "a new FX appears at the emitter".
/// </summary>
public class RampBeamPool : IComponentData
{
    /// <summary>
    /// Beams and Orbs are separate pools, each drawn with its own mesh and team-indexed materials.
    /// </summary>
    public readonly List<Entity> Beams = new List<Entity>();
    public Mesh Mesh;
    /// <summary>
    /// Team colour picks the entry, so the array length has to cover every team colour in use.
    /// </summary>
    public Material[] TeamMaterials; // indexed by team color (0 = red, 1 = blue)
    public readonly List<Entity> Orbs = new List<Entity>();
    public Mesh OrbMesh;
    public Material[] OrbMaterials; // same team indexing; glowier material so the muzzle reads as the heat source
}
