/*
 * Checks how the plugin loads and unloads inside a booted game and beside other plugins. Declared
 * and Applied reduce Harmony patches to sorted, distinct "Class.Method" names, so equal arrays
 * mean every declared patch method was applied under the plugin's ID and no other method was.
 * Tests that destroy the plugin or purge the registry rebuild them in finally, through Reload or
 * Rediscover, so later tests find them in place. TestGenerator and its labelled subclasses give
 * discovery one case per skip rule; their constructors throw unless Enabled is set, so they stay
 * out of the registry in every other test.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Plugin;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.UI.Patches;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

public class LoadTests
{
    const string Guid = "dev.weldetia.worldhalla";

    // "Class.Method" of every patch method the plugin declares, and of those applied under its Harmony ID.
    static readonly string[] Declared = typeof(WorldhallaPlugin).Assembly.GetTypes().SelectMany(t => t.GetMethods(AccessTools.all))
        .Where(m => m.GetCustomAttributes().Any(a => a is HarmonyPrefix or HarmonyPostfix or HarmonyTranspiler or HarmonyFinalizer))
        .Select(Name).Distinct().Order().ToArray();

    /// <summary>
    /// Only the declaring type's short name is used, so an attribute-side name and a Harmony-side
    /// name match for the same method.
    /// </summary>
    static string Name(MethodInfo m) => m.DeclaringType.Name + "." + m.Name;

    /// <summary>
    /// A patch method applied to several targets shows up once after Distinct, and patches owned by
    /// other Harmony IDs are dropped.
    /// </summary>
    static string[] Applied() => Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
        .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
        .Where(p => p.owner == Guid).Select(p => Name(p.PatchMethod)).Distinct().Order().ToArray();

    [Fact]
    public void ChainloaderLoadsThePluginWhichPatchesDiscoversTheExampleAndWritesItsConfig()
    {
        InProcessGame.Boot();

        Assert.True(Chainloader.PluginInfos.ContainsKey(Guid));
        Assert.Equal(Declared, Applied());
        Assert.True(Registry.FindByGuid("example.islands", out var generator));
        Assert.Equal("Islands", generator.Name);
        // Entries are checked as text pieces (section headers, description lines and keys with
        // defaults); Generator and Settings are only checked up to the equals sign, so their
        // values may be anything.
        var config = File.ReadAllText(Path.Combine(InProcessGame.Dir, "BepInEx", "config", Guid + ".cfg"));
        foreach (var entry in new[] { "[Compatibility]", "## Shows the world generator", "WorldListPatch = True", "[World creation]", "## GUID of the generator", "Generator = ", "## Settings for that generator", "Settings = " })
            Assert.Contains(entry, config);
    }

    [Fact]
    public void OnDestroyUndoesTheLoadAndTheNextLoadReadsTheEditedConfig()
    {
        InProcessGame.Boot();
        var info = Chainloader.PluginInfos[Guid];
        var manager = info.Instance.gameObject;
        var config = Path.Combine(InProcessGame.Dir, "BepInEx", "config", Guid + ".cfg");
        // The config text is kept so finally can write it back before the last reload.
        var saved = File.ReadAllText(config);
        try
        {
            // Destroying the component runs its OnDestroy, which must empty the registry and
            // remove every patch.
            UnityEngine.Object.DestroyImmediate(info.Instance);
            Assert.Empty(Registry.Generators);
            Assert.Empty(Applied());

            // With WorldListPatch off, the next load must leave out exactly the patch methods of
            // the WorldListPatch class.
            File.WriteAllText(config, saved.Replace("WorldListPatch = True", "WorldListPatch = false"));
            var plugin = Reload(info, manager);
            // Declared is sorted, so the filtered sequence stays sorted and can be compared with
            // Applied.
            Assert.Equal(Declared.Where(m => !m.StartsWith(nameof(WorldListPatch) + ".")), Applied());
            UnityEngine.Object.DestroyImmediate(plugin);
        }
        finally
        {
            // Restores the config and loads a fresh plugin, so the example generator is registered
            // again, as checked below.
            File.WriteAllText(config, saved);
            Reload(info, manager);
        }
        Assert.True(Registry.FindByGuid("example.islands", out _));
    }

    // A new plugin instance, as at the next start: Awake now, Start on the next frame.
    static WorldhallaPlugin Reload(PluginInfo info, UnityEngine.GameObject manager)
    {
        var plugin = manager.AddComponent<WorldhallaPlugin>();
        // Pointing PluginInfo.Instance at the new component makes later lookups through
        // Chainloader.PluginInfos reach the live plugin.
        typeof(PluginInfo).GetProperty(nameof(PluginInfo.Instance)).SetValue(info, plugin);
        UnityEngine.FrameLoop.Step();
        return plugin;
    }

    // The fake plugins print Worldhalla's patch count on their second frame; the file name sets the load order.
    [Theory]
    [InlineData("FakeBetterContinents", "BetterContinents.dll", "Could not load [Worldhalla.Plugin 1.0.1] because it is incompatible with: BetterContinents")]
    [InlineData("FakeRiverheim", "0Riverheim.dll", "Riverheim 1.2.0 (dev.example.riverheim) is incompatible with Worldhalla")]
    [InlineData("FakeRiverheim", "zRiverheim.dll", "Riverheim 1.2.0 (dev.example.riverheim) is incompatible with Worldhalla")]
    public void WorldhallaStandsDownBesideAnIncompatiblePlugin(string project, string file, string logLine)
    {
        var dir = GameFolder.Copy();
        // The fake plugin's dll is taken from its own project's output folder, found by swapping
        // the project name into this assembly's base directory.
        File.Copy(Path.Combine(AppContext.BaseDirectory.Replace("Worldhalla.Tests", project), project + ".dll"), Path.Combine(dir, "BepInEx", "plugins", file));

        using var game = new GameProcess(dir);
        // Waits for the fake's report, so loading has finished before the output is checked.
        var output = game.WaitFor("Worldhalla patches: ");
        Assert.Contains(logLine, output);
        // A zero patch count and no discovery line show Worldhalla stood down, whether BepInEx
        // refused to load it or it found the outdated Riverheim itself, and whichever of the two
        // loaded first.
        Assert.Contains("Worldhalla patches: 0", output);
        Assert.DoesNotContain("Discovered worldgen", output);
    }

    [Fact]
    public void DiscoverySkipsUnusableGeneratorsWithALogLineAndKeepsTheFirstOfAGuid()
    {
        InProcessGame.Boot();
        // Runs one discovery pass with the test generators enabled and returns its console log.
        var log = Rediscover(true);
        try
        {
            // Of the loadtest generators only fits, whose settings take 65536 bytes, and the first
            // twice remain; big's 65537 bytes are one over the limit and are refused.
            Assert.Equal(["loadtest.fits", "loadtest.twice"], Registry.Generators.Keys.Where(k => k.StartsWith("loadtest.")).Order());
            // FirstGenerator keeps the shared GUID, and SecondGenerator is logged as already
            // registered.
            Assert.Equal("First", Registry.Generators["loadtest.twice"].Name);
            foreach (var line in new[] {
                $"'{typeof(AbstractGenerator).FullName}' is labelled [WorldhallaWorldGenerator] but is not a concrete IWorldGenerator, skipping",
                $"'{typeof(GenericGenerator<>).FullName}' is labelled [WorldhallaWorldGenerator] but is not a concrete IWorldGenerator, skipping",
                $"'{typeof(NotAGenerator).FullName}' is labelled [WorldhallaWorldGenerator] but is not a concrete IWorldGenerator, skipping",
                $"'{typeof(NoGuidGenerator).FullName}' is labelled [WorldhallaWorldGenerator] without a GUID, skipping",
                $"Could not instantiate worldgen '{typeof(ThrowingGenerator).FullName}'",
                "Worldgen 'loadtest.name' could not describe itself, skipping: Name is null",
                "Worldgen 'loadtest.description' could not describe itself, skipping: Description is null",
                "Worldgen 'loadtest.version' could not describe itself, skipping: Version is null",
                "Worldgen 'loadtest.moniker' could not describe itself, skipping: Moniker is null",
                "Worldgen 'loadtest.big' has unusable default settings, skipping: Settings take 65537 bytes",
                $"Worldgen 'loadtest.twice' from '{typeof(SecondGenerator).FullName}' is already registered, skipping" })
                Assert.Contains(line, log);
        }
        finally
        {
            // Rediscovers with the test generators off; their constructors throw, so none of them
            // is registered again.
            Rediscover(false);
        }
    }

    static string Rediscover(bool testGenerators)
    {
        // Console output is redirected only around the purge and discovery, and restored even if
        // either throws.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        TestGenerator.Enabled = testGenerators;
        try
        {
            // Purging first means every registered GUID comes from this pass alone.
            Registry.PurgeAll();
            Registry.DiscoverGenerators();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    // Discovered in every in-process test: their constructors throw (so none registers) unless a test enables them.
    public class TestGenerator : IWorldGenerator, ISettingsHandler, ISettings
    {
        public static bool Enabled;
        /// <summary>
        /// With Enabled false every subclass fails to construct, which discovery logs as an
        /// instantiation failure and skips.
        /// </summary>
        public TestGenerator() { if (!Enabled) throw new InvalidOperationException("test generators are off"); }
        public virtual string Name => "Test";
        public virtual string Moniker => "TST";
        public virtual string Description => "A test generator";
        public virtual string Version => "1.0";
        public IWorldGenerator.Feature[] Features => [];
        public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) => throw new NotSupportedException();
        /// <summary>
        /// One object serves as generator, settings handler and settings, so each settings call
        /// returns it unchanged.
        /// </summary>
        public ISettings DefaultSettings => this;
        public ISettings BuildSettingsFromBinaryBlob(byte[] data) => this;
        public ISettings BuildSettingsFromCommandLine(string settings) => this;
        public string CommandLineUsage => "";
        public ISettingsForm CreateForm(ISettings current) => throw new NotSupportedException();
        /// <summary>
        /// 64 × 1024 = 65536 bytes, which discovery accepts; BigSettingsGenerator adds one byte to
        /// go over the limit.
        /// </summary>
        public virtual byte[] SaveToBinaryBlob() => new byte[64 * 1024];
        public string Summary() => "";
    }

    /// <summary>
    /// Each subclass below breaks one discovery rule, named in its expected log line; fits breaks
    /// none, and the two twice classes share a GUID.
    /// </summary>
    [WorldhallaWorldGenerator("loadtest.abstract")] public abstract class AbstractGenerator : TestGenerator;
    [WorldhallaWorldGenerator("loadtest.generic")] public class GenericGenerator<T> : TestGenerator;
    /// <summary>
    /// Carries the attribute without implementing IWorldGenerator.
    /// </summary>
    [WorldhallaWorldGenerator("loadtest.not")] public class NotAGenerator;
    /// <summary>
    /// A GUID of only whitespace counts as missing.
    /// </summary>
    [WorldhallaWorldGenerator(" ")] public class NoGuidGenerator : TestGenerator;
    [WorldhallaWorldGenerator("loadtest.throws")] public class ThrowingGenerator : TestGenerator { public ThrowingGenerator() => throw new InvalidOperationException(); }
    [WorldhallaWorldGenerator("loadtest.name")] public class NoNameGenerator : TestGenerator { public override string Name => null; }
    [WorldhallaWorldGenerator("loadtest.description")] public class NoDescriptionGenerator : TestGenerator { public override string Description => null; }
    [WorldhallaWorldGenerator("loadtest.version")] public class NoVersionGenerator : TestGenerator { public override string Version => null; }
    [WorldhallaWorldGenerator("loadtest.moniker")] public class NoMonikerGenerator : TestGenerator { public override string Moniker => null; }
    [WorldhallaWorldGenerator("loadtest.big")] public class BigSettingsGenerator : TestGenerator { public override byte[] SaveToBinaryBlob() => new byte[64 * 1024 + 1]; }
    [WorldhallaWorldGenerator("loadtest.fits")] public class FittingSettingsGenerator : TestGenerator;
    [WorldhallaWorldGenerator("loadtest.twice")] public class FirstGenerator : TestGenerator { public override string Name => "First"; }
    [WorldhallaWorldGenerator("loadtest.twice")] public class SecondGenerator : TestGenerator { public override string Name => "Second"; }
}
