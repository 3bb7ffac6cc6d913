/*
 * Checks how a dedicated server chooses the generator of a new world, from '-wh' options or the
 * config's [World creation] section, and when it stops before making one. Servers run as separate
 * processes on copied game folders; their logs and the saved Demo.fwl, read back after booting the
 * in-process game, are checked. CommandLine.Parse and ServerStartupPatch.ParseSettings are also
 * tested directly.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ExampleGenerator;
using Worldhalla.API;
using Worldhalla.API.Settings;
using Worldhalla.Plugin;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.Core.Patches;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

public class ServerStartupTests
{
    /// <summary>
    /// Lets the system pick an unused loopback port, then frees it and hands its number to the
    /// server.
    /// </summary>
    static string FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port.ToString();
    }

    /// <summary>
    /// Every server makes or loads world Demo, saved under the folder's worlds directory, on a port
    /// of its own.
    /// </summary>
    static GameProcess StartServer(string dir, params string[] args) =>
        new(dir, ["-nographics", "-batchmode", "-world", "Demo", "-port", FreePort(), "-savedir", Path.Combine(dir, "worlds"), .. args]);

    static string WorldFile(string dir) => Path.Combine(dir, "worlds", "Demo.fwl");

    [Fact]
    public void ServerCreatesItsWorldWithTheWhOptionsAndKeepsItsGeneratorWhenStartedAgain()
    {
        var dir = GameFolder.Copy();
        // The using block disposes the process once it reports the world ready.
        using (var server = StartServer(dir, "-wh", "guid", "example.islands", "-wh", "settings", "size=large,islands=5"))
            Assert.Contains("Creating world 'Demo' with worldgen 'example.islands'", server.WaitFor("World ready: 'Demo'"));

        InProcessGame.Boot();
        // Reads the saved world back in process: its generator is example.islands, with the
        // settings the same string gives when the generator parses it.
        Assert.Equal("example.islands", World.LoadWorld(new SaveWithBackups(WorldFile(dir))).GetGenerator().Guid);
        Assert.Equal(new IslandsGenerator().BuildSettingsFromCommandLine("size=large,islands=5").Summary(), Summary(WorldFile(dir)));

        // A second start with other '-wh' settings must log that they are ignored and leave the
        // file byte for byte as it was.
        var saved = File.ReadAllBytes(WorldFile(dir));
        using (var again = StartServer(dir, "-wh", "guid", "example.islands", "-wh", "settings", "islands=9"))
            Assert.Contains("World 'Demo' already exists and keeps the worldgen it was created with, '-wh' options are ignored", again.WaitFor("World ready: 'Demo'"));
        Assert.Equal(saved, File.ReadAllBytes(WorldFile(dir)));
    }

    static string Summary(string worldFile) =>
        ((CompatibleGeneratorBinding)World.LoadWorld(new SaveWithBackups(worldFile)).GetGenerator()).GeneratorSettings.Summary();

    /// <summary>
    /// Cases: an unknown guid in '-wh'; config settings without a config generator; a config
    /// generator with settings, which must build the world; and a world file that cannot be loaded.
    /// </summary>
    [Theory]
    [InlineData("", "", "-wh guid nope", "Unknown worldgen 'nope' in '-wh' options, installed: [example.islands]")]
    [InlineData("", "size=small", "", "World creation settings are configured without a generator to apply to, set 'Generator' in the [World creation] config section")]
    [InlineData("example.islands", "size=small,islands=3", "", "")]
    [InlineData("", "", "unloadable", "World 'Demo' exists but could not be loaded, refusing to replace it with a new one")]
    public void ServerCreatesItsWorldFromTheConfigDefaultsOrStopsBeforeMakingOne(string generator, string settings, string args, string error)
    {
        var dir = GameFolder.Copy();
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        // Writes the plugin's config with only the [World creation] section, empty values
        // included.
        File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "dev.weldetia.worldhalla.cfg"), $"[World creation]\nGenerator = {generator}\nSettings = {settings}\n");
        bool unloadable = args == "unloadable";
        if (unloadable)
        {
            Directory.CreateDirectory(Path.Combine(dir, "worlds"));
            // Three stray bytes make a world file that cannot be loaded, and it must survive
            // untouched.
            File.WriteAllBytes(WorldFile(dir), [1, 2, 3]);
        }

        // 'unloadable' is only a marker, so that case passes no arguments.
        using var server = StartServer(dir, unloadable ? [] : args.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (error == "")
        {
            Assert.Contains("Creating world 'Demo' with worldgen 'example.islands'", server.WaitFor("World ready: 'Demo'"));
            InProcessGame.Boot();
            Assert.Equal(new IslandsGenerator().BuildSettingsFromCommandLine(settings).Summary(), Summary(WorldFile(dir)));
            return;
        }
        // Failing cases wait for the server to exit, log the error under the plugin's name and
        // never reach 'World ready'.
        var output = server.WaitForExit();
        Assert.Contains("[Error: Worldhalla.Plugin] " + error, output);
        Assert.DoesNotContain("World ready", output);
        if (unloadable)
            Assert.Equal([1, 2, 3], File.ReadAllBytes(WorldFile(dir)));
        else
            Assert.False(File.Exists(WorldFile(dir)));
    }

    /// <summary>
    /// Switches match in any case, and the same guid may repeat; only differing values conflict.
    /// </summary>
    [Theory]
    [InlineData("-wh", "'-wh' is missing a command, expected one of: guid, settings")]
    [InlineData("-wh seed 1", "Unknown command '-wh seed', expected one of: guid, settings")]
    [InlineData("-wh guid a -wh settings", "'-wh settings' is missing a value")]
    [InlineData("-wh guid a -WH GUID b", "Conflicting worldgen guids 'a' and 'b'")]
    [InlineData("-wh guid a -wh settings x -wh settings y", "Conflicting worldgen settings 'x' and 'y'")]
    [InlineData("-world w -wh settings x", "'-wh settings' needs a worldgen to apply to, pass one with '-wh guid'")]
    [InlineData("-world w -WH Guid a -wh guid a -wh settings x", "")]
    public void ParseReadsEachWhCommandOnceOrNamesTheMistake(string args, string error)
    {
        var parse = () => CommandLine.Parse(args.Split(' '));
        if (error != "")
        {
            Assert.Equal(error, Assert.Throws<ServerStartupException>(parse).Message);
            return;
        }
        var options = parse();
        Assert.False(options.IsEmpty);
        Assert.Equal(("a", "x"), (options.worldgenGuid, options.settings));
        // Without any '-wh' switch the result is empty, even when a later value reads 'guid'.
        Assert.True(CommandLine.Parse(["-world", "w", "-name", "guid"]).IsEmpty);
    }

    /// <summary>
    /// Offers no settings, so any '-wh' settings are refused for it.
    /// </summary>
    sealed class PlainGenerator : IWorldGenerator
    {
        public string Name => "Plain";
        public string Moniker => "PLN";
        public string Description => "";
        public string Version => "1";
        public IWorldGenerator.Feature[] Features => [];
        public Worldhalla.API.World.IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) => null;
    }

    static ISettings ParseSettings(IWorldGenerator generator, string settings)
    {
        // ParseSettings is private, so it is called by reflection and the
        // TargetInvocationException around its error is unwrapped, letting Assert.Throws see the
        // ServerStartupException.
        var method = typeof(ServerStartupPatch).GetMethod("ParseSettings", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            return (ISettings)method.Invoke(null, [new RegisteredGenerator("g", generator), new CommandLineOptions { worldgenGuid = "g", settings = settings }]);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException!;
        }
    }

    [Fact]
    public void ParseSettingsUsesTheGeneratorsHandlerOrRefusesSettingsItCannotTake()
    {
        var islands = new IslandsGenerator();
        Assert.Equal("Worldgen 'g' takes no settings, but '-wh' options give some",
            Assert.Throws<ServerStartupException>(() => ParseSettings(new PlainGenerator(), "x")).Message);
        // A null settings string gives the generator's defaults.
        Assert.Equal(islands.DefaultSettings.Summary(), ParseSettings(islands, null).Summary());
        // A bad value yields the generator's own message followed, on a new line, by its
        // command-line usage.
        Assert.Equal("Invalid settings 'size=huge' in '-wh' options for worldgen 'g': Size must be small, medium or large, not 'huge'\n" + islands.CommandLineUsage,
            Assert.Throws<ServerStartupException>(() => ParseSettings(islands, "size=huge")).Message);
    }
}
