using UnityEngine;

namespace Worldhalla.Plugin.UI.Util;

// Small vector glyphs rasterised at runtime.
public static class Icons
{
    /// <summary>
    /// The glyphs are laid out in a 20-unit square, one unit per texel, so every coordinate below
    /// is in texels.
    /// </summary>
    private const int SIZE = 20;

    // Coverage is averaged over a 6x6 subsample grid (36 taps per pixel) so the edges anti-alias
    // cleanly instead of stair-stepping with the coarse 20px raster.
    private const int SUBSAMPLES = 6;

    private const float LENS_X = 8f, LENS_Y = 8f, LENS_RADIUS = 5.6f, LENS_WIDTH = 2.9f;
    private const float HANDLE_HALF_WIDTH = 2.05f, HANDLE_END = 17.3f;

    // An eye outline bounded by two circular arcs meeting at its corners, with a round pupil.
    private const float EYE_CENTER = 10f;
    private const float EYE_HALF_WIDTH = 9.2f, EYE_HALF_HEIGHT = 5.4f;
    private const float EYE_OUTLINE_WIDTH = 2.3f;
    private const float PUPIL_RADIUS = 4f;

    // The eye, struck through, with a gap cleared along one side of the stroke.
    private const float SLASH_WIDTH = 2.4f;
    private const float SLASH_GAP = 1.2f;
    private static readonly Vector2 SlashStart = new(3f, 3f), SlashEnd = new(17f, 17f);

    private static Sprite magnifier;
    private static Sprite crossedEye;
    public static Sprite Magnifier => magnifier ??= Draw(MagnifierCovers);
    public static Sprite CrossedEye => crossedEye ??= Draw(CrossedEyeCovers);

    // Unity sprite Y grows upward, so the rasteriser's left-handed rows are flipped when writing them.
    private static bool MagnifierCovers(float x, float y)
    {
        // The lens is a ring: a point is covered when its distance from the centre lies within
        // half the ring's width of the radius, so here between 4.15 and 7.05.
        if (Mathf.Abs(new Vector2(x - LENS_X, y - LENS_Y).magnitude - LENS_RADIUS) <= LENS_WIDTH / 2)
            return true;
        // Start the handle inside the lens's ring so the glyph has no internal seam.
        var end = new Vector2(HANDLE_END, HANDLE_END);
        var direction = (end - new Vector2(LENS_X, LENS_Y)).normalized;
        // 6.75 sits between the ring's inner edge (4.15) and outer edge (7.05), so the handle
        // overlaps the ring.
        var start = new Vector2(LENS_X, LENS_Y) + direction * 6.75f;
        return DistanceToSegment(new Vector2(x, y), start, end) <= HANDLE_HALF_WIDTH;
    }

    private static bool CrossedEyeCovers(float x, float y)
    {
        var point = new Vector2(x, y);
        var distance = DistanceToSegment(point, SlashStart, SlashEnd);
        // The stroke's core is filled out to SLASH_GAP; from there to SLASH_WIDTH, on one side of
        // the line, the eye is cut away.
        if (distance <= SLASH_GAP)
            return true;

        // The sign of the cross product tells which side of the slash line the point lies on; only
        // that side is cleared.
        var outside = (SlashEnd.x - SlashStart.x) * (y - SlashStart.y) - (SlashEnd.y - SlashStart.y) * (x - SlashStart.x) < 0;
        if (distance <= SLASH_WIDTH && outside)
            return false;

        // The eye's outline is the band between the widened and the narrowed lens shape; the
        // pupil is filled inside it.
        if (InsideEye(point, EYE_OUTLINE_WIDTH / 2) && !InsideEye(point, -EYE_OUTLINE_WIDTH / 2))
            return true;
        return (point - new Vector2(EYE_CENTER, EYE_CENTER)).magnitude <= PUPIL_RADIUS;
    }

    // The lens shape is the overlap of two circles through the eye's corners (±EYE_HALF_WIDTH) and
    // tips (±EYE_HALF_HEIGHT); the margin grows or shrinks both circles.
    private static bool InsideEye(Vector2 point, float margin)
    {
        // The two circles must pass through both the corners (±9.2, 0) and the tips (0, ±5.4).
        // That needs r² = 9.2² + d² with r = d + 5.4, which gives d ≈ 5.137 and r ≈ 10.54.
        const float CIRCLE_OFFSET = 5.1370363f;
        var radius = CIRCLE_OFFSET + EYE_HALF_HEIGHT + margin;

        // Each circle is centred on the side opposite the tip it forms, so the overlap of the two
        // is the almond shape.
        return (point - new Vector2(EYE_CENTER, EYE_CENTER + CIRCLE_OFFSET)).magnitude <= radius &&
               (point - new Vector2(EYE_CENTER, EYE_CENTER - CIRCLE_OFFSET)).magnitude <= radius;
    }

    private static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
    {
        var segment = end - start;
        // Clamping the projection to 0..1 measures to the nearest endpoint when the point lies
        // beyond the segment. The segment must not have zero length, or this divides by zero.
        var projection = Mathf.Clamp01(Vector2.Dot(point - start, segment) / segment.sqrMagnitude);
        return (point - (start + projection * segment)).magnitude;
    }

    private static Sprite Draw(System.Func<float, float, bool> covers)
    {
        var texture = new Texture2D(SIZE, SIZE, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;

        var pixels = new Color32[SIZE * SIZE];
        for (int row = 0; row < SIZE; row++)
        {
            for (int column = 0; column < SIZE; column++)
            {
                int hits = 0;
                for (int sy = 0; sy < SUBSAMPLES; sy++)
                for (int sx = 0; sx < SUBSAMPLES; sx++)
                {
                    float x = column + (sx + 0.5f) / SUBSAMPLES;
                    // Rows are filled from the top, but the shape functions use y growing upward,
                    // so row 0 samples y 19..20.
                    float y = (SIZE - row - 1) + (sy + 0.5f) / SUBSAMPLES;
                    if (covers(x, y)) hits++;
                }
                // Alpha is the share of subsamples covered: for example, 18 of 36 hits gives 127.
                // The colour stays white so the sprite can be tinted.
                pixels[row * SIZE + column] = new Color32(255, 255, 255, (byte)(255 * hits / (SUBSAMPLES * SUBSAMPLES)));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false);
        return Sprite.Create(texture, new Rect(0, 0, SIZE, SIZE), new Vector2(0.5f, 0.5f));
    }
}
