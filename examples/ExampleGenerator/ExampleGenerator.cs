/*
 * Builds a world of round islands from a seed. Generate scatters the islands inside a disc and
 * passes them to IslandsWorld, which answers every biome, forest and height query by scoring the
 * point against each island. An island's own biome is fixed when it is placed, by its distance
 * from the centre. Ocean, Ashlands, Deep North and Mountain are decided per point in Classify.
 * IslandsSettings holds a size index and an island count; the generator builds it from defaults, a
 * two-byte blob, a comma-separated command line or the form, and SaveToBinaryBlob writes the same
 * two bytes back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.Settings.Controls;
using Worldhalla.API.World;

namespace ExampleGenerator;

// Worldhalla finds this class by its attribute in any loaded assembly that references the API;
// it needs a public parameterless constructor. Settings are optional: leave out ISettingsHandler
// for a generator without any.
[WorldhallaWorldGenerator("example.islands")]
public sealed class IslandsGenerator : IWorldGenerator, ISettingsHandler
{
    public string Name => "Islands";
    public string Moniker => "ISL";
    public string Description => "Round islands scattered over the sea, wilder the farther they lie from the centre.";
    public string Version => "1.0";
    // RenderPoint below ignores the biome it is asked for, so the world is rendered once per point.
    public IWorldGenerator.Feature[] Features => [IWorldGenerator.Feature.BiomeBlending];

    // Runs on a worker thread: report progress from 0 to 1 and stop when cancelled.
    public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation)
    {
        var s = (IslandsSettings)settings;
        // Half the world width. Size 1 gives a WorldSize of 15000, so the radius is 7500.
        float radius = s.WorldSize / 2;
        var random = new Random(seed);
        var islands = new Island[s.Islands];
        for (int i = 0; i < islands.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Each radius is 0.3 to 0.6 of the world radius, divided by the square root of the
            // island count, so the islands' total area stays about the same as the count grows.
            // With a radius of 7500 and 12 islands, r falls between about 650 and 1300.
            float r = radius * (0.3f + 0.3f * random.NextSingle()) / MathF.Sqrt(islands.Length);
            // Keeping the distance under 0.9 radius minus r keeps each island inside 0.9 of the
            // radius. The square root spreads the centres evenly over the disc's area instead of
            // bunching them near the middle.
            float distance = (0.9f * radius - r) * MathF.Sqrt(random.NextSingle());
            float angle = 2 * MathF.PI * random.NextSingle();
            // The distance divided by the radius stays below 0.9, so the ring index is at most
            // (int)(0.9 * 5) = 4 and stays inside Rings. For example, a distance of 3000 at radius
            // 7500 gives (int)(0.4 * 5) = 2, which is Swamp.
            islands[i] = new Island(distance * MathF.Cos(angle), distance * MathF.Sin(angle), r, Rings[(int)(distance / radius * Rings.Length)]);
            progress.Report((i + 1f) / islands.Length);
        }
        return new IslandsWorld(s.WorldSize, islands);
    }

    /// <summary>
    /// Ordered from the centre outward and indexed by the ring position computed in Generate; its
    /// five entries match that index range.
    /// </summary>
    static readonly Biome[] Rings = [Biome.Meadows, Biome.BlackForest, Biome.Swamp, Biome.Plains, Biome.Mistlands];

    /// <summary>
    /// Size 1 (Medium) with 12 islands. The command-line parser also starts from these values.
    /// </summary>
    public ISettings DefaultSettings => new IslandsSettings(1, 12);

    /// <summary>
    /// The blob must be exactly two bytes, size and then island count, in the order
    /// SaveToBinaryBlob writes them. Create rejects values out of range.
    /// </summary>
    public ISettings BuildSettingsFromBinaryBlob(byte[] data) => data.Length == 2
        ? IslandsSettings.Create(data[0], data[1])
        : throw new SettingsException($"Expected 2 bytes of settings, got {data.Length}");

    public ISettings BuildSettingsFromCommandLine(string settings)
    {
        // Keys that are left out keep their default values. A key given twice ends with its last
        // value, because each pair rebuilds s with that one field changed.
        var s = (IslandsSettings)DefaultSettings;
        foreach (string pair in settings.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Splits on the first '=' only. A bare word such as "size" gives a single element,
            // fails the Length == 2 guard and throws. An empty string has no pairs and returns the
            // defaults.
            string[] kv = pair.Split('=', 2, StringSplitOptions.TrimEntries);
            // The key is lowercased, so "Size=Large" also matches; ParseSize ignores case in the
            // value too.
            s = kv[0].ToLowerInvariant() switch
            {
                "size" when kv.Length == 2 => s with { Size = IslandsSettings.ParseSize(kv[1]) },
                "islands" when kv.Length == 2 => s with { Islands = IslandsSettings.ParseIslands(kv[1]) },
                _ => throw new SettingsException($"Expected size=... or islands=..., not '{pair}'"),
            };
        }
        return s;
    }

    public string CommandLineUsage => "size=small|medium|large,islands=1..64, e.g. size=large,islands=12";

    public ISettingsForm CreateForm(ISettings current) => new IslandsForm((IslandsSettings)current);
}

public sealed record IslandsSettings(int Size, int Islands) : ISettings
{
    public static readonly string[] Sizes = ["Small", "Medium", "Large"];

    /// <summary>
    /// Size 0, 1 and 2 give world widths of 10000, 15000 and 20000.
    /// </summary>
    public float WorldSize => 10000 + 5000 * Size;

    // Checks values that come from outside (saves, forms, command lines).
    public static IslandsSettings Create(int size, int islands) =>
        size is < 0 or > 2 ? throw new SettingsException($"Size must be 0 to 2, not {size}")
        : islands is < 1 or > 64 ? throw new SettingsException($"Islands must be 1 to 64, not {islands}")
        : new IslandsSettings(size, islands);

    /// <summary>
    /// FindIndex gives -1 when no name matches, so the "&gt;= 0" pattern fails and the method
    /// throws. "medium" returns 1.
    /// </summary>
    public static int ParseSize(string text) =>
        Array.FindIndex(Sizes, name => name.Equals(text, StringComparison.OrdinalIgnoreCase)) is var i and >= 0
            ? i : throw new SettingsException($"Size must be small, medium or large, not '{text}'");

    /// <summary>
    /// Throws when the text is not a whole number or falls outside 1 to 64, so "0" and "12.5" both
    /// fail.
    /// </summary>
    public static int ParseIslands(string text) =>
        int.TryParse(text, out int n) && n is >= 1 and <= 64
            ? n : throw new SettingsException($"Islands must be a whole number from 1 to 64, not '{text}'");

    /// <summary>
    /// Both values fit in a byte within their checked ranges. BuildSettingsFromBinaryBlob reads
    /// them back in this order.
    /// </summary>
    public byte[] SaveToBinaryBlob() => [(byte)Size, (byte)Islands];

    /// <summary>
    /// Indexes Sizes with Size, so Size has to be 0 to 2 here.
    /// </summary>
    public string Summary() => $"{Sizes[Size]} world, {Islands} islands";
}

sealed class IslandsForm(IslandsSettings current) : ISettingsForm
{
    readonly Select size = new("Size", IslandsSettings.Sizes, current.Size, "How wide the world is");
    readonly TextField islands = new("Islands", current.Islands.ToString(), "A whole number from 1 to 64");

    public IReadOnlyList<Control> Controls => [size, islands];

    // Called on every edit; a SettingsException's message is shown and keeps Ok disabled.
    public ISettings Build() => new IslandsSettings(size.Selected, IslandsSettings.ParseIslands(islands.Text));
}

readonly record struct Island(float X, float Y, float Radius, Biome Biome);

// Implementing IWorldGeography as well replaces the stock world size, Ashlands and Deep North.
sealed class IslandsWorld(float worldSize, Island[] islands) : IWorldState, IWorldGeography
{
    public float WorldSize => worldSize;
    /// <summary>
    /// Y beyond this distance from the centre line belongs to Deep North (north) or Ashlands
    /// (south). At WorldSize 15000 the edge lies at 5250, inside the 7500 radius.
    /// </summary>
    float Edge => 0.35f * worldSize;

    // Land is 1 at an island's centre, 0 on its shore and negative at sea.
    (float land, Biome biome) Nearest(float x, float y)
    {
        (float land, Biome biome) best = (-1, Biome.Ocean);
        foreach (var i in islands)
        {
            // Each island is scored relative to its own radius, so the winner is the island with
            // the highest score, not always the closest centre. At r = 1000 and d = 200 the score
            // is 0.8. Points more than two radii from every island score below the starting -1 and
            // stay Ocean.
            float land = 1 - MathF.Sqrt((x - i.X) * (x - i.X) + (y - i.Y) * (y - i.Y)) / i.Radius;
            if (land > best.land) best = (land, i.Biome);
        }
        return best;
    }

    public Biome GetBiome(float x, float y) => Classify(x, y, Nearest(x, y));

    Biome Classify(float x, float y, (float land, Biome biome) nearest)
    {
        var (land, biome) = nearest;
        // Sea is tested first, so Ashlands and Deep North only ever replace land. Mountain (land
        // above 0.7) is tested before the island's ring biome.
        return land <= 0 ? Biome.Ocean
            : IsAshlands(x, y) ? Biome.AshLands
            : IsDeepNorth(x, y) ? Biome.DeepNorth
            : land > 0.7f ? Biome.Mountain
            : biome;
    }

    /// <summary>
    /// Doubling and then clamping gives 0 at sea, 0.5 at land 0.25, and 1 from land 0.5 inward.
    /// </summary>
    public float GetForestation(float x, float y) => Math.Clamp(Nearest(x, y).land * 2, 0, 1);

    public IWorldState.PointData RenderPoint(float x, float y, Biome _)
    {
        // Nearest is computed once and reused for the biome, instead of a second pass over all
        // islands through GetBiome.
        var nearest = Nearest(x, y);
        Biome biome = Classify(x, y, nearest);
        return new IWorldState.PointData
        {
            biome = biome,
            height = Math.Clamp(nearest.land, -0.4f, 1) * 120,
            snow = biome is Biome.Mountain or Biome.DeepNorth ? 1 : 0,
            lava = biome == Biome.AshLands ? 0.5f : 0,
        };
    }

    public bool IsAshlands(float x, float y) => y < -Edge;
    public bool IsDeepNorth(float x, float y) => y > Edge;
    /// <summary>
    /// Rises from 0 at the edge to 1 at 1000 units beyond it. With the edge at 5250, y = -5750
    /// gives (5750 - 5250) / 1000 = 0.5.
    /// </summary>
    public float GetAshlandsOceanGradient(float x, float y) => Math.Clamp((-y - Edge) / 1000, 0, 1);
    public float GetDeepNorthWaveFade(float x, float y) => Math.Clamp((y - Edge) / 1000, 0, 1);
}
