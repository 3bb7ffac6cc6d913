using System.Threading.Tasks;
using Worldhalla.API.Settings;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.UI.Preview.Vanilla;

namespace Worldhalla.Plugin.UI.Preview;

// The generation the hover preview draws: an actual WorldGenerator, and - when a registered
// generator is chosen - with that generator's resulting state applied on top.
public sealed class PreviewGeneration
{
    private readonly WorldGenerationTask generation;

    private PreviewGeneration(WorldGenerationTask generation, Task<WorldGenerator> completion)
    {
        this.generation = generation;
        Completion = completion;
    }

    public Task<WorldGenerator> Completion { get; }
    public float? Progress => generation?.Progress;

    // Null worldgen draws the vanilla world with its rivers placed.
    public static PreviewGeneration Start(RegisteredGenerator worldgen, string seed, ISettings settings)
    {
        // Constructing the generator can throw. The failure is returned as a faulted Completion
        // instead of being thrown to the caller.
        WorldGenerator generator;
        try
        {
            generator = CreateGenerator(seed);
        }
        catch (System.Exception e)
        {
            return new PreviewGeneration(null, Task.FromException<WorldGenerator>(e));
        }

        if (worldgen == null)
            return new PreviewGeneration(null, PlaceRivers(generator));

        // The registered generator gets the seed the constructed world ended up with, not the raw
        // string.
        var generation = WorldGenerationTask.Start(worldgen, generator.m_world.m_seed, settings);
        return new PreviewGeneration(generation, Attach(generation, generator));
    }

    public void Cancel() => generation?.Cancel();

    // The world is flagged as a menu world while the generator is constructed, and the flag is
    // cleared again once the generator exists.
    private static WorldGenerator CreateGenerator(string seed)
    {
        // m_menu is set only while the constructor runs, then cleared on the next line.
        var world = new World("", seed) { m_menu = true };
        var generator = new WorldGenerator(world);
        world.m_menu = false;
        return generator;
    }

    // Places the vanilla rivers off the main thread.
    private static Task<WorldGenerator> PlaceRivers(WorldGenerator generator)
    {
        return Task.Run(() => {
            VanillaRiverPlacement.Apply(generator);
            return generator;
        });
    }

    private static async Task<WorldGenerator> Attach(WorldGenerationTask generation, WorldGenerator generator)
    {
        // ConfigureAwait(false) lets SetState run on a pool thread, so callers must not assume it
        // runs on Unity's main thread.
        generator.SetState(await generation.Completion.ConfigureAwait(false));
        return generator;
    }
}
