/// <summary>
/// Holds one constant, a drop height of 12.
/// </summary>
public static class ProjectileTuning
{
    public const float DropHeight = 12f;
}
