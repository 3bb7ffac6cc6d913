/*
 * Stands for the plugin's own per-world settings, of which there are none, so saving writes an
 * empty blob.
 */
using System;
using Worldhalla.API.Settings;

namespace Worldhalla.Plugin.Core;

public sealed class WorldhallaSettings {

  public static readonly WorldhallaSettings Default = new WorldhallaSettings();

  private WorldhallaSettings() {
  }

  public static WorldhallaSettings Load(byte[] blob) {

    if (blob.Length == 0) {
      return Default;
    }

    ZPackage package = new ZPackage(blob);

    // Any nonzero count names a setting this version cannot know, so loading fails at the first
    // name.
    int count = package.ReadInt();
    for (int index = 0; index < count; index++) {
      string name = package.ReadString();

      // Presently, none.
      throw new SettingsException("Unknown Worldhalla setting '" + name + "', the world was saved by a newer Worldhalla");
    }

    return Default;
  }

  public byte[] Save() {
    return Array.Empty<byte>();
  }
}
