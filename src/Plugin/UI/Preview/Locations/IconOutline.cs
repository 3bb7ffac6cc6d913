namespace Worldhalla.Plugin.UI.Preview.Locations;

using UnityEngine;

// A dark outline and a soft drop shadow around a location icon, so it reads on the map.
public static class IconOutline {
	private const float OUTLINE = 0.04f;
	private const float SHADOW_BLUR = 0.06f;
	private const float SHADOW_OFFSET = 0.03f;
	private const float SHADOW_OPACITY = 0.6f;
	// Room around the icon for the outline and the shadow.
	public const float MARGIN = 0.13f;

	public static readonly Color Ink = new Color(0.06f, 0.05f, 0.03f);

	public static Texture2D Apply(Texture2D icon) {
		// The steps below move by a fraction of the sprite's longest side.
		int side = Mathf.Max(icon.width, icon.height);
		// With a 64 pixel sprite the pad is ceil(64 × 0.13) = 9, leaving room for a 3 pixel
		// outline and 4 pixel blur plus 2 pixel offset.
		int pad = Mathf.CeilToInt(side * MARGIN);
		int width = icon.width + 2 * pad;
		int height = icon.height + 2 * pad;

		Color32[] pixels = icon.GetPixels32();
		Color32[] padded = new Color32[width * height];
		float[] original = new float[width * height];
		for (int y = 0; y < icon.height; y++) {
			for (int x = 0; x < icon.width; x++) {
				int i = (y + pad) * width + x + pad;
				padded[i] = pixels[y * icon.width + x];
				original[i] = padded[i].a / 255f;
			}
		}

		// The radius is at least one pixel, so tiny icons still get an outline.
		float[] ring = Dilate(original, width, height, Mathf.Max(1f, side * OUTLINE));
		float[] blur = Blur(ring, width, height, Mathf.RoundToInt(side * SHADOW_BLUR));
		int offset = Mathf.RoundToInt(side * SHADOW_OFFSET);

		// The shadow takes only what the ring leaves uncovered.
		Color32[] result = new Color32[width * height];
		for (int y = 0; y < height; y++) {
			for (int x = 0; x < width; x++) {
				int i = y * width + x;
				// The shadow is drawn down-left of the pixel; the ring's coverage is removed so
				// outline and shadow do not add up past the ring.
				float ink = ring[i] + SHADOW_OPACITY * Sample(blur, width, height, x - offset, y + offset) * (1f - ring[i]);
				result[i] = Over(padded[i], ink);
			}
		}

		Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.SetPixels32(result);
		texture.Apply(false);
		return texture;
	}

	// The icon's pixel laid over the ink.
	private static Color32 Over(Color32 top, float inkAlpha) {
		Color c = top;
		// Standard "over" compositing: a fully opaque icon pixel keeps its own colour and alpha.
		float a = c.a + inkAlpha * (1 - c.a);
		// Both layers fully transparent: a zero alpha would divide by zero below.
		if (a <= 0) {
			return new Color32(0, 0, 0, 0);
		}

		Color mixed = (c * c.a + Ink * (inkAlpha * (1 - c.a))) / a;
		mixed.a = a;
		return mixed;
	}

	// The alpha spread out by the radius: each pixel takes the most alpha within reach.
	private static float[] Dilate(float[] alpha, int width, int height, float radius) {
		int reach = Mathf.CeilToInt(radius);
		float[] dilated = new float[alpha.Length];
		for (int y = 0; y < height; y++) {
			for (int x = 0; x < width; x++) {
				float max = 0f;
				for (int dy = -reach; dy <= reach; dy++) {
					for (int dx = -reach; dx <= reach; dx++) {
						float sample = Sample(alpha, width, height, x + dx, y + dy);
						// Samples that cannot raise the maximum skip the square root.
						if (sample <= max) {
							continue;
						}

						// The circle's soft edge.
						float coverage = Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
						max = Mathf.Max(max, sample * coverage);
					}
				}

				dilated[y * width + x] = max;
			}
		}

		return dilated;
	}

	// Two passes of a horizontal and a vertical box blur, close to a gaussian.
	private static float[] Blur(float[] alpha, int width, int height, int radius) {
		float[] blurred = alpha;
		// A radius of zero returns the input array itself, not a copy.
		for (int pass = 0; radius > 0 && pass < 2; pass++) {
			blurred = BoxBlur(BoxBlur(blurred, width, height, radius, 1, 0), width, height, radius, 0, 1);
		}

		return blurred;
	}

	private static float[] BoxBlur(float[] alpha, int width, int height, int radius, int dx, int dy) {
		float[] blurred = new float[alpha.Length];
		for (int y = 0; y < height; y++) {
			for (int x = 0; x < width; x++) {
				float sum = 0f;
				for (int i = -radius; i <= radius; i++) {
					sum += Sample(alpha, width, height, x + i * dx, y + i * dy);
				}

				// Pixels beyond the edge count as zero, so the blur fades towards the borders.
				blurred[y * width + x] = sum / (2 * radius + 1);
			}
		}

		return blurred;
	}

	private static float Sample(float[] alpha, int width, int height, int x, int y) {
		if (x < 0 || x >= width || y < 0 || y >= height) {
			return 0f;
		}

		return alpha[y * width + x];
	}
}
