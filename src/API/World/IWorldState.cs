/*
 * Queries a generated world point by point: biome and forestation lookups, plus RenderPoint, which
 * returns a PointData bundle of field values for a given biome.
 */
namespace Worldhalla.API.World {
    public interface IWorldState {
        Biome GetBiome(float x, float y);
        float GetForestation(float x, float y);

        PointData RenderPoint(float x, float y, Biome biome);

        /// The field values of the world at one point.
        struct PointData {
            public Biome biome;
            public float height;
            public float fertility;
            public float lava;
            public float snow;
            public float dirt;
            public float pave;
        }
    }
}
