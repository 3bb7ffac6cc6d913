using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview.Locations;

/// <summary>
/// The icons locations are marked with on the game's own map, read from the Minimap of one of the
/// game's prefabs and outlined.
/// </summary>
public sealed class MapIcons
{
    private static MapIcons loaded;

    /// <summary>By location name.</summary>
    public readonly Dictionary<string, Texture2D> locations;

    /// <summary>The icon of the game's boss pins, or null if there is none.</summary>
    public readonly Texture2D boss;

    private MapIcons(Dictionary<string, Texture2D> locations, Texture2D boss)
    {
        this.locations = locations;
        this.boss = boss;
    }

    /// <summary>
    /// Loaded once, from the first prefab that holds a Minimap.
    /// </summary>
    public static MapIcons Load()
    {
        // Cached for the process; after the first load, later runs get the same textures.
        if (loaded != null)
        {
            return loaded;
        }

        foreach (string path in MinimapPrefabs)
        {
            var icons = GameAssets.Read(path, prefab =>
            {
                var minimap = prefab.GetComponentInChildren<Minimap>(true);

                return minimap == null ? null : Read(minimap);
            });

            if (icons != null)
            {
                Logger.LogInfo($"Location simulation: {icons.locations.Count} map icons from {path}: {string.Join(", ", icons.locations.Keys)}"
                    + (icons.boss == null ? "; no boss icon" : ""));

                return loaded = icons;
            }
        }

        // Thrown when no listed prefab holds a Minimap; Run catches it and ends without a preview.
        throw new InvalidOperationException("No minimap found to take location icons from");
    }

    private static MapIcons Read(Minimap minimap)
    {
        // A name may be listed more than once; its first icon is used.
        var locations = minimap.m_locationIcons.Where(icon => icon.m_icon != null).GroupBy(icon => icon.m_name)
            .ToDictionary(group => group.Key, group => Outlined(group.First().m_icon));

        // FirstOrDefault on the icon struct gives a default whose icon is null when no boss pin
        // exists.
        var boss = minimap.m_icons.FirstOrDefault(icon => icon.m_name == Minimap.PinType.Boss && icon.m_icon != null).m_icon;

        return new MapIcons(locations, boss == null ? null : Outlined(boss));
    }

    /// <summary>
    /// A copy of the sprite's pixels with an outline added by <see cref="IconOutline"/>; the
    /// intermediate copy is destroyed afterwards.
    /// </summary>
    private static Texture2D Outlined(Sprite sprite)
    {
        var texture = GameAssets.Copy(sprite);

        try
        {
            return IconOutline.Apply(texture);
        }
        finally
        {
            // Only the copy is destroyed; the outlined texture that is returned is a separate
            // texture owned by the caller.
            UnityEngine.Object.Destroy(texture);
        }
    }

    /// <summary>
    /// Tried in order; the first prefab that yields a Minimap wins.
    /// </summary>
    private static readonly string[] MinimapPrefabs =
    {
        "Assets/UI/prefabs/IngameGui/IngameGui_HUD_Minimap.prefab",
        "Assets/Systems/_GameMain.prefab",
    };
}
