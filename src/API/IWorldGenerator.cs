/*
 * Describes a world generator by its text properties and optional features, and builds an
 * IWorldState from a seed and settings, taking a progress reporter and cancellation token.
 */
using System;
using System.Threading;
using Worldhalla.API.Settings;
using Worldhalla.API.World;

namespace Worldhalla.API {
    public interface IWorldGenerator {
        string Name { get; }
        string Moniker { get; }
        string Description { get; }
        string Version { get; }

        Feature[] Features { get; }

        IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation);

        enum Feature {
            BiomeBlending
        }
    }
}
