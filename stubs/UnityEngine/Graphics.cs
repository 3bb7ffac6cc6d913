// Stand-in for the Unity engine: textures holding pixels, render textures, Blit, sprites, materials, cameras.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum FilterMode { Point, Bilinear, Trilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum TextureFormat { RGBA32 }
public enum RenderTextureFormat { ARGB32 }

// Pixels run row by row from the bottom-left corner, as Unity stores them.
public class Texture : Object
{
    internal Color32[] pixels;
    internal int w, h;

    internal Texture(int width, int height)
    {
        w = width;
        h = height;
        pixels = new Color32[width * height];
    }

    public int width => w;
    public int height => h;
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public TextureWrapMode wrapMode { get; set; }
}

public sealed class Texture2D : Texture
{
    static Texture2D black;

    public Texture2D(int width, int height) : base(width, height) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

    // Transparent black (0,0,0,0), as Unity documents it.
    public static Texture2D blackTexture => black ??= new Texture2D(4, 4) { name = "BlackTexture" };

    public Color32[] GetPixels32() => (Color32[])pixels.Clone();

    public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);

    public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];
    public void SetPixel(int x, int y, Color color) => pixels[y * w + x] = color;
    /// <summary>
    /// Does nothing, since pixels are read straight from the array. In Unity, Apply uploads pixel
    /// changes to the GPU.
    /// </summary>
    public void Apply(bool updateMipmaps = true) { }

    // Copies a region of RenderTexture.active (bottom-left origin) to (destX, destY).
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var src = RenderTexture.active;
        for (int y = 0; y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx < src.w && sy < src.h && dx < w && dy < h) pixels[dy * w + dx] = src.pixels[sy * src.w + sx];
            }
    }
}

public sealed class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth) : base(width, height) { }

    public static RenderTexture active { get; set; }

    /// <summary>
    /// Always allocates a new texture, whereas Unity hands out pooled render textures and may reuse
    /// a released one.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
        new(width, height, depthBuffer);

    public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
}

public static class Graphics
{
    // Copies the source's pixels into dest, nearest-sampled when the sizes differ.
    public static void Blit(Texture source, RenderTexture dest)
    {
        for (int y = 0; y < dest.h; y++)
            for (int x = 0; x < dest.w; x++)
                dest.pixels[y * dest.w + x] = source.pixels[y * source.h / dest.h * source.w + x * source.w / dest.w];
    }
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new() { texture = texture, rect = rect };
}

public sealed class Material : Object
{
    readonly Dictionary<int, float> floats = new();
    readonly Dictionary<int, Color> colors = new();

    internal Material() { }

    public Material(Material source)
    {
        name = source.name;
        floats = new(source.floats);
        colors = new(source.colors);
    }

    public void SetFloat(int nameID, float value) => floats[nameID] = value;
    public float GetFloat(int nameID) => floats.GetValueOrDefault(nameID);
    public void SetColor(int nameID, Color value) => colors[nameID] = value;
    public Color GetColor(int nameID) => colors.GetValueOrDefault(nameID);
}

public class Camera : Behaviour { }
public sealed class CanvasGroup : Behaviour { }
