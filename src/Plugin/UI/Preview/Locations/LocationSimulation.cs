using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Worldhalla.Plugin.Core.Extensions;

namespace Worldhalla.Plugin.UI.Preview.Locations;

/// <summary>
/// Reimplements <see cref="ZoneSystem"/>'s location placement on caches of its own, without touching the
/// game's location state. The randomness mirrors the game's preload by re-seeding from the world seed
/// for every location type.
/// </summary>
public sealed class LocationSimulation
{
    /// <summary>One placed location, reduced to what the map needs.</summary>
    public readonly struct Placed
    {
        public readonly string name;
        public readonly UnityEngine.Vector3 position;
        public readonly UnityEngine.Texture2D icon;
        public readonly string caption;

        public Placed(string name, UnityEngine.Vector3 position, UnityEngine.Texture2D icon, string caption)
        {
            this.name = name;
            this.position = position;
            this.icon = icon;
            this.caption = caption;
        }
    }

    /// <summary>
    /// Progress, readable from the main thread while the biome sampling runs in the background.
    /// </summary>
    public sealed class Progress
    {
        private volatile float fraction;

        public float Fraction
        {
            get { return this.fraction; }
            set { this.fraction = value; }
        }
    }

    // The time a frame may spend placing locations before handing back.
    private const double SLICE_SECONDS = 1.0 / 150.0;

    /// <summary>The share of the progress bar the biome sampling takes, with placing taking the rest.</summary>
    private const float SAMPLING_SHARE = 0.5f;

    /// <summary>The height the game measures every altitude from.</summary>
    private const float SEA_LEVEL = 30f;

    private readonly WorldGenerator generator;
    private readonly AltBiomeWorldData points;
    private readonly Stopwatch slice = new Stopwatch();
    private readonly Dictionary<Vector2s, ZoneSystem.LocationInstance> instances = new Dictionary<Vector2s, ZoneSystem.LocationInstance>();

    // Lookup caches for HaveLocationInRange, kept current as locations are placed.
    private readonly Dictionary<SoftReferenceableAssets.AssetID, List<ZoneSystem.LocationInstance>> byAsset =
        new Dictionary<SoftReferenceableAssets.AssetID, List<ZoneSystem.LocationInstance>>();
    private readonly Dictionary<string, List<ZoneSystem.LocationInstance>> byGroup = new Dictionary<string, List<ZoneSystem.LocationInstance>>();
    private readonly Dictionary<string, List<ZoneSystem.LocationInstance>> byMaxGroup = new Dictionary<string, List<ZoneSystem.LocationInstance>>();

    private readonly Dictionary<Vector2s, Heightmap.Biome> zoneBiomes = new Dictionary<Vector2s, Heightmap.Biome>();
    private readonly List<float> surroundings = new List<float>();
    private readonly List<(ZoneSystem.ZoneLocation location, UnityEngine.Vector3 position)> placements =
        new List<(ZoneSystem.ZoneLocation location, UnityEngine.Vector3 position)>();

    private LocationSimulation(WorldGenerator generator, AltBiomeWorldData points)
    {
        this.generator = generator;
        this.points = points;
    }

    /// <summary>
    /// Loads the location definitions and map icons, samples the biomes off the main thread, then places
    /// the locations in slices over frames and hands the marked ones to <paramref name="done"/> unless
    /// cancelled.
    /// </summary>
    public static IEnumerator Run(WorldGenerator generator, Progress progress, Action<List<Placed>> done, CancellationToken token)
    {
        // First, to measure from before loading a single world asset rather than just after it.
        var total = Stopwatch.StartNew();

        // A frame for the progress bar to show before any work begins.
        yield return null;

        LocationDefinitions definitions;
        MapIcons icons;

        try
        {
            definitions = LocationDefinitions.Load();
            icons = MapIcons.Load();
        }
        catch (Exception ex)
        {
            Logger.LogError($"Location simulation: loading game assets failed: {ex}");
            yield break;
        }

        Logger.LogInfo($"Location simulation: definitions loaded in {total.ElapsedMilliseconds} ms");

        // The sampling runs on a worker thread and reports through the volatile fraction, which
        // the main thread reads between frames.
        var build = Task.Run(() => BiomePointLists.Build(generator, fraction => progress.Fraction = SAMPLING_SHARE * fraction, token), token);

        while (!build.IsCompleted)
        {
            yield return null;
        }

        // A cancelled or faulted build ends the run without calling done.
        if (build.Status != TaskStatus.RanToCompletion)
        {
            Logger.LogError($"Location simulation: biome points failed: {build.Exception}");
            yield break;
        }

        Logger.LogInfo($"Location simulation: biome points built at {total.ElapsedMilliseconds} ms");

        // Prioritized types come first, as in the game, since each placement can block the later
        // ones through zones and distance rules; the sort is stable, so the definition order holds
        // within each group.
        var ordered = definitions.locations.OrderByDescending(location => location.m_prioritized)
            .Where(location => location.m_enable && location.m_quantity != 0).ToList();

        // Locations after the last marked one cannot change where a marked one goes, so they are not placed.
        int last = ordered.FindLastIndex(location => MarkerOf(location.m_prefab.Name, location, icons) != null);
        // Only the types up to and including the last marked one are placed; when none is marked,
        // last is -1 and nothing is placed.
        var toPlace = ordered.Take(last + 1).ToList();

        Logger.LogInfo($"Location simulation: placing {toPlace.Count} of {ordered.Count} location types, "
            + $"{toPlace.Count(location => location.m_prioritized)} of them prioritized");

        var simulation = new LocationSimulation(generator, build.Result);
        // Sliced swaps the random state around each step, so the coroutine must be driven only
        // through it.
        yield return simulation.Sliced(simulation.PlaceAll(toPlace, definitions.altBiomes, progress), token);

        Logger.LogInfo($"Location simulation: done in {total.ElapsedMilliseconds} ms");

        // After a cancellation, done is never called, even though placing may have stopped
        // partway.
        if (token.IsCancellationRequested)
        {
            yield break;
        }

        // Placements without a marker drop out here as nulls, so the list holds only the marked
        // ones, in placement order.
        done(simulation.placements.Select(placement => Mark(placement.location.m_prefab.Name, placement.location, placement.position, icons))
            .OfType<Placed>().ToList());
    }

    /// <summary>The placed location with its icon and caption, or null if it is not marked at all.</summary>
    private static Placed? Mark(string name, ZoneSystem.ZoneLocation location, UnityEngine.Vector3 position, MapIcons icons)
    {
        (UnityEngine.Texture2D icon, string caption)? marker = MarkerOf(name, location, icons);

        return marker is { } found ? new Placed(name, position, found.icon, found.caption) : (Placed?)null;
    }

    private static (UnityEngine.Texture2D icon, string caption)? MarkerOf(string name, ZoneSystem.ZoneLocation location, MapIcons icons)
    {
        // Boss locations take the boss pin and a localized caption; they are never marked with
        // their own location icon.
        if (BossLocations.Captions.TryGetValue(name, out string key))
        {
            string caption = global::Localization.instance.Localize(key);

            // An untranslated key comes back in brackets, so the caption is still shown but a
            // warning is logged.
            if (caption.StartsWith("["))
            {
                Logger.LogWarning("Location simulation: no translation for boss caption '" + key + "'");
            }

            // With no boss icon, a boss location is not marked at all.
            return icons.boss != null ? (icon: icons.boss, caption: caption) : null;
        }

        return (location.m_iconAlways || location.m_iconPlaced)
            && icons.locations.TryGetValue(name, out var texture) ? (icon: texture, caption: null) : null;
    }

    /// <summary>
    /// Steps the placement until it is done or cancelled, one slice per frame, as the placement hands
    /// the frame back once the current slice has used its budget.
    /// </summary>
    private IEnumerator Sliced(IEnumerator steps, CancellationToken token)
    {
        // UnityEngine.Random is shared, so the simulation's own state is swapped in for every slice and
        // back out after it, keeping whatever else draws from it in between from changing what is placed.
        var state = UnityEngine.Random.state;

        while (!token.IsCancellationRequested)
        {
            // Whatever drew from Random between slices keeps its own state, which is put back in
            // the finally even when a step throws.
            UnityEngine.Random.State drawing = UnityEngine.Random.state;
            UnityEngine.Random.state = state;

            try
            {
                slice.Restart();

                if (!steps.MoveNext())
                {
                    yield break;
                }
            }
            finally
            {
                state = UnityEngine.Random.state;
                UnityEngine.Random.state = drawing;
            }

            yield return null;
        }
    }

    private IEnumerator PlaceAll(List<ZoneSystem.ZoneLocation> ordered, List<AltBiome> altBiomes, Progress progress)
    {
        for (int index = 0; index < ordered.Count; index++)
        {
            // Placing fills the second half of the bar; with 4 types, the third one (index 2)
            // shows 0.5 + 0.5 × 2 / 4 = 0.75.
            progress.Fraction = SAMPLING_SHARE + (1f - SAMPLING_SHARE) * index / ordered.Count;

            var location = ordered[index];
            string name = location.m_prefab.Name;
            string notes = "";

            // Types added by an alt biome are skipped, so later types may draw against a different
            // set of placed locations than in game.
            if (location.AltBiomeParent != null)
            {
                notes += $" [added by alt biome '{location.AltBiomeParent}', not simulated]";
            }

            var blockers = altBiomes.Where(altBiome => altBiome.m_blockLocationNames.Contains(location.m_name))
                .Select(altBiome => altBiome.m_name).ToList();

            if (blockers.Count > 0)
            {
                notes += " [blockable by alt biomes " + string.Join(", ", blockers) + "]";
            }

            if (location.AltBiomeParent != null)
            {
                Logger.LogWarning($"Location simulation: {name}{notes}; whatever comes after it may be placed differently in game");
                continue;
            }

            var started = Stopwatch.StartNew();
            int before = placements.Count;

            var placing = Place(location, name);
            while (placing.MoveNext())
            {
                yield return null;
            }

            var found = placements.Skip(before).Select(placement => placement.position).ToList();
            string sample = string.Join(" ", found.Take(5).Select(p => $"({p.x:F1}, {p.z:F1})"));

            Logger.LogInfo($"Location simulation: {name} ({location.m_name}) placed {found.Count}/{location.m_quantity} "
                + $"in {started.ElapsedMilliseconds} ms{notes}: {sample}{(found.Count > 5 ? " ..." : "")}");
        }
    }

    /// <summary>
    /// Mirrors ZoneSystem.TryPlaceLocation. The re-seed is the point, so every location type draws the
    /// same sequence the vanilla preload would: the world seed plus the name's stable hash code.
    /// </summary>
    private IEnumerator Place(ZoneSystem.ZoneLocation location, string name)
    {
        // The seed has to match the game's exactly, or every draw after it and every position that
        // follows would differ from the real world.
        UnityEngine.Random.InitState(generator.GetSeed() + name.GetStableHashCode());

        float maxRadius = UnityEngine.Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius);
        // Prioritized types get five times the attempts, 60000 against 12000.
        int attempts = location.m_prioritized ? 60000 : 12000;
        // Counts instances already placed under this name, so a unique type placed earlier is not
        // placed again.
        int placed = instances.Values.Count(instance => instance.m_location.m_prefab.Name == name);
        float maxRange = 10000f;

        surroundings.Clear();

        // A unique location is placed only once.
        if (location.m_unique && placed > 0)
        {
            yield break;
        }

        if (location.m_centerFirst)
        {
            // Center-first types start searching within their minimum distance and widen the range
            // by one unit per attempt, so after 1000 attempts a range of 500 has grown to 1500.
            maxRange = location.m_minDistance;
        }

        for (int i = 0; i < attempts && placed < location.m_quantity; i++)
        {
            // The budget is checked before every attempt, so a slice runs past SLICE_SECONDS by at
            // most one attempt.
            if (slice.Elapsed.TotalSeconds >= SLICE_SECONDS)
            {
                yield return null;
            }

            // The random zone is drawn before the zone checks, so that a rejected zone still uses
            // up draws in the same order the game does.
            Vector2s zone = location.m_centerFirst
                ? ZoneSystem.GetRandomZone(maxRange)
                : ZoneSystem.GetZone(AltBiomeWorldData.MapSpaceToWorldSpace(location.m_minAltitude >= 0f
                    ? this.points.GetRandomPointByBiomesAboveSeaLevel(location.m_biome)
                    : this.points.GetRandomPointByBiomes(location.m_biome)));

            if (location.m_centerFirst)
            {
                maxRange += 1f;
            }

            // A zone holds at most one location.
            if (instances.ContainsKey(zone) || (location.m_biomeArea & GetBiomeArea(ZoneSystem.GetZoneCenter(zone))) == 0)
            {
                continue;
            }

            // Up to six points are tried in an accepted zone; a miss on all six moves on to the
            // next attempt.
            for (int a = 0; a < 6; a++)
            {
                if (slice.Elapsed.TotalSeconds >= SLICE_SECONDS)
                {
                    yield return null;
                }

                if (TryPoint(location, zone, maxRadius) is UnityEngine.Vector3 point)
                {
                    Register(location, point);
                    placed++;
                    break;
                }
            }
        }
    }

    private UnityEngine.Vector3? TryPoint(ZoneSystem.ZoneLocation location, Vector2s zone, float maxRadius)
    {
        var point = ZoneSystem.GetRandomPointInZone(zone, maxRadius);
        float distance = point.magnitude;

        // A distance of zero turns the limit off.
        if (location.m_minDistance != 0f && distance < location.m_minDistance)
        {
            return null;
        }

        if (location.m_maxDistance != 0f && distance > location.m_maxDistance)
        {
            return null;
        }

        if ((location.m_biome & generator.GetBiome(point)) == 0)
        {
            return null;
        }

        // Height and vegetation colour come from the same call; the colour's alpha is used as
        // vegetation further down.
        point.y = generator.GetHeight(point.x, point.z, out var color);

        // Measured from sea level.
        float altitude = point.y - SEA_LEVEL;

        if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude)
        {
            return null;
        }

        if (location.m_inForest)
        {
            // Falls back to the seedless method when the generator has no state.
            float forest = generator.GetState()?.GetForestFactor(point) ?? WorldGenerator.GetForestFactor(point);

            if (forest < location.m_forestTresholdMin || forest > location.m_forestTresholdMax)
            {
                return null;
            }
        }

        if (location.m_minDistanceFromCenter > 0f || location.m_maxDistanceFromCenter > 0f)
        {
            float fromCenter = Utils.LengthXZ(point);

            if ((location.m_minDistanceFromCenter > 0f && fromCenter < location.m_minDistanceFromCenter)
                || (location.m_maxDistanceFromCenter > 0f && fromCenter > location.m_maxDistanceFromCenter))
            {
                return null;
            }
        }

        generator.GetTerrainDelta(point, location.m_exteriorRadius, out float delta, out var gradient);

        if (delta > location.m_maxTerrainDelta || delta < location.m_minTerrainDelta)
        {
            return null;
        }

        // The minimum and maximum checks consult different group caches, chosen by the last
        // argument.
        if (location.m_minDistanceFromSimilar > 0f && HaveLocationInRange(location.m_prefab.m_assetID, location.m_group, point, location.m_minDistanceFromSimilar, false))
        {
            return null;
        }

        if (location.m_maxDistanceFromSimilar > 0f && !HaveLocationInRange(location.m_prefab.m_assetID, location.m_groupMax, point, location.m_maxDistanceFromSimilar, true))
        {
            return null;
        }

        float vegetation = color.a;

        if (location.m_minimumVegetation > 0f && vegetation <= location.m_minimumVegetation)
        {
            return null;
        }

        if (location.m_maximumVegetation < 1f && vegetation >= location.m_maximumVegetation)
        {
            return null;
        }

        // The surround check runs last, so only points that passed every other filter add to the
        // running list.
        return location.m_surroundCheckVegetation && !PassesSurroundCheck(location, point) ? null : (UnityEngine.Vector3?)point;
    }

    private bool PassesSurroundCheck(ZoneSystem.ZoneLocation location, UnityEngine.Vector3 point)
    {
        float sum = 0f;

        for (int layer = 0; layer < location.m_surroundCheckLayers; layer++)
        {
            // Rings are evenly spaced out to the check distance; with 2 layers and distance 20,
            // the rings sit at 10 and 20.
            float distance = (layer + 1) / (float)location.m_surroundCheckLayers * location.m_surroundCheckDistance;

            for (int step = 0; step < 6; step++)
            {
                float angle = step / 6f * UnityEngine.Mathf.PI * 2f;
                var probe = point + new UnityEngine.Vector3(UnityEngine.Mathf.Sin(angle) * distance, 0f, UnityEngine.Mathf.Cos(angle) * distance);

                generator.GetHeight(probe.x, probe.z, out var color);

                // Nearer rings weigh more; at distance 20 a ring at 10 weighs 0.25 and the
                // outermost ring weighs 0.
                sum += color.a * ((location.m_surroundCheckDistance - distance) / (location.m_surroundCheckDistance * 2f));
            }
        }

        // Every checked point counts, not just passing ones, so the threshold below follows the points
        // this location type has met so far; the list is cleared for every type.
        this.surroundings.Add(sum);

        // The first nine points always fail, as there is no average to compare them with yet.
        if (this.surroundings.Count < 10)
        {
            return false;
        }

        float best = this.surroundings.Max();
        float average = this.surroundings.Average();

        // With an average of 2, a best of 6 and a factor of 0.5, the point needs a sum of at least
        // 4.
        return sum >= average + (best - average) * location.m_surroundBetterThanAverage;
    }

    /// <summary>
    /// ZoneSystem.GetBiomeArea: an edge if any of the offset zones has another biome, otherwise median.
    /// </summary>
    private Heightmap.BiomeArea GetBiomeArea(Vector2s zoneCenter)
    {
        var biome = this.GetZoneBiome(zoneCenter);

        foreach (var offset in WorldGenerator.s_biomeAreaOffsetsInt)
        {
            if (this.GetZoneBiome(zoneCenter - offset) != biome)
            {
                return Heightmap.BiomeArea.Edge;
            }
        }

        return Heightmap.BiomeArea.Median;
    }

    private Heightmap.Biome GetZoneBiome(Vector2s point)
    {
        if (!this.zoneBiomes.TryGetValue(point, out var biome))
        {
            // Zone biomes are cached, since every biome-area test samples the centre and every
            // offset.
            this.zoneBiomes[point] = biome = this.generator.GetBiome(point.x, point.y, 0.02f, false);
        }

        return biome;
    }

    private void Register(ZoneSystem.ZoneLocation location, UnityEngine.Vector3 point)
    {
        var instance = new ZoneSystem.LocationInstance { m_location = location, m_position = point };

        // Add throws on a zone that is taken; Place checks the zone first, and a point is expected
        // to fall inside the zone it was drawn for.
        this.instances.Add(ZoneSystem.GetZone(point), instance);
        this.placements.Add((location, point));

        AddTo(this.byAsset, location.m_prefab.m_assetID, instance);
        AddTo(this.byGroup, location.m_group, instance);
        AddTo(this.byMaxGroup, location.m_groupMax, instance);
    }

    private static void AddTo<TKey>(Dictionary<TKey, List<ZoneSystem.LocationInstance>> cache, TKey key, ZoneSystem.LocationInstance instance)
    {
        if (!cache.TryGetValue(key, out var list))
        {
            cache[key] = list = new List<ZoneSystem.LocationInstance>();
        }

        list.Add(instance);
    }

    /// <returns>
    /// Whether a similar instance is within <paramref name="radius"/> of the point: by asset id, or by
    /// whichever of the two groups applies when the group is not empty.
    /// </returns>
    private bool HaveLocationInRange(SoftReferenceableAssets.AssetID asset, string group, UnityEngine.Vector3 point, float radius, bool maxGroup)
    {
        if (this.byAsset.TryGetValue(asset, out var sameAsset) && AnyWithin(sameAsset, point, radius))
        {
            return true;
        }

        // An empty group skips the group check, so only the same asset counts.
        if (group.Length > 0 && !maxGroup && this.byGroup.TryGetValue(group, out var minGroup) && AnyWithin(minGroup, point, radius))
        {
            return true;
        }

        if (group.Length > 0 && maxGroup && this.byMaxGroup.TryGetValue(group, out var wideGroup) && AnyWithin(wideGroup, point, radius))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tested on squared distances, which picks the same locations as comparing the distances themselves
    /// without taking a square root per location examined.
    /// </summary>
    private static bool AnyWithin(List<ZoneSystem.LocationInstance> instances, UnityEngine.Vector3 point, float radius)
    {
        return instances.Any(instance => (instance.m_position - point).sqrMagnitude < radius * radius);
    }
}
