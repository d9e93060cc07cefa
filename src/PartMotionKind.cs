/// <summary>
/// Part motion kinds 0 to 7, with None as the default.
/// </summary>
public enum PartMotionKind
{
    None = 0,
    Spin = 1,
    Recoil = 2,
    Swing = 3,
    Sway = 4,
    Jitter = 5,
    Deploy = 6,
    Aim = 7,
}
