/// <summary>
/// The one way every screen makes a sound: Sfx.Play(SoundId.X).
/// </summary>
public static class Sfx
{
    /// Plays a sound at whatever volume it was set to. The optional scale multiplies
    /// the set volume for this one call only.
    public static void Play(SoundId id, float volumeScale = 1f) => AudioManager.Play(id, volumeScale);
}
