using UnityEngine;

/// <summary>
/// Authoring for ONE player's zone group: the big build grid plus the two thin companion
/// strips (tier and economy) that live beside it.
/// </summary>
[ExecuteAlways]
public class PlayerZoneGroupAuthoring : MonoBehaviour
{
    /// <summary>
    /// Holds layout values only; it has no baker, so nothing from it reaches the entity world
    /// directly.
    /// </summary>
    public TeamID team;
    public int playerSlot;    // 0..5

    [Header("Build zone")]
    public float buildWidth = 2f;
    public float buildHeight = 6f;

    [Header("Companion zones")]
    public float companionGap = 0.5f;
    public float tierLongSide = 2f;
    public float tierShortSide = 1f;
    public float economyLongSide = 3f;
    public float economyShortSide = 1f;

}
