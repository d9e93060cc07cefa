/// <summary>
/// Fixed tuning numbers for a cluster missile: 7 bomblets, their spread, radius and damage, a
/// cooldown of 4 and a flight time of 1.3 seconds.
/// </summary>
public static class ClusterMissileTuning
{
    public const int Bomblets = 7;
    public const float Spread = 2.4f;
    public const float BombletRadius = 1.3f;
    public const float BombletDamage = 5f;
    public const float Cooldown = 4f;
    public const float FlightSeconds = 1.3f;
}
