/*
 * Holds the HDR preview's adjustable values as public mutable fields with starting defaults,
 * grouped under lighting, elevation, debug, water, lava and overlays, with no behaviour of its
 * own.
 */
using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview.Styles;

/// Every knob the HDR preview exposes.
public sealed class HdrPreviewSettings
{
    /// <summary>
    /// Neutral is the value the toneMapper field below starts with.
    /// </summary>
    public enum ToneMapper { Neutral, Aces, Clamp }

    // Lighting
    public float sunAzimuth = 275f;
    public float sunElevation = 65f;
    public float slopeExaggeration = 2.5f;
    public float shadowFill = 0.12f;

    // Elevation
    public float lowStops = -0.6f;
    public float highStops = -0.2f;
    public float heightScale = 169.8f;
    public Color fogColor = PreviewPalette.Hex(0xC64600);
    public float fogHeight = 5.24f;
    /// <summary>
    /// Has no initializer, so unlike its neighbours it starts at the float default of 0.
    /// </summary>
    public float fogAmount;

    // Debug
    public float exposure = 0.95f;
    public float saturation = 1f;
    public ToneMapper toneMapper = ToneMapper.Neutral;

    // Water
    public Color sky = PreviewPalette.Hex(0x62A0EA);
    public float reflection = 0.05f;
    /// <summary>
    /// Three separate values, one per Vector3 component, rather than a single scalar.
    /// </summary>
    public Vector3 absorption = new(4.592f, 0.7612f, 0.4302f);
    public float abyssScale = 15.290f;

    // Lava
    public Color lavaColor = PreviewPalette.Hex(0xFF4F00);
    public float lavaIntensity = 0.8f;

    // Overlays
    public float coastline = 0.35f;
    public float coastlineWidth = 1f;
    public float isolines = 0.2f;
    public float isolineWidth = 1f;
    public float grid = 0.3f;
}
