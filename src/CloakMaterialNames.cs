/// <summary>
/// Split out so tests can reach the decision without an ECS world or a material, but it is the
/// same one CloakVisualSystem acts on, not a copy of it.
/// </summary>
public static class CloakMaterialNames
{
    /// <summary>
    /// True for materials whose name marks them as a glow ("glow" or "neon"). Glows are drawn
    /// additively when cloaked and are not tinted with the team colour.
    /// </summary>
    public static bool IsGlow(string materialName)
    {
        // The match is case-insensitive and by substring, so a name like "NeonTrim" or "BlueGlow2"
        // counts as a glow.
        string n = materialName.ToLowerInvariant();
        return n.Contains("glow") || n.Contains("neon");
    }
}
