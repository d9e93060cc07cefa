using UnityEngine;

/// Health and shield bars drawn in screen space over units.
public class UnitHealthBarRenderer : MonoBehaviour
{
    /// <summary>
    /// Sizes are in GUI pixels.
    /// </summary>
    private const float BarWidth = 40f;
    private const float BarHeight = 5f;
    private const float BarGap = 1f; // vertical gap between the health bar and the shield bar above it
    private const float WorldHeightOffset = 1.5f; // height above the unit

    private Texture2D healthTex;
    private Texture2D shieldTex;
    private Texture2D emptyTex;

    private void Awake()
    {
        healthTex = MakeSolidTexture(new Color(0.8f, 0.15f, 0.15f));
        shieldTex = MakeSolidTexture(new Color(0.2f, 0.55f, 0.95f));
        // The alpha of 0.85 lets the scene show faintly through the empty part of a bar.
        emptyTex = MakeSolidTexture(new Color(0.1f, 0.1f, 0.1f, 0.85f));
    }

    private static Texture2D MakeSolidTexture(Color color)
    {
        // A 1x1 texture that DrawTexture stretches to fill any rect.
        var tex = new Texture2D(1, 1);
        tex.SetPixel(0, 0, color);
        tex.Apply();
        return tex;
    }

    private void OnGUI()
    {
    }

    // Screen-space, anchored to the unit's own screen position -- intentionally not worried about depth or occlusion.
    private void DrawBar(float x, float y, float fillPct, Texture2D fillTex)
    {
        GUI.DrawTexture(new Rect(x, y, BarWidth, BarHeight), emptyTex);
        // Zero or negative fill draws only the background; a value above 1 would spill past
        // BarWidth.
        if (fillPct > 0f)
            GUI.DrawTexture(new Rect(x, y, BarWidth * fillPct, BarHeight), fillTex);
    }
}
