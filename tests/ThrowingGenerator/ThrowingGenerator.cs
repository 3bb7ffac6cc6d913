// A generator whose generation always fails; the tests copy it into a game copy's plugins.
using System;
using System.Threading;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;

[WorldhallaWorldGenerator("test.throws")]
public sealed class ThrowingGenerator : IWorldGenerator
{
    public string Name => "Thrower";
    public string Moniker => "THR";
    public string Description => "Fails.";
    public string Version => "1.0";
    public IWorldGenerator.Feature[] Features => [];
    public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) =>
        throw new InvalidOperationException("generator broke");
}
