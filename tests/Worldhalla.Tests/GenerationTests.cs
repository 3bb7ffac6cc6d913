/*
 * Drives WorldGenerator with generators bound to a booted in-process game: the example islands
 * generator, a Stub that returns a fixed state after an optional sleep, and, in a separate game
 * process, a generator that throws. Bound builds a World and attaches a CompatibleGeneratorBinding
 * before a WorldGenerator is made from that World. Flat and Geo report fixed values, so each
 * asserted height is a render result plus 30, the offset the first test shows for the example
 * state. A test that replaces WorldGenerator.instance puts the previous one back through
 * reflection.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Worldhalla.API;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

public class GenerationTests
{
    /// <summary>
    /// Generate blocks for sleepMs before returning the given state, so a test can make generation
    /// last longer than a second; Features lists BiomeBlending only when blend is set.
    /// </summary>
    sealed class Stub(bool blend, IWorldState state, int sleepMs = 0) : IWorldGenerator
    {
        public string Name => "Stub";
        public string Moniker => "STB";
        public string Description => "";
        public string Version => "1";
        public IWorldGenerator.Feature[] Features => blend ? [IWorldGenerator.Feature.BiomeBlending] : [];
        public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation)
        {
            Thread.Sleep(sleepMs);
            return state;
        }
    }

    // Heights tell which biome was asked for: Swamp (2) gives 2, None 0.
    class Flat : IWorldState
    {
        public Biome GetBiome(float x, float y) => Biome.Swamp;
        public float GetForestation(float x, float y) => 0.6f;
        /// <summary>
        /// Snow and lava come back in the mask's green and alpha channels, as
        /// BlendingRendersOncePerPointElseOncePerBiome asserts.
        /// </summary>
        public IWorldState.PointData RenderPoint(float x, float y, Biome biome) => new() { height = (int)biome, snow = 0.5f, fertility = 0.25f, lava = 0.75f };
    }

    /// <summary>
    /// Adds IWorldGeography, so its region answers differ from a Flat state's: Ashlands for x &gt;
    /// 0, Deep North for x &lt; 0, and a fixed gradient and fade.
    /// </summary>
    sealed class Geo : Flat, IWorldGeography
    {
        public float WorldSize => 1000;
        public bool IsAshlands(float x, float y) => x > 0;
        public bool IsDeepNorth(float x, float y) => x < 0;
        public float GetAshlandsOceanGradient(float x, float y) => 0.25f;
        public float GetDeepNorthWaveFade(float x, float y) => 0.5f;
    }

    /// <summary>
    /// Boots the game before building the World, then binds the generator with Worldhalla's default
    /// settings and the given generator settings, which may be null.
    /// </summary>
    static World Bound(RegisteredGenerator generator, ISettings settings = null)
    {
        InProcessGame.Boot();
        var world = new World("Gen", "seed-text");
        world.SetGenerator(new CompatibleGeneratorBinding(generator, WorldhallaSettings.Default, settings));
        return world;
    }

    static World Bound(IWorldGenerator generator) => Bound(new RegisteredGenerator("test.stub", generator));

    [Fact]
    public void PregenerateMakesTheGameAnswerFromTheExampleState()
    {
        Assert.True(Registry.FindByGuid("example.islands", out var example));
        var settings = example.SettingsHandler.BuildSettingsFromCommandLine("size=large,islands=5");
        var world = Bound(example, settings);
        var generated = new WorldGenerator(world);
        var own = new WorldGenerator(new World("Gen", "seed-text"));
        // The state built directly from the same seed and settings is the reference the bound
        // WorldGenerator must match point for point, while own, built on a World with no generator
        // bound, must give other heights.
        var state = example.Generate(world.m_seed, settings, new Progress<float>(), default);
        foreach (var (x, z) in new[] { (0f, 0f), (500f, 500f), (-2000f, 1000f), (3000f, 0f) })
        {
            Assert.Equal((Heightmap.Biome)state.GetBiome(x, z), generated.GetBiome(x, z));
            Assert.Equal(state.RenderPoint(x, z, Biome.None).height + 30f, generated.GetHeight(x, z));
            Assert.NotEqual(own.GetHeight(x, z), generated.GetHeight(x, z));
        }
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BlendingRendersOncePerPointElseOncePerBiome(bool blend)
    {
        // Without blending the height is rendered for the point's biome, Swamp (2), so 2 + 30 =
        // 32; with blending it is rendered once with None, so 0 + 30 = 30.
        var generator = new WorldGenerator(Bound(new Stub(blend, new Flat())));
        Assert.Equal(blend ? 30f : 32f, generator.GetHeight(10, 20));
        Assert.Equal(blend ? 30f : 32f, generator.GetHeight(10, 20, out var mask));
        Assert.Equal(new Color(0, 0.5f, 0, 0.75f), mask);
        // Asking for Plains renders Plains (16) without blending, so 16 + 30 = 46; with blending
        // the asked biome is not used and the height stays 30.
        Assert.Equal(blend ? 30f : 46f, generator.GetBiomeHeight(Heightmap.Biome.Plains, 10, 20, out _));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void RegionsComeFromTheStateOnlyWhenItHasGeography(bool geography)
    {
        var previous = WorldGenerator.instance;
        // Initialize replaces the static instance that the static region queries below read, which
        // is why the old instance is saved first.
        WorldGenerator.Initialize(Bound(new Stub(false, geography ? new Geo() : new Flat())));
        try
        {
            Assert.Equal(geography, WorldGenerator.IsAshlands(100, 0));
            Assert.Equal(geography, WorldGenerator.IsDeepnorth(-100, 0));
            Assert.Equal(geography, WorldGenerator.GetAshlandsOceanGradient(0, 0) == 0.25f);
            Assert.Equal(geography, WorldGenerator.DeepNorthWaveFade(0, 0) == 0.5);
            Assert.Equal(0.86f, WorldGenerator.GetForestFactor(new Vector3(5, 0, 5)), 4);
            // AshLands (32) rendered and raised by 30 gives 62, whether or not the state has
            // geography.
            Assert.Equal(62f, WorldGenerator.instance.GetAshlandsHeight(5, 5, out _));
        }
        finally
        {
            // Restores the instance held before Initialize, so later tests do not query this
            // test's generator.
            typeof(WorldGenerator).GetProperty(nameof(WorldGenerator.instance)).SetValue(null, previous);
        }
    }

    [Fact]
    public void PeersGetAPongWhileAGenerationOutlastsASecond()
    {
        InProcessGame.Boot();
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint for the
        // client.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var net = ZNet.StartClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = listener.AcceptTcpClient();
        // Only this one connection is needed, so the listener stops once it is accepted.
        listener.Stop();
        InProcessGame.RunUntil(() => net.GetPeers().Count == 1);
        // This constructor generates for 1.5 seconds; the peer must still be answered in the
        // meantime, or the read below finds no pong.
        new WorldGenerator(Bound(new Stub(false, new Flat(), 1500)));
        UnityEngine.Object.DestroyImmediate(net.gameObject);
        var bytes = new byte[64];
        int count = server.GetStream().Read(bytes);
        Assert.True(count > 4, "no pong");
        // The first four bytes are skipped; the rest is read as a package holding an empty string
        // and then false.
        var pong = new ZPackage(bytes[4..count]);
        Assert.Equal("", pong.ReadString());
        Assert.False(pong.ReadBool());
    }

    [Fact]
    public void DedicatedServerWhoseGeneratorThrowsQuitsWithTheErrorInItsLog()
    {
        var dir = GameFolder.Copy();
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ThrowingGenerator.dll"), Path.Combine(dir, "BepInEx", "plugins", "ThrowingGenerator.dll"));
        // Runs a copied game folder headless as a dedicated server and names the throwing
        // generator by GUID through -wh.
        var output = GameProcess.Run(dir, "-nographics", "-batchmode", "-world", "T", "-port", "2620", "-savedir", Path.Combine(dir, "w"), "-wh", "guid", "test.throws");
        // The log must carry the generator's GUID, the world name and the exception, and the world
        // must never report ready.
        Assert.Contains("'test.throws' failed to generate world 'T': System.InvalidOperationException: generator broke", output);
        Assert.DoesNotContain("World ready", output);
    }
}
