/*
 * Ties a generator GUID to the two settings blobs a world save stores, whether or not the
 * generator could be used. CompatibleGeneratorBinding serializes its settings objects when asked.
 * IncompatibleGeneratorBinding hands back the bytes it was built with. This lets either kind be
 * written out through the same two abstract calls.
 */
using Worldhalla.API.World;
using Worldhalla.API.Settings;
using Worldhalla.API.Attributes;
using Worldhalla.API;
using System.Linq;
using System;

namespace Worldhalla.Plugin.Core {
  public abstract class GeneratorBinding {

    public string Guid { get; }

    protected GeneratorBinding(string guid) {
      Guid = guid;
    }

    /// <summary>
    /// Each call returns the bytes for one half of the stored settings, so callers need not know
    /// which subclass they hold.
    /// </summary>
    public abstract byte[] SaveWorldhallaSettings();
    public abstract byte[] SaveGeneratorSettings();
  }

  public sealed class CompatibleGeneratorBinding : GeneratorBinding {

    public RegisteredGenerator Generator { get; }
    public WorldhallaSettings WorldhallaSettings { get; }
    public ISettings GeneratorSettings { get; }

    public CompatibleGeneratorBinding(RegisteredGenerator generator, WorldhallaSettings worldhallaSettings, ISettings generatorSettings)
      : base(generator.Guid) {

      Generator = generator;
      WorldhallaSettings = worldhallaSettings;
      GeneratorSettings = generatorSettings;
    }

    public bool LegacyFormat {
      get;
      set;
    }

    public override byte[] SaveWorldhallaSettings() {
      return WorldhallaSettings.Save();
    }

    public override byte[] SaveGeneratorSettings() {
      // A generator with no settings object stores an empty blob instead of null.
      return GeneratorSettings?.SaveToBinaryBlob() ?? Array.Empty<byte>();
    }
  }

  // Carries everything actually read from a save, so nothing can be lost by discarding a generator that could not be used.
  public sealed class IncompatibleGeneratorBinding : GeneratorBinding {

    public Incompatibility Reason { get; }

    private readonly byte[] worldhallaSettings;
    private readonly byte[] generatorSettings;

    public IncompatibleGeneratorBinding(string guid, Incompatibility reason, byte[] worldhallaSettings, byte[] generatorSettings)
      : base(guid) {

      this.worldhallaSettings = worldhallaSettings;
      this.generatorSettings = generatorSettings;
      this.Reason = reason;
    }

    /// <summary>
    /// Returns the array given to the constructor, not a copy, so a save writes back exactly the
    /// bytes that were read.
    /// </summary>
    public override byte[] SaveWorldhallaSettings() {
      return worldhallaSettings;
    }

    public override byte[] SaveGeneratorSettings() {
      return generatorSettings;
    }
  }
}
