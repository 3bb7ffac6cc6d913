/*
 * Attaches a generator binding to each World without changing the World type: a weak table keyed
 * by the world holds one ExtensionData per world, dropped along with the world.
 */
using System.Runtime.CompilerServices;

namespace Worldhalla.Plugin.Core.Extensions;

public static class WorldExtension
{
    static readonly ConditionalWeakTable<World, ExtensionData> DataStore = new ConditionalWeakTable<World, ExtensionData>();

    static ExtensionData GetData(this World world)
    {
        // GetValue creates the holder on first use, so even a read on a fresh world allocates one.
        return DataStore.GetValue(world, _ => new ExtensionData());
    }

    /// <summary>Returns the generator binding, or null if none</summary>
    public static GeneratorBinding GetGenerator(this World world)
    {
        return world.GetData().generatorBinding;
    }

    public static void SetGenerator(this World world, GeneratorBinding generator)
    {
        world.GetData().generatorBinding = generator;
    }
    
    class ExtensionData
    {
        public GeneratorBinding generatorBinding;
    }
}
