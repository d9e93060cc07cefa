/*
 * Holds rendering assets plus lists of entities, particles and parts in one managed component.
 */
using System.Collections.Generic;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// As a class, this is a managed component, so it can hold arrays and Lists.
/// </summary>
public class PlantFxState : IComponentData
{
    public Material[] Materials;
    public Mesh[] Meshes;

    /// <summary>
    /// Readonly fixes each list reference, but contents can still change.
    /// </summary>
    public readonly List<Entity> Pool = new List<Entity>();
    public readonly List<PlantFxVisualSystem.Particle> Particles = new List<PlantFxVisualSystem.Particle>();
    public readonly List<PlantFxVisualSystem.Part> Parts = new List<PlantFxVisualSystem.Part>();
}
