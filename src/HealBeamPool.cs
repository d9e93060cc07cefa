using System.Collections.Generic;
using Unity.Entities;

/// <summary>
/// Managed singleton data for heal beams: the shared segment mesh and material and the
/// pooled segment entities.
/// </summary>
public class HealBeamPool : IComponentData, IQueryTypeParameter
{
    public UnityEngine.Mesh Mesh;
    public UnityEngine.Material Material;
    /// <summary>
    /// Segments are reused across frames rather than created per beam.
    /// </summary>
    public readonly List<Entity> Segments = new List<Entity>();
}
