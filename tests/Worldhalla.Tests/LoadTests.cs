using System.IO;
using BepInEx.Bootstrap;
using Worldhalla.Plugin.Core;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

public class LoadTests
{
    [Fact]
    public void ChainloaderLoadsThePluginWhichDiscoversTheExampleAndWritesItsConfig()
    {
        InProcessGame.Boot();

        Assert.True(Chainloader.PluginInfos.ContainsKey("dev.weldetia.worldhalla"));
        Assert.True(Registry.FindByGuid("example.islands", out var generator));
        Assert.Equal("Islands", generator.Name);
        var config = File.ReadAllText(Path.Combine(InProcessGame.Dir, "BepInEx", "config", "dev.weldetia.worldhalla.cfg"));
        Assert.Contains("WorldListPatch = True", config);
    }
}
