using System;
using System.Collections.Generic;

namespace Worldhalla.Plugin.UI.Preview.Vanilla;

/// <summary>
///     The preview's random number source, standing in for <c>UnityEngine.Random</c> so that a
///     preview neither disturbs nor depends on the engine's shared generator. Each thread has its
///     own.
/// </summary>
public static class PreviewRandom
{
    [ThreadStatic] private static UnityRandom current;

    [ThreadStatic] private static Stack<(uint, uint, uint, uint)> saved;

    /// <summary>Installs a generator on this thread until the returned scope is disposed.</summary>
    public static IDisposable Use(UnityRandom random)
    {
        // Nesting is refused so one scope cannot lose another's generator when disposed.
        if (current != null)
            throw new InvalidOperationException("A preview random generator is already in use on this thread");

        current = random;
        // Every scope starts with an empty stack, so saved states never leak between previews.
        saved = new Stack<(uint, uint, uint, uint)>();

        return new Scope();
    }

    private static UnityRandom Current => current ??
                                          throw new InvalidOperationException(
                                              "PreviewRandom was called outside of a preview");

    // UnityEngine.Random.State cannot be built from plain values, so saved states are kept on a
    // stack here and the value handed back is only a placeholder.
    public static UnityEngine.Random.State GetState()
    {
        // Each GetState must be matched by a SetState on the same thread, in reverse order;
        // SetState pops whatever was saved last and ignores its argument.
        saved.Push(Current.State);
        return default;
    }

    public static void SetState(UnityEngine.Random.State _)
    {
        Current.State = saved.Pop();
    }

    public static void InitState(int seed)
    {
        Current.InitState(seed);
    }

    public static float Range(float min, float max)
    {
        return Current.Range(min, max);
    }

    public static int Range(int min, int max)
    {
        return Current.Range(min, max);
    }

    private sealed class Scope : IDisposable
    {
        public void Dispose()
        {
            // Clearing both lets Use be called again on this thread.
            current = null;
            saved = null;
        }
    }
}
