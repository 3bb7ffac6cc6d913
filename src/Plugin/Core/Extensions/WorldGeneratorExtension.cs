/*
 * Associates a WorldStateWrapper with a WorldGenerator through a weak table; SetState replaces any
 * earlier value.
 */
using System.Runtime.CompilerServices;

namespace Worldhalla.Plugin.Core.Extensions;

public static class WorldGeneratorExtension
{
    static readonly ConditionalWeakTable<WorldGenerator, WorldStateWrapper> StateStore = new ConditionalWeakTable<WorldGenerator, WorldStateWrapper>();
    
    public static void SetState(this WorldGenerator worldGenerator, WorldStateWrapper state)
    {
        StateStore.AddOrUpdate(worldGenerator, state);
    }
    
    public static WorldStateWrapper GetState(this WorldGenerator worldGenerator)
    {
        // A null generator, or one never given state, yields null, which RefuseUngeneratedWorld
        // reads as a failed generation.
        if (worldGenerator == null)
            return null;
        
        StateStore.TryGetValue(worldGenerator, out var state);
        return state;
    }
}
