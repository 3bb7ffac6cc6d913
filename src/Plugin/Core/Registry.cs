using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using UnityEngine;
using System.Reflection;
using System.Threading;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.Core {
  /// <summary>
  /// A discovered generator whose name, description, version and moniker are known to be non-null
  /// once constructed.
  /// </summary>
  public sealed class RegisteredGenerator {

    public string Guid { get; }
    internal IWorldGenerator Instance { get; }

    public string Version { get; }
    public string Name => Instance.Name;
    public string Description => Instance.Description;
    public string Moniker { get; }
    public bool BiomeBlending { get; }

    public RegisteredGenerator(string guid, IWorldGenerator instance) {

      Guid = guid;
      Instance = instance;

      // Read once here rather than on every lookup, and made non-null here so nothing else has to repeat the check.
      Version = instance.Version ?? throw new InvalidOperationException("Version is null");
      Moniker = instance.Moniker ?? throw new InvalidOperationException("Moniker is null");

      BiomeBlending = instance.Features.Contains(IWorldGenerator.Feature.BiomeBlending);

      if (instance.Name == null) {
        throw new InvalidOperationException("Name is null");
      }
      if (instance.Description == null) {
        throw new InvalidOperationException("Description is null");
      }
    }

    /// <summary>
    /// Null when the generator has no settings, in which case the default and loaded settings are
    /// null too.
    /// </summary>
    public ISettingsHandler SettingsHandler => Instance as ISettingsHandler;

    public ISettings DefaultSettings => SettingsHandler?.DefaultSettings;

    public ISettings LoadSettings(byte[] blob) {
      return SettingsHandler?.BuildSettingsFromBinaryBlob(blob);
    }

    public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) {
      return Instance.Generate(seed, settings, progress, cancellation);
    }
  }

  /// <summary>
  /// Generators found by discovery, keyed by the GUID from their attribute; the first one
  /// registered for a GUID wins.
  /// </summary>
  public static class Registry {

    private static readonly Dictionary<string, RegisteredGenerator> WorldGenerators = new Dictionary<string, RegisteredGenerator>();

    // Assemblies already scanned, so a later discovery pass skips them.
    private static readonly HashSet<Assembly> ScannedAssemblies = new HashSet<Assembly>();

    private static readonly string ApiAssemblyName = typeof(WorldhallaWorldGeneratorAttribute).Assembly.GetName().Name;

    public static IReadOnlyDictionary<string, RegisteredGenerator> Generators => WorldGenerators;

    public static void DiscoverGenerators() {

      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {

        // Add fails for an already scanned assembly, so each assembly is looked at only once, even
        // when it does not reference the API.
        if (!ScannedAssemblies.Add(assembly) || !ReferencesApi(assembly)) {
          continue;
        }

        foreach (Type type in LoadableTypes(assembly)) {
          RegisterIfLabelled(type);
        }
      }
    }

    /// <summary>
    /// Only the API assembly and those referencing it can hold labelled generators, so nothing else
    /// is scanned.
    /// </summary>
    private static bool ReferencesApi(Assembly assembly) {
      return
        assembly.GetName().Name == ApiAssemblyName ||
        assembly.GetReferencedAssemblies().Any(reference => reference.Name == ApiAssemblyName);
    }

    // A get could throw on the whole batch at once if any single type in it could not be resolved.
    private static IEnumerable<Type> LoadableTypes(Assembly assembly) {
      try {
        return assembly.GetTypes();
      }
      catch (ReflectionTypeLoadException e) {
        // Types that failed to load come back as null entries and are skipped, so one broken type
        // does not hide the others.
        return e.Types.Where(type => type != null);
      }
      catch (Exception e) {
        Logger.LogError("Could not read types from '" + assembly.GetName().Name + "': " + e.Message);
        return Array.Empty<Type>();
      }
    }

    private static void RegisterIfLabelled(Type type) {

      WorldhallaWorldGeneratorAttribute label = type.GetCustomAttribute<WorldhallaWorldGeneratorAttribute>();
      if (label == null) {
        return;
      }

      // The type must be concrete, closed and an IWorldGenerator for CreateInstance and the cast
      // below to work.
      if (type.IsAbstract || type.ContainsGenericParameters || !typeof(IWorldGenerator).IsAssignableFrom(type)) {
        Logger.LogError("'" + type.FullName + "' is labelled [WorldhallaWorldGenerator] but is not a concrete IWorldGenerator, skipping");
        return;
      }

      string guid = label.Guid;
      if (string.IsNullOrWhiteSpace(guid)) {
        Logger.LogError("'" + type.FullName + "' is labelled [WorldhallaWorldGenerator] without a GUID, skipping");
        return;
      }

      if (WorldGenerators.ContainsKey(guid)) {
        Logger.LogWarning("Worldgen '" + guid + "' from '" + type.FullName + "' is already registered, skipping");
        return;
      }

      IWorldGenerator generator;
      try {
        // Needs a public parameterless constructor; one that throws is logged and skipped.
        generator = (IWorldGenerator)Activator.CreateInstance(type);
      }
      catch (Exception e) {
        Logger.LogError("Could not instantiate worldgen '" + type.FullName + "': " + e.Message);
        return;
      }

      // Describing the generator is as much a part of making it usable as instantiating it, so a generator that cannot answer what settings or features it has is left out of the menus here rather than failing later.
      RegisteredGenerator registered;
      try {
        registered = new RegisteredGenerator(guid, generator);
      }
      catch (Exception e) {
        Logger.LogError("Worldgen '" + guid + "' could not describe itself, skipping: " + e.Message);
        return;
      }

      // Checked here so that a generator whose defaults cannot fit the format is left out of the selector, rather than failing only when its world is saved.
      try {
        ISettings settings = registered.DefaultSettings;
        if (settings != null) {
          WorldPayload.CheckSettings(settings);
        }
      }
      catch (Exception e) {
        Logger.LogError("Worldgen '" + guid + "' has unusable default settings, skipping: " + e.Message);
        return;
      }

      // Only reached after every check has passed, so a generator in the registry is always
      // usable.
      WorldGenerators.Add(guid, registered);

      Logger.LogInfo("Discovered worldgen '" + guid + "' in '" + type.Assembly.GetName().Name + "'");
    }

    // Keyed by GUID, so two copies of the same generator cannot both be registered.
    internal static bool RegisterGenerator(string guid, IWorldGenerator generator) {
      // Unlike discovery, this runs no size check on default settings and lets a throwing
      // constructor propagate.
      if (WorldGenerators.TryGetValue(guid, out _)) {
        return false;
      }
      WorldGenerators.Add(guid, new RegisteredGenerator(guid, generator));
      return true;
    }

    public static bool FindByGuid(string guid, out RegisteredGenerator generator) {
      return WorldGenerators.TryGetValue(guid, out generator);
    }

    /// <summary>
    /// Clears the scanned set as well, so the next DiscoverGenerators scans every assembly again.
    /// </summary>
    public static void PurgeAll() {
      WorldGenerators.Clear();
      ScannedAssemblies.Clear();
    }
  }
}
