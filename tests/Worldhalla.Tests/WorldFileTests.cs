/*
 * Round-trips world metadata files that carry a generator binding. The tests save a world, read
 * the raw bytes or load it back through the game's loader, and compare. Bound and plain worlds
 * must load back as written. Unusable bindings must load as `BadVersion` yet be written back byte
 * for byte. Oversized settings, a changed leading word and an unknown legacy GUID must be refused,
 * and a legacy stable Riverheim file must move to the beta GUID. Each test works on a single file
 * path, which `Dispose` deletes.
 */
using System;
using System.IO;
using Worldhalla.Plugin.Compat;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

public sealed class WorldFileTests : IDisposable
{
    const string Name = "wh-file-test";
    readonly string path;

    /// <summary>
    /// The game must be booted before `SaveSystem.SaveDir` is read for the path.
    /// </summary>
    public WorldFileTests()
    {
        InProcessGame.Boot();
        path = Path.Combine(SaveSystem.SaveDir, Name + ".fwl");
    }

    public void Dispose() => File.Delete(path);

    World Load() => World.LoadWorld(new SaveWithBackups(path));

    // The word the file starts with, after FileWriter's length prefix.
    uint FirstWord() => BitConverter.ToUInt32(File.ReadAllBytes(path), 4);

    /// <summary>
    /// Null when the Islands generator is not registered.
    /// </summary>
    static RegisteredGenerator Islands => Registry.FindByGuid("example.islands", out var generator) ? generator : null;

    World Save(GeneratorBinding binding)
    {
        var world = new World(Name, "seed");
        world.SetGenerator(binding);
        world.SaveWorldMetaData(DateTime.Now);
        return world;
    }

    /// <summary>
    /// Writes a file by hand in the legacy layout. It holds a leading word, the generator GUID, the
    /// world version and a settings package of two entries, then name, seed (123), uid (7) and
    /// worldgen version, wrapped by `FileWriter`.
    /// </summary>
    void SaveLegacy(string guid)
    {
        var package = new ZPackage();
        package.Write(0x800000FFu);
        package.Write(guid);
        package.Write(World.c_worldVersion);
        package.WriteNumItems(2);
        package.Write("preset");
        package.Write("mountains");
        package.Write("preset.version");
        package.Write(3);
        package.Write(Name);
        package.Write("seed");
        package.Write(123);
        package.Write(7L);
        package.Write(World.c_worldGenVersion);
        new FileWriter(path, package.GetArray()).Finish();
    }

    [Theory]
    [InlineData("size=small,islands=3")]
    [InlineData("")]
    public void WorldSavedWithItsGeneratorLoadsBackBoundAndAVanillaOneKeepsTheStockLayout(string settings)
    {
        // An empty string stands for a plain world, saved with no binding.
        var binding = settings == "" ? null : new CompatibleGeneratorBinding(Islands, WorldhallaSettings.Default, Islands.SettingsHandler.BuildSettingsFromCommandLine(settings));
        var saved = Save(binding);

        // A plain world keeps the game's version as its first word. A bound world must start with
        // a different leading word.
        Assert.Equal(settings == "" ? World.c_worldVersion : 0x80000000u, FirstWord());
        var loaded = Load();
        Assert.Equal((World.SaveDataError.NoError, saved.m_seed, saved.m_uid), (loaded.m_dataError, loaded.m_seed, loaded.m_uid));
        if (settings == "")
        {
            Assert.Null(loaded.GetGenerator());
            return;
        }
        var read = Assert.IsType<CompatibleGeneratorBinding>(loaded.GetGenerator());
        // A file just written in the current format must not be flagged as legacy.
        Assert.Equal(("example.islands", binding.GeneratorSettings.Summary(), false), (read.Guid, read.GeneratorSettings.Summary(), read.LegacyFormat));
    }

    [Theory]
    [InlineData("tests.not.installed", "", "0205", Incompatibility.GeneratorMissing)]
    [InlineData("example.islands", "010000000178", "0205", Incompatibility.WorldhallaSettingsUnreadable)]
    [InlineData("example.islands", "", "02", Incompatibility.GeneratorSettingsUnreadable)]
    public void UnusableBindingLoadsAsBadVersionWithItsReasonAndIsSavedBackByteForByte(string guid, string worldhalla, string generator, Incompatibility reason)
    {
        // The hex strings give raw byte blobs for the two settings parts. Loading must keep them
        // unread, so saving again reproduces the file exactly.
        Save(new IncompatibleGeneratorBinding(guid, reason, Convert.FromHexString(worldhalla), Convert.FromHexString(generator)));
        var file = File.ReadAllBytes(path);

        var loaded = Load();
        Assert.Equal(World.SaveDataError.BadVersion, loaded.m_dataError);
        var binding = Assert.IsType<IncompatibleGeneratorBinding>(loaded.GetGenerator());
        Assert.Equal((guid, reason), (binding.Guid, binding.Reason));
        loaded.SaveWorldMetaData(DateTime.Now);
        Assert.Equal(file, File.ReadAllBytes(path));
    }

    void AssertRefused()
    {
        var world = Load();
        Assert.Equal(World.SaveDataError.BadVersion, world.m_dataError);
        Assert.Null(world.GetGenerator());
    }

    [Fact]
    public void NewerFormatOversizedSettingsAndAnotherLegacyGuidAreRefused()
    {
        Save(new CompatibleGeneratorBinding(Islands, WorldhallaSettings.Default, Islands.DefaultSettings));
        var file = File.ReadAllBytes(path);
        // Alters the first byte of the leading word after the length prefix. The loader must then
        // refuse the file and attach no binding.
        file[4] = 1;
        File.WriteAllBytes(path, file);
        AssertRefused();

        // Generator settings one byte over `MAX_SETTINGS_SIZE` must be refused.
        Save(new IncompatibleGeneratorBinding("example.islands", Incompatibility.GeneratorSettingsUnreadable, [], new byte[WorldPayload.MAX_SETTINGS_SIZE + 1]));
        AssertRefused();

        // Only the stable Riverheim GUID is migrated; any other legacy GUID is refused.
        SaveLegacy("dev.other.riverheim.stable");
        AssertRefused();
    }

    [Fact]
    public void LegacyStableRiverheimWorldIsReadUnderTheBetaGuidAndSavedInTheCurrentFormat()
    {
        SaveLegacy(RiverheimMigration.GUID_RELEASE_STABLE);
        // Rebuilds the same settings package `SaveLegacy` wrote, to compare with the migrated
        // binding's settings.
        var settings = new ZPackage();
        settings.WriteNumItems(2);
        settings.Write("preset");
        settings.Write("mountains");
        settings.Write("preset.version");
        settings.Write(3);

        var loaded = Load();
        Assert.Equal((Name, 123, 7L), (loaded.m_name, loaded.m_seed, loaded.m_uid));
        var binding = Assert.IsType<IncompatibleGeneratorBinding>(loaded.GetGenerator());
        // The world moves to the beta GUID. That generator is not installed, so the binding loads
        // as `GeneratorMissing` and keeps its settings bytes unchanged.
        Assert.Equal((RiverheimMigration.GUID_BETA, Incompatibility.GeneratorMissing), (binding.Guid, binding.Reason));
        Assert.Equal(settings.GetArray(), binding.SaveGeneratorSettings());

        loaded.SaveWorldMetaData(DateTime.Now);
        // Saving again writes the current format, and a further load still shows the beta GUID,
        // the seed and the same settings.
        Assert.Equal(0x80000000u, FirstWord());
        var again = Load();
        Assert.Equal((RiverheimMigration.GUID_BETA, 123), (again.GetGenerator().Guid, again.m_seed));
        Assert.Equal(settings.GetArray(), again.GetGenerator().SaveGeneratorSettings());
    }
}
