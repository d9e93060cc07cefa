using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws short labels in the 5x7 pixel font of SkylineRing's signs into textures, so world-space signs need no
/// font asset. Each glyph is 5 font pixels wide with a one-pixel gap; the whole label has a
/// one-pixel margin. Letters are upper-cased; characters the font lacks draw as blanks.
/// </summary>
public static class PixelText
{
    const int GlyphWidth = 5;
    const int GlyphHeight = 7;
    const int Gap = 1;
    const int Margin = 1;

    /// <summary>The signs' arrows; letters come from SkylineRing's font. Rows top to bottom on the low 5 bits.</summary>
    static readonly Dictionary<char, byte[]> Arrows = new Dictionary<char, byte[]>
    {
        {'<', new byte[]{2,4,8,16,8,4,2}}, {'>', new byte[]{8,4,2,1,2,4,8}},
    };

    /// <summary>Width over height of the label <paramref name="text"/> would make.</summary>
    public static float AspectRatio(string text)
    {
        return (float)WidthInPixels(text) / HeightInPixels();
    }

    /// <summary>
    /// A texture with <paramref name="text"/> in white on a transparent ground, each font pixel
    /// drawn as a <paramref name="scale"/> x <paramref name="scale"/> block; point-filtered and
    /// clamped so the letters stay crisp.
    /// </summary>
    public static Texture Make(string text, int scale)
    {
        text = (text ?? "").ToUpperInvariant();
        if (scale < 1) scale = 1;
        int width = WidthInPixels(text) * scale;
        int height = HeightInPixels() * scale;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = "PixelText_" + text,
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };

        var pixels = new Color32[width * height];
        var lit = new Color32(255, 255, 255, 255);
        for (int c = 0; c < text.Length; c++)
        {
            if (!SkylineRing.Font.TryGetValue(text[c], out byte[] rows) && !Arrows.TryGetValue(text[c], out rows)) continue;
            int left = Margin + c * (GlyphWidth + Gap);
            for (int row = 0; row < GlyphHeight; row++)
            {
                // Texture rows run bottom-up, glyph rows top-down.
                int fontY = Margin + (GlyphHeight - 1 - row);
                for (int col = 0; col < GlyphWidth; col++)
                {
                    if ((rows[row] >> (GlyphWidth - 1 - col) & 1) == 0) continue;
                    FillBlock(pixels, width, (left + col) * scale, fontY * scale, scale, lit);
                }
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    static int WidthInPixels(string text)
    {
        int count = string.IsNullOrEmpty(text) ? 0 : text.Length;
        int glyphs = count == 0 ? 0 : count * (GlyphWidth + Gap) - Gap;
        return glyphs + Margin * 2;
    }

    static int HeightInPixels()
    {
        return GlyphHeight + Margin * 2;
    }

    static void FillBlock(Color32[] pixels, int width, int x0, int y0, int size, Color32 color)
    {
        for (int y = y0; y < y0 + size; y++)
        {
            for (int x = x0; x < x0 + size; x++)
            {
                pixels[y * width + x] = color;
            }
        }
    }
}
