/// <summary>
/// Component with float remaining and total times and a starting radius for a detonation.
/// </summary>
public struct DetonationLifetime : Unity.Entities.IComponentData
{
    public float Remaining;
    public float Total;
    public float StartRadius;
}
