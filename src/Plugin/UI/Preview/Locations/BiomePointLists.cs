namespace Worldhalla.Plugin.UI.Preview.Locations;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

// The same data the vanilla map has when it would rather load a file than scan the world:
// every point of a biome seen at the map's resolution, biome by biome.
//
// Vanilla keeps the points above sea level apart.
public static class BiomePointLists {
	private const int SIZE = 2048;
	private const float WORLD_RADIUS_SQUARED = 10500f * 10500f;
	private const float SEA_LEVEL = 30f;

	public static AltBiomeWorldData Build(WorldGenerator generator, Action<float> report, CancellationToken token) {
		// biomes[y * SIZE + x]; outside the world takes the ocean.
		Heightmap.Biome[] biomes = new Heightmap.Biome[SIZE * SIZE];
		bool[] aboveSeaLevel = new bool[SIZE * SIZE];

		int rowsDone = 0;
		// Rows are independent and each writes only its own slots, so they can run in parallel;
		// cancellation stops rows that have not started.
		Parallel.For(0, SIZE, new ParallelOptions { CancellationToken = token }, y => {
			for (int x = 0; x < SIZE; x++) {
				float wx = AltBiomeWorldData.MapSpaceToWorldSpace(x);
				float wy = AltBiomeWorldData.MapSpaceToWorldSpace(y);
				// Points outside the world's radius keep false for above sea level, so they never
				// join that list.
				if (wx * wx + wy * wy > WORLD_RADIUS_SQUARED) {
					biomes[y * SIZE + x] = Heightmap.Biome.Ocean;
					continue;
				}

				Heightmap.Biome biome = generator.GetBiome(wx, wy, 0.02f, false);
				biomes[y * SIZE + x] = biome;
				aboveSeaLevel[y * SIZE + x] = generator.GetBiomeHeight(biome, wx, wy, out _, false, true) >= SEA_LEVEL;
			}

			// Rows finish out of order, so progress counts finished rows instead of using the row
			// index.
			report(Interlocked.Increment(ref rowsDone) / (float) SIZE);
		});

		// The object is created without running any constructor, so every field it needs is set by
		// hand below.
		AltBiomeWorldData data = (AltBiomeWorldData) System.Runtime.Serialization.FormatterServices
			.GetUninitializedObject(typeof(AltBiomeWorldData));
		data.Biomes = new Dictionary<Heightmap.Biome, BiomeTypeInfo>();
		// Every biome value gets an entry, even one with no points, so the lookups in Add never
		// miss.
		foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome))) {
			data.Biomes[biome] = new BiomeTypeInfo(biome);
		}

		// The Ashlands, the Deep North and the ocean are taken point by point; every other biome
		// is walked region by region.
		bool[] visited = new bool[SIZE * SIZE];

		for (int y = 0; y < SIZE; y++) {
			for (int x = 0; x < SIZE; x++) {
				Heightmap.Biome biome = biomes[y * SIZE + x];
				bool generic = biome is Heightmap.Biome.AshLands or Heightmap.Biome.DeepNorth
					or Heightmap.Biome.Ocean;
				if (generic) {
					visited[y * SIZE + x] = true;
					Add(data, biome, x, y, aboveSeaLevel[y * SIZE + x]);
				}
			}
		}

		// An explicit stack instead of recursion: one region can hold millions of points, which
		// would overflow the call stack.
		Stack<(int, int)> open = new Stack<(int, int)>(1024);
		for (int y = 0; y < SIZE; y++) {
			for (int x = 0; x < SIZE; x++) {
				if (visited[y * SIZE + x]) {
					continue;
				}

				// Marked and recorded before the push, as Fill does, so no point is pushed twice.
				visited[y * SIZE + x] = true;
				Add(data, biomes[y * SIZE + x], x, y, aboveSeaLevel[y * SIZE + x]);
				open.Push((x, y));
				while (open.Count > 0) {
					(int cx, int cy) = open.Pop();
					Heightmap.Biome biome = biomes[cy * SIZE + cx];
					Fill(data, biomes, aboveSeaLevel, visited, open, biome, cx + 1, cy);
					Fill(data, biomes, aboveSeaLevel, visited, open, biome, cx - 1, cy);
					Fill(data, biomes, aboveSeaLevel, visited, open, biome, cx, cy + 1);
					Fill(data, biomes, aboveSeaLevel, visited, open, biome, cx, cy - 1);
				}
			}
		}

		return data;
	}

	private static void Fill(
		AltBiomeWorldData data,
		Heightmap.Biome[] biomes,
		bool[] aboveSeaLevel,
		bool[] visited,
		Stack<(int, int)> open,
		Heightmap.Biome biome,
		int x,
		int y
	) {
		// Coordinates outside the map, points already taken and points of another biome end the
		// walk in that direction.
		if (x < 0 || y < 0 || x >= SIZE || y >= SIZE
			|| visited[y * SIZE + x] || biomes[y * SIZE + x] != biome) {
			return;
		}

		visited[y * SIZE + x] = true;
		Add(data, biome, x, y, aboveSeaLevel[y * SIZE + x]);
		open.Push((x, y));
	}

	private static void Add(AltBiomeWorldData data, Heightmap.Biome biome, int x, int y, bool aboveSeaLevel) {
		// The map's 2048 points fit in a short, whose range reaches 32767.
		BiomePointCoordinate point = new BiomePointCoordinate((short) x, (short) y);
		data.Biomes[biome].AllPoints.Add(point);
		if (aboveSeaLevel) {
			data.Biomes[biome].AllPointsAboveSeaLevel.Add(point);
		}
	}
}
