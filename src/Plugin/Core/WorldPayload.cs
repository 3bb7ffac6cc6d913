using System;

namespace Worldhalla.Plugin.Core {

  // No plugin version is recorded because compatibility is judged by the generator rather than by the mod it came from.
  public sealed class WorldPayload {

    // Stops a save being tampered with into one that forces a huge allocation before anything is validated.
    public const int MAX_SETTINGS_SIZE = 64 * 1024;

    public string Guid { get; }
    public byte[] WorldhallaSettings { get; }
    public byte[] GeneratorSettings { get; }

    public WorldPayload(string guid, byte[] worldhallaSettings, byte[] generatorSettings) {
      Guid = guid;
      WorldhallaSettings = worldhallaSettings;
      GeneratorSettings = generatorSettings;
    }

    public static WorldPayload Of(GeneratorBinding generator) {
      return new WorldPayload(generator.Guid, generator.SaveWorldhallaSettings(), generator.SaveGeneratorSettings());
    }

    // So that defaults are rejected up front rather than only when a world is being saved.
    public static void CheckSettings(Worldhalla.API.Settings.ISettings settings) {
      // Serializes the settings once just to measure them.
      CheckSettingsSize(settings.SaveToBinaryBlob().Length);
    }

    public static WorldPayload Read(ZPackage package) {

      string guid = package.ReadString();
      byte[] worldhallaSettings = package.ReadByteArray();

      // The size is read and checked before the bytes are, so an out of range length fails before
      // anything is allocated.
      int settingsSize = package.ReadInt();
      CheckSettingsSize(settingsSize);

      // Only the generator settings are read with an explicit length; the Worldhalla settings use
      // the length-prefixed form.
      return new WorldPayload(guid, worldhallaSettings, package.ReadByteArray(settingsSize));
    }

    public void Write(ZPackage package) {
      package.Write(Guid);
      package.Write(WorldhallaSettings);
      package.Write(GeneratorSettings);
    }

    private static void CheckSettingsSize(int size) {
      if (size < 0 || size > MAX_SETTINGS_SIZE) {
        throw new API.Settings.SettingsException("Settings take " + size + " bytes, the limit is " + MAX_SETTINGS_SIZE);
      }
    }
  }
}
