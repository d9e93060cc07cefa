using Unity.Mathematics;

/// <summary>
/// HDR glow colours per team: red for team A, blue for the other.
/// </summary>
public static class TeamGlowColors
{
    public static float4 Get(TeamID team)
    {
        // Values above 1 are intended for HDR bloom; alpha stays at 1.
        return team != TeamID.A ? new float4(0f, 2.5f, 3.5f, 1f) : new float4(3.5f, 0.25f, 0.2f, 1f);
    }
}
