namespace Worldhalla.API.World {
    /// Geographic features of the world, answered in world coordinates.
    public interface IWorldGeography {
        /// The size of the world.
        float WorldSize { get; }

        /// <summary>
        /// Each query takes world coordinates, so the answer depends on WorldSize.
        /// </summary>
        bool IsAshlands(float x, float y);

        bool IsDeepNorth(float x, float y);

        float GetAshlandsOceanGradient(float x, float y);

        float GetDeepNorthWaveFade(float x, float y);
    }
}
