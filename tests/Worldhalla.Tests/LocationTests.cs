/*
 * Runs the preview's location placement on generated worlds and checks where it puts things.
 * Simulate clicks the locations layer, waits for a run that showed a percentage to finish, and
 * turns the icons into names, world positions and captions. The first test drives the create-world
 * dialog, including a FakeAccelerator whose Survey mode disables the layer. The second swaps the
 * ZoneSystem bundle for one holding test rules and calls LocationSimulation.Run directly, once to
 * completion and once cancelled.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using ExampleGenerator;
using TMPro;
using UnityEngine;
using Worldhalla.Plugin.Compat;
using Worldhalla.Plugin.UI.CreateWorld;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Preview.Locations;
using Worldhalla.Tests.Support;
using Xunit;
using static Worldhalla.Plugin.Localization.Translations;

namespace Worldhalla.Tests;

/// <summary>
/// Declares the accelerator's GUID, so the preview can find it once the test adds it to
/// Chainloader.PluginInfos.
/// </summary>
[BepInPlugin(ModCompat.GUID_LPA, "Location Placement Accelerator", "1.0")]
public class FakeAccelerator : BaseUnityPlugin;

public class LocationTests
{
    // Runs Locations, its progress seen: the icons' names, world positions and captions.
    static List<(string, Vector2, string)> Simulate(LocationsLayer layer, float radius, ICollection<string> names)
    {
        Ui.Click(layer.button);
        string Label() => layer.button.GetComponentInChildren<TMP_Text>(true).text;
        bool progressed = false;
        // progressed latches once any label ends in '%', so the unchanged label from before the
        // click cannot end the wait.
        InProcessGame.RunUntil(() => (progressed |= Label().EndsWith('%')) && Label() == Get("$wh_preview_locations"), 120, "locations");
        FrameLoop.Step();
        // After a run the button stays disabled.
        Assert.False(layer.button.interactable);
        // anchorMin runs from 0 to 1 across the map, and times 2r minus r maps it to −r..r; for
        // example 0.75 with r = 1000 gives 500.
        return layer.iconParent.Cast<Transform>().Where(icon => names.Contains(icon.name)).Select(icon => (icon.name,
            ((RectTransform)icon).anchorMin * 2f * radius - radius * Vector2.one, icon.GetComponentInChildren<TMP_Text>(true)?.text)).ToList();
    }

    [Fact]
    public void IconsAndBossCaptionInAllowedBiomes_SameSeedSamePlaces_NotBesideAnAccelerator()
    {
        var dialog = Ui.Open("example.islands", "odin");
        // Definitions are keyed by prefab name, which is also each icon's name, so each icon's
        // allowed biomes can be looked up.
        var locations = LocationDefinitions.Load().locations.ToDictionary(l => l.m_prefab.Name);
        var generator = PreviewGeneration.Start(dialog.SelectedWorldgen, "odin", dialog.Settings).Completion.Result;
        float radius = ((IslandsSettings)dialog.Settings).WorldSize / 2f;
        var layer = dialog.locations;
        void ShowDetails()
        {
            FrameLoop.Step();
            InProcessGame.RunUntil(() => dialog.tile.detailsButton.interactable, what: "the world");
            Ui.Click(dialog.tile.detailsButton);
            FrameLoop.Step();
        }
        Ui.Reveal(dialog);
        ShowDetails();
        Assert.True(layer.button.interactable && !layer.note.activeSelf);
        var first = Simulate(layer, radius, locations.Keys);
        Assert.Contains(first, icon => icon.Item3 == "Eikthyr");
        // Eikthyr's location carries a caption, while some icons carry none.
        Assert.Contains(first, icon => icon.Item3 == null);
        // Each icon must lie inside the world disc and on a biome in its definition's mask, as
        // read from the same generator.
        Assert.All(first, icon => Assert.True(icon.Item2.magnitude < radius
            && (generator.GetBiome(icon.Item2.x, icon.Item2.y) & locations[icon.Item1].m_biome) != 0, icon.ToString()));

        // Hiding and reopening the tile resets the layer, so its button is enabled again for the
        // second run.
        Ui.Click(dialog.tile.hideButton);
        Ui.Click(dialog.tile.button);
        ShowDetails();
        // A fake accelerator in Survey mode, registered in PluginInfos, must disable the layer and
        // show the note.
        var plugin = new GameObject("LPA").AddComponent<FakeAccelerator>();
        var mode = plugin.Config.Bind("1 - General", "PlacementMode", "Survey", "");
        var info = new PluginInfo();
        typeof(PluginInfo).GetProperty(nameof(PluginInfo.Instance))!.SetValue(info, plugin);
        Chainloader.PluginInfos[ModCompat.GUID_LPA] = info;
        try
        {
            Ui.Click(dialog.tile.detailsButton);
            FrameLoop.Step();
            Assert.True(layer.note.activeSelf && !layer.button.interactable);
            // Switching the mode to Vanilla must enable the button again within one frame.
            mode.Value = "Vanilla";
            FrameLoop.Step();
            Assert.True(layer.button.interactable);
        }
        finally
        {
            // Removes the fake plugin and its config file even if an assert failed, so other tests
            // see no accelerator.
            Chainloader.PluginInfos.Remove(ModCompat.GUID_LPA);
            Object.DestroyImmediate(plugin.gameObject);
            File.Delete(plugin.Config.ConfigFilePath);
        }
        // The same seed must give the same icons at the same places as the first run.
        Assert.Equal(first, Simulate(layer, radius, locations.Keys));
        Ui.Close();
    }

    [Fact]
    public void PlacementRules_CancelledRunHandsNothingOn()
    {
        InProcessGame.Boot();
        var original = LocationDefinitions.Load().locations;
        // Clones a real definition and widens its other rules (terrain delta, distances, biome
        // area), so the rule under test is the only one that constrains placement.
        ZoneSystem.ZoneLocation Like(string name, int quantity, System.Action<ZoneSystem.ZoneLocation> set)
        {
            var l = original.First(o => o.m_prefab.Name == name).Clone();
            (l.m_quantity, l.m_biome, l.m_biomeArea, l.m_unique, l.m_centerFirst) = (quantity, (Heightmap.Biome)543, Heightmap.BiomeArea.Everything, false, false);
            (l.m_maxTerrainDelta, l.m_minDistance, l.m_maxDistance, l.m_minDistanceFromSimilar) = (100f, 0f, 0f, 0f);
            set(l);
            return l;
        }
        var rules = new[]
        {
            Like("StartTemple", 1, l => l.m_unique = true),
            Like("StartTemple", 2, l => l.m_unique = true),
            Like("Vendor_BlackForest", 6, l => (l.m_minDistance, l.m_maxDistance) = (2000f, 3000f)),
            Like("Hildir_camp", 8, l => (l.m_minAltitude, l.m_maxAltitude, l.m_minDistanceFromSimilar) = (5f, 12f, 2500f)),
            Like("Eikthyrnir", 4, l => (l.m_surroundCheckVegetation, l.m_surroundBetterThanAverage) = (true, 1f)),
        };
        // Serves the zonesystem bundle with a ZoneSystem holding only these rules, so placement
        // reads them.
        AssetBundle.Register(Path.Combine(SoftReferenceableAssets.Shared.GetBuildDirectory(), "zonesystem"), "zonesystem", () =>
        {
            var zoneSystem = new GameObject("_ZoneSystem", typeof(ZoneSystem)).GetComponent<ZoneSystem>();
            zoneSystem.m_locations.AddRange(rules);
            return new() { ["Assets/Systems/_ZoneSystem.prefab"] = zoneSystem.gameObject };
        });
        var generator = PreviewGeneration.Start(null, "rules", null).Completion.Result;
        List<LocationSimulation.Placed> placed = null, late = null;
        var progress = new LocationSimulation.Progress();
        var cancel = new CancellationTokenSource();
        bool ended = false;
        IEnumerator Cancelled()
        {
            // late is set only if the cancelled run hands its list on.
            yield return LocationSimulation.Run(generator, progress, list => late = list, cancel.Token);
            ended = true;
        }
        try
        {
            // The first run goes to completion with its own progress object and no cancellation.
            FejdStartup.instance.StartCoroutine(LocationSimulation.Run(generator, new(), list => placed = list, CancellationToken.None));
            InProcessGame.RunUntil(() => placed != null, 120, "placement");
            FejdStartup.instance.StartCoroutine(Cancelled());
            // Cancels only once sampling has begun, so the cancellation hits a run in progress.
            InProcessGame.RunUntil(() => progress.Fraction > 0f, what: "sampling");
            cancel.Cancel();
            InProcessGame.RunUntil(() => ended, what: "the cancelled run's end");
        }
        finally
        {
            // Sits in finally, so it runs even when one of the waits above fails.
            GameContent.Register();
        }
        Assert.Null(late);

        var at = placed.ToLookup(p => p.name, p => p.position);
        Assert.Single(at["StartTemple"]);
        Assert.All(at["Vendor_BlackForest"], p => Assert.InRange(new Vector2(p.x, p.z).magnitude, 2000f, 3000f));
        var camps = at["Hildir_camp"].ToList();
        // Altitude is height minus 30; each camp is compared only with the camps after it, which
        // covers every pair once.
        Assert.All(camps, (p, i) => Assert.True(p.y - 30f is >= 5f and <= 12f && camps.Skip(i + 1).All(q => (q - p).magnitude >= 2500f)));
        // With a factor of 1, each arena's surroundings are as green as any checked before it.
        var surround = at["Eikthyrnir"].Select(p => Enumerable.Range(0, 6).Aggregate(0f, (sum, step) =>
        {
            // Six samples on a 10-unit circle around the arena, at 60° steps, each add a quarter
            // of the mask's alpha.
            generator.GetHeight(p.x + Mathf.Sin(step / 6f * Mathf.PI * 2f) * 10f, p.z + Mathf.Cos(step / 6f * Mathf.PI * 2f) * 10f, out Color color);
            return sum + color.a * 0.25f;
        })).ToList();
        Assert.Equal(surround.Order(), surround);
        // Minimum counts keep the checks above from passing on empty groups.
        Assert.True(at["Vendor_BlackForest"].Count() >= 3 && camps.Count >= 3 && surround.Count >= 2);
    }
}
