using System;
using System.Threading;
using System.Threading.Tasks;
using Worldhalla.API.Settings;
using UnityEngine;

namespace Worldhalla.Plugin.Core {

  /// <summary>
  /// Runs a generator on a thread pool thread and doubles as its progress sink, which may be
  /// reported from any thread.
  /// </summary>
  public sealed class WorldGenerationTask : IProgress<float> {

    public Task<WorldStateWrapper> Completion { get; private set; }

    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

    // Read by whichever thread happens to be drawing, which need not be the one the generator reports from, so an atomic volatile read is preferred over a lock here.
    private float progress = -1f;

    private WorldGenerationTask() {
    }

    public float? Progress {
      get {
        float value = Volatile.Read(ref progress);
        // -1 means nothing reported yet, giving null; Report clamps into 0 to 1, so any real
        // report reads back as a value.
        return value >= 0f ? value : null;
      }
    }

    public static WorldGenerationTask Start(RegisteredGenerator generator, int seed, ISettings settings) {

      WorldGenerationTask generation = new WorldGenerationTask();
      CancellationToken token = generation.cancellation.Token;

      // Exceptions from the generator, cancellation included, are kept in Completion and rethrown
      // by Wait().
      generation.Completion = Task.Run(() => WorldStateWrapper.Of(generator, generator.Generate(seed, settings, generation, token)));
      return generation;
    }

    public void Cancel() {
      cancellation.Cancel();
    }

    public bool Wait(int millisecondsTimeout) {
      // Returns false on timeout, and true once the task ends, whether it succeeded or faulted.
      return ((IAsyncResult)Completion).AsyncWaitHandle.WaitOne(millisecondsTimeout);
    }

    /// <summary>
    /// Blocks until finished and rethrows the generator's exception itself, unwrapped from
    /// AggregateException.
    /// </summary>
    public WorldStateWrapper Wait() {
      return Completion.GetAwaiter().GetResult();
    }

    void IProgress<float>.Report(float value) {
      Volatile.Write(ref progress, Mathf.Clamp01(value));
    }
  }
}
