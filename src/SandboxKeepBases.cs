using Unity.Entities;

/// <summary>
/// Singleton tag: in the sandbox, bases that fall stay in the world.
/// </summary>
public struct SandboxKeepBases : IComponentData
{
}
