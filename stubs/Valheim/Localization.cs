// Stand-in for the game's localization: $key texts translated from CSV tables.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    // The game's own English texts: boss names, the start menu's labels and the gamepad keys.
    private const string GameTexts = """
        Key,English
        enemy_eikthyr,Eikthyr
        enemy_gdking,The Elder
        enemy_bonemass,Bonemass
        enemy_dragon,Moder
        enemy_goblinking,Yagluth
        enemy_seekerqueen,The Queen
        enemy_fader,Fader
        enemy_frozenking,Frozen King
        menu_newworld,New world
        menu_worldname,Name
        menu_worldnametip,"Letters, digits and spaces"
        menu_seed,Seed
        menu_create,Create
        menu_cancel,Cancel
        menu_start,Start
        settings_language,Language
        KEY_ButtonA,A
        KEY_ButtonB,B
        KEY_ButtonX,X
        KEY_ButtonY,Y
        """;

    private static readonly Regex s_key = new(@"\$([A-Za-z0-9_]+)");
    private static readonly Regex s_field = new("\\G(?:\"((?:[^\"]|\"\")*)\"|([^\",]*))(,|$)");
    private static Localization m_instance;

    private readonly Dictionary<string, string> m_translations = new();
    private string m_language = "English";

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage("English");
            }
            return m_instance;
        }
    }

    /// <summary>
    /// The language argument is only stored: the English game texts are always loaded, unlike the
    /// game, which loads the chosen language's table.
    /// </summary>
    public void SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        LoadCSV(new TextAsset(GameTexts), "English");
    }

    public string GetSelectedLanguage() => m_language;

    // Header "Key,<language>[,...]", then "key,text" lines; nothing is loaded from a file that doesn't read.
    public bool LoadCSV(TextAsset file, string language)
    {
        var lines = file.text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToList();
        var header = lines.Count > 0 ? Fields(lines[0]) : null;
        int column = header == null || header[0] != "Key" ? -1 : Array.IndexOf(header, language);
        if (column < 1)
            return false;
        var texts = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            var fields = Fields(line);
            if (fields == null || fields.Length != header.Length)
                return false;
            texts[fields[0]] = fields[column];
        }
        foreach (var (key, text) in texts)
            m_translations[key] = text;
        return true;
    }

    public string Localize(string text, params string[] words)
    {
        var result = s_key.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var translation) ? translation : $"[{m.Groups[1].Value}]");
        for (int i = 0; i < words.Length; i++)
            result = result.Replace("{" + i + "}", words[i]);
        return result;
    }

    // One CSV line's fields, quoted ones unescaped; null for a malformed line.
    private static string[] Fields(string line)
    {
        var fields = new List<string>();
        for (int pos = 0; ;)
        {
            var match = s_field.Match(line, pos);
            if (!match.Success)
                return null;
            fields.Add(match.Groups[1].Success ? match.Groups[1].Value.Replace("\"\"", "\"") : match.Groups[2].Value);
            if (match.Groups[3].Length == 0)
                return fields.ToArray();
            pos = match.Index + match.Length;
        }
    }
}
