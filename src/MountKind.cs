/// <summary>
/// Byte-backed mount kinds 0 to 2, with RampBeam as the default.
/// </summary>
public enum MountKind : byte
{
    RampBeam,
    LobbedCannon,
    ClusterMissile
}
