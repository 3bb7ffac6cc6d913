// Stand-in for the game's worlds and their save files: World, FileWriter, SaveSystem, SaveWithBackups, FileHelpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class World
{
    public const int c_worldVersion = 36;
    public const int c_worldGenVersion = 2;

    public enum SaveDataError { NoError, BadVersion = 1, LoadError }

    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion;
    public bool m_menu;
    public SaveDataError m_dataError;

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_seed = seed.GetStableHashCode();
        m_uid = Random.Shared.NextInt64();
        m_worldGenVersion = c_worldGenVersion;
    }

    public World(SaveWithBackups saveFile, SaveDataError dataError)
    {
        m_name = saveFile.Name;
        m_dataError = dataError;
    }

    public static string GenerateSeed()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        return new string(Random.Shared.GetItems(chars.ToCharArray(), 10));
    }

    /// <summary>
    /// The file source is ignored, so every world is looked up and saved in SaveSystem.SaveDir,
    /// whereas the game keeps local and cloud saves apart.
    /// </summary>
    public static World GetCreateWorld(string name, FileHelpers.FileSource source)
    {
        if (SaveSystem.TryGetSaveByName(name, SaveDataType.World, out SaveWithBackups save) && !save.IsDeleted
            && LoadWorld(save) is { m_dataError: SaveDataError.NoError } loaded)
            return loaded;
        World world = new World(name, GenerateSeed());
        world.SaveWorldMetaData(DateTime.Now);
        return world;
    }

    public void SaveWorldMetaData(DateTime now)
    {
        SaveWorldFWLData(now, out FileWriter writer);
        writer.Finish();
    }

    public bool SaveWorldFWLData(DateTime now, out FileWriter writer)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(c_worldVersion);
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        pkg.Write(m_worldGenVersion);
        writer = new FileWriter(Path.Combine(SaveSystem.SaveDir, m_name + ".fwl"), pkg.GetArray());
        return true;
    }

    public static World LoadWorld(SaveWithBackups saveFile)
    {
        byte[] bytes = FileHelpers.ReadFile(saveFile.m_path);
        if (bytes == null)
            return new World(saveFile, SaveDataError.LoadError);
        ZPackage pkg = new ZPackage(bytes);
        int version = pkg.ReadInt();
        if (version != c_worldVersion)
            return new World(saveFile, SaveDataError.BadVersion);
        World world = new World();
        world.m_name = pkg.ReadString();
        world.m_seedName = pkg.ReadString();
        world.m_seed = pkg.ReadInt();
        world.m_uid = pkg.ReadLong();
        world.m_worldGenVersion = pkg.ReadInt();
        return world;
    }
}

public enum SaveDataType { World, Character }

// Writes the data, prefixed with its length, when finished.
public class FileWriter
{
    public readonly string m_path;
    public readonly byte[] m_data;

    public FileWriter(string path, byte[] data)
    {
        m_path = path;
        m_data = data;
    }

    public void Finish()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(m_path));
        File.WriteAllBytes(m_path, [.. BitConverter.GetBytes(m_data.Length), .. m_data]);
    }
}

public static class FileHelpers
{
    public enum FileSource { Local, Cloud }

    // The bytes a FileWriter wrote, or null when the file is missing or malformed.
    public static byte[] ReadFile(string path)
    {
        if (!File.Exists(path))
            return null;
        byte[] file = File.ReadAllBytes(path);
        return file.Length >= 4 && BitConverter.ToInt32(file) == file.Length - 4 ? file[4..] : null;
    }
}

public class SaveWithBackups
{
    public readonly string m_path;

    public SaveWithBackups(string path) => m_path = path;

    public string Name => Path.GetFileNameWithoutExtension(m_path);
    public bool IsDeleted => !File.Exists(m_path);
}

public static class SaveSystem
{
    public static string SaveDir { get; set; }

    public static bool TryGetSaveByName(string name, SaveDataType dataType, out SaveWithBackups save)
    {
        string path = Path.Combine(SaveDir, name + (dataType == SaveDataType.World ? ".fwl" : ".fch"));
        save = File.Exists(path) ? new SaveWithBackups(path) : null;
        return save != null;
    }

    public static List<World> GetWorldList()
    {
        if (!Directory.Exists(SaveDir))
            return new List<World>();
        return Directory.GetFiles(SaveDir, "*.fwl").Order().Select(path => World.LoadWorld(new SaveWithBackups(path))).ToList();
    }
}
