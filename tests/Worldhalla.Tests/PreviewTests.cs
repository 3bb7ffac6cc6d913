/*
 * Exercises the world-creation preview in the in-process game: the revealed tile, its details map,
 * background runs with progress, cancellation and failure, the view's zoom and pan arithmetic, and
 * the copy of the game's river placement. The Ui helpers drive the create-world dialog through its
 * own buttons. Expected images are painted independently with the preview styles, cache and
 * sampling, then compared pixel for pixel. GatedGenerator lets a test hold a run at two points
 * through a shared semaphore.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Threading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Worldhalla.API;
using Worldhalla.API.Attributes;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.UI.CreateWorld;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Preview.Rendering;
using Worldhalla.Plugin.UI.Preview.Styles;
using Worldhalla.Plugin.UI.Preview.Vanilla;
using Worldhalla.Tests.Support;
using Xunit;
using static Worldhalla.Plugin.Localization.Translations;

namespace Worldhalla.Tests;

static class Ui
{
    public static void Click(Button button) => button.OnPointerClick(new PointerEventData(null));

    /// <summary>
    /// Selects the first generator option whose text contains guid, then steps one frame so the
    /// dialog takes the choice and seed.
    /// </summary>
    public static WorldCreationDialog Open(string guid, string seed)
    {
        InProcessGame.Boot();
        Click(FejdStartup.instance.m_worldNew);
        var dialog = FejdStartup.instance.m_createWorldPanel.GetComponentInChildren<WorldCreationDialog>(true);
        dialog.generatorDropdown.value = dialog.generatorDropdown.options.FindIndex(o => o.text.Contains(guid));
        dialog.seedField.text = seed;
        FrameLoop.Step();
        return dialog;
    }

    public static void Reveal(WorldCreationDialog dialog)
    {
        Click(dialog.tile.button);
        ((YesNoPopup)UnifiedPopup.Top).Answer(true);
        Assert.Null(UnifiedPopup.Top);
    }

    public static void Close() => FejdStartup.instance.m_createWorldPanel.SetActive(false);
}

/// Counts its runs, reports 0.375 after one gate and fails after another.
[WorldhallaWorldGenerator("previewtest.gated")]
public sealed class GatedGenerator : IWorldGenerator
{
    public static bool Enabled;
    public static int Runs;
    /// <summary>
    /// Starts at zero, so each Wait blocks until a release: one lets a run report progress, the
    /// next lets it fail, and cancellation ends either wait early.
    /// </summary>
    public static readonly SemaphoreSlim Gate = new(0);
    public GatedGenerator() { if (!Enabled) throw new InvalidOperationException("only for PreviewTests"); }
    public string Name => "Gated";
    public string Moniker => Name;
    public string Description => Name;
    public string Version => Name;
    public IWorldGenerator.Feature[] Features => [];

    public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation)
    {
        Runs++;
        Gate.Wait(cancellation);
        progress.Report(0.375f);
        Gate.Wait(cancellation);
        throw new InvalidDataException("gated failure");
    }
}

public class PreviewTests
{
    static bool Shows(PreviewTile tile) => tile.image.texture != tile.discTexture;

    /// <summary>
    /// The colour the simple style paints for one cell of the given biome and height, used as the
    /// set of inks a disc is checked against.
    /// </summary>
    static Color32 Ink(Biome biome, float height)
    {
        var grid = new PreviewGrid(1, 1f);
        (grid.biomes[0], grid.heights[0]) = (biome, height);
        return new SimplePreviewStyle().Paint(grid, 0, 0);
    }

    [Fact]
    public void DiscInBiomeInksInsideTheWorld_SeedEditWaitsHalfASecond_HideClears()
    {
        var dialog = Ui.Open("example.islands", "disc");
        var tile = dialog.tile;
        Ui.Reveal(dialog);
        InProcessGame.RunUntil(() => Shows(tile) && ((Texture2D)tile.image.texture).GetPixels32()[tile.size / 2].a > 0, what: "the disc");

        var pixels = ((Texture2D)tile.image.texture).GetPixels32();
        var inks = (from b in Enum.GetValues<Biome>() from h in new[] { -30f, -5f, 10f } select Ink(b, h)).ToHashSet();
        float half = tile.size / 2f;
        int inside = 0, inked = 0;
        for (int k = 0; k < pixels.Length; k++)
        {
            // Distance from the tile centre to pixel k's centre, with column k % size and row k /
            // size; for a 64-pixel tile, pixel 0 sits at (-31.5, -31.5), r ≈ 44.5.
            float r = new Vector2(k % tile.size + 0.5f - half, k / tile.size + 0.5f - half).magnitude;
            // Beyond half + 0.5 a pixel must be fully transparent, within half − 0.5 fully opaque;
            // only the one-pixel band between is left unchecked.
            Assert.True(r >= half + 0.5f ? pixels[k].a == 0 : r > half - 0.5f || pixels[k].a == 255);
            if (r <= half - 0.5f)
                (inside, inked) = (inside + 1, inked + (inks.Contains(pixels[k]) ? 1 : 0));
        }
        // More than 90% of interior pixels must be one of the inks, and at least three different
        // inks must appear.
        Assert.True(inked > 0.9 * inside && pixels.Distinct().Count(inks.Contains) >= 3, $"{inked} of {inside}");

        // 0.3 s after the last edit the tile has already dropped the old disc for the generating
        // state; the new disc is awaited only after a further 0.25 s takes it past half a second.
        dialog.seedField.text = "disc2";
        FrameLoop.Step(0.3f);
        dialog.seedField.text = "disc3";
        FrameLoop.Step(0.3f);
        Thread.Sleep(100);
        FrameLoop.Step(0f);
        Assert.True(!Shows(tile) && tile.label.text == Get("$wh_preview_generating") && tile.spinner.gameObject.activeSelf);
        FrameLoop.Step(0.25f);
        InProcessGame.RunUntil(() => Shows(tile), what: "the new seed's disc");

        Ui.Click(tile.hideButton);
        FrameLoop.Step();
        Assert.True(!Shows(tile) && tile.label.text == Get("$wh_preview_click_to_reveal") && !tile.detailsButton.interactable);
        Ui.Click(tile.button);
        Assert.True(tile.IsRevealed && UnifiedPopup.Top == null);
        Ui.Close();
    }

    [Fact]
    public void DetailsMapZoomsAroundThePointerAndPans_RefinedToFullDetail()
    {
        var dialog = Ui.Open("example.islands", "details");
        Ui.Reveal(dialog);
        InProcessGame.RunUntil(() => dialog.tile.detailsButton.interactable, what: "the world");
        Ui.Click(dialog.tile.detailsButton);
        var details = dialog.details;
        var map = (RectTransform)details.input.transform;
        // a and b are the local points under screen pixels (0,0) and (1,0), so b.x − a.x is local
        // units per screen pixel; Screen inverts that, treating the map as 1024 pixels across with
        // pixel (512,512) at the rect's centre.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(map, Vector2.zero, null, out var a);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(map, new Vector2(1f, 0f), null, out var b);
        Vector2 Screen(Vector2 pixel) => (pixel - 512f * Vector2.one + map.rect.center - a) / (b.x - a.x);

        // Two scroll-ups at map pixel (612,572) and a drag of (30,-20) from there; view applies
        // the same steps so the expected pixels share the map's origin and scale.
        var at = new Vector2(612, 572);
        for (int zoom = 0; zoom < 2; zoom++, FrameLoop.Step())
            details.input.OnScroll(new PointerEventData(null) { position = Screen(at), scrollDelta = new Vector2(0f, 1f) });
        details.input.OnBeginDrag(new PointerEventData(null) { pressPosition = Screen(at) });
        details.input.OnDrag(new PointerEventData(null) { pressPosition = Screen(at), position = Screen(at + new Vector2(30, -20)) });
        var view = PreviewView.Whole.Zoomed(at, true).Zoomed(at, true).Panned(new Vector2(30, -20));

        var generator = PreviewGeneration.Start(dialog.SelectedWorldgen, "details", dialog.Settings).Completion.Result;
        var cache = new PreviewCache(PreviewSampling.WorldRadius(generator), PreviewView.CELLS);
        var expected = new System.Collections.Generic.Dictionary<int, Color32>();
        for (int i = 5; i < 1024; i += 101)
        for (int row = 7; row < 1024; row += 97)
        {
            // Each expected pixel is painted at the centre (1,1) of a 3×3 block cornered one cell
            // up and left of it, matching the one cell per pixel that two zooms from Whole reach.
            var corner = view.origin + new Vector2Int(i - 1, row - 1);
            var grid = cache.NewGrid(3, corner, 1);
            for (int k = 0; k < 9; k++)
            {
                var p = cache.Position(corner + new Vector2Int(k % 3, k / 3));
                (grid.heights[k], grid.biomes[k], grid.lava[k]) = PreviewSampling.Sample(generator, p.x, p.y);
            }
            expected[row * 1024 + i] = new HdrPreviewStyle().Paint(grid, 1, 1);
        }

        int frames = 0;
        // Waits for the full image to fill the map, reading its pixels only on every 20th check,
        // with a limit of 60.
        InProcessGame.RunUntil(() => details.image.enabled && details.image.rectTransform.anchorMin == Vector2.zero
            && details.image.rectTransform.anchorMax == Vector2.one && details.image.texture is Texture2D t
            && ++frames % 20 == 0 && t.GetPixels32() is var shown && expected.All(e => shown[e.Key].Equals(e.Value)), 60, "full detail");
        var whole = PreviewView.Whole.PlacementIn(view);
        Assert.Equal((true, false, whole.min, whole.max), (details.wholeImage.enabled, details.ring.activeSelf,
            details.wholeImage.rectTransform.anchorMin, details.wholeImage.rectTransform.anchorMax));
        Ui.Click(details.closeButton);
        Assert.False(details.gameObject.activeSelf);
        Ui.Close();
    }

    [Fact]
    public void SpinnerThenRing_NewerRequestDropsTheOlder_FailureLabelledLoggedOnceNotRetried()
    {
        InProcessGame.Boot();
        var console = Console.Out;
        var log = new StringWriter();
        (GatedGenerator.Enabled, GatedGenerator.Runs) = (true, 0);
        try
        {
            Registry.PurgeAll();
            Registry.DiscoverGenerators();
            var dialog = Ui.Open("previewtest.gated", "gated");
            var tile = dialog.tile;
            Ui.Reveal(dialog);
            FrameLoop.Run(3);
            Assert.True(tile.spinner.gameObject.activeSelf && !tile.progress.activeSelf);
            GatedGenerator.Gate.Release();
            InProcessGame.RunUntil(() => tile.progress.activeSelf, what: "the ring");
            // A progress of 0.375 fills the ring to 0.375 and reads 37%, not 38%.
            Assert.Equal((0.375f, "37%", false), (tile.progressFill.fillAmount, tile.progressPercent.text, tile.spinner.gameObject.activeSelf));

            // A seed edit cancels it: neither its progress nor its end shows on the newer run.
            dialog.seedField.text = "gated2";
            // 0.6 s is past the half-second wait, so a second run starts; the first, still blocked
            // at a gate, is cancelled there.
            FrameLoop.Step(0.6f);
            InProcessGame.RunUntil(() => GatedGenerator.Runs == 2, what: "the newer run");
            FrameLoop.Run(3);
            Assert.True(tile.spinner.gameObject.activeSelf && !tile.progress.activeSelf && tile.label.text == Get("$wh_preview_generating"));
            Console.SetOut(log);
            GatedGenerator.Gate.Release(2);
            InProcessGame.RunUntil(() => tile.label.text == Get("$wh_preview_failed"), what: "the failure");
            FrameLoop.Run(10);
            Assert.Single(log.ToString().Split('\n'), line => line.Contains("World preview failed: System.IO.InvalidDataException"));
            Assert.False(tile.progress.activeSelf || tile.spinner.gameObject.activeSelf || GatedGenerator.Runs > 2);
        }
        finally
        {
            Ui.Close();
            Console.SetOut(console);
            GatedGenerator.Enabled = false;
            Registry.PurgeAll();
            Registry.DiscoverGenerators();
        }
    }

    [Fact]
    public void PreviewViewZoomsAroundThePointWithinItsLevelsAndStaysOnTheMap()
    {
        var whole = PreviewView.Whole;
        Assert.Equal(whole, whole.Zoomed(new Vector2(100, 900), false));
        Assert.Equal(whole, whole.Panned(new Vector2(-50, 80)));
        var half = whole.Zoomed(new Vector2(300, 700), true);
        // Zooming in at (300,700) gives 2 cells per pixel and origin (600,1400), which keeps the
        // cell under the point if Whole has 4 cells per pixel from (0,0): 300·4 − 300·2 = 600,
        // 700·4 − 700·2 = 1400.
        Assert.Equal((2, new Vector2Int(600, 1400)), (half.cellsPerPixel, half.origin));
        // Panning moves the origin against the drag by whole pixels times 2 cells: 600 − 10·2 =
        // 580, 1400 + 3·2 = 1406.
        Assert.Equal(new Vector2Int(580, 1406), half.Panned(new Vector2(10.4f, -3f)).origin);
        // The first zoom at (1000,1000) reaches 1 cell per pixel, keeping cell 600 + 1000·2 = 2600
        // under x = 1000, so the origin is 1600 (2400 likewise); the second zoom changes nothing.
        var fine = half.Zoomed(new Vector2(1000, 1000), true).Zoomed(new Vector2(1000, 1000), true);
        Assert.Equal((1, new Vector2Int(1600, 2400)), (fine.cellsPerPixel, fine.origin));
        // Panning stops at the edges: 0 at the low side and 3072 at the high side, which is 4096
        // cells across less the 1024 that one view shows.
        Assert.Equal(new Vector2Int(3072, 0), fine.Panned(new Vector2(-5000, 5000)).origin);
    }

    /// <summary>
    /// Seeded differs from Plain only by its Xorshift128 parameter; with it, a single InitState is
    /// refused, just as a second one is with Plain.
    /// </summary>
    static void Plain() { }
    static void Seeded(Xorshift128 random) { }

    [Fact]
    public void CopiedRiverPlacementGivesTheGamesRivers_RewriteRefusesWhatItCannotCopy()
    {
        InProcessGame.Boot();
        // Starting a preview with no generator must leave UnityEngine.Random's state untouched and
        // still give the game's river points, cell for cell.
        var state = UnityEngine.Random.state;
        var preview = PreviewGeneration.Start(null, "rivers", null).Completion.Result;
        Assert.Equal(state, UnityEngine.Random.state);
        var game = new WorldGenerator(new World("rivers", "rivers"));
        Assert.NotEmpty(game.m_rivers);
        Assert.Equal(game.m_riverPoints.Count, preview.m_riverPoints.Count);
        Assert.All(game.m_riverPoints, cell => Assert.Equal(cell.Value, preview.m_riverPoints[cell.Key]));

        // Internal, and public code hands it only the game's methods.
        var rewrite = AccessTools.Method(typeof(VanillaRiverPlacement), "Rewrite");
        CodeInstruction Call(string name, params Type[] types) => new(OpCodes.Call, AccessTools.Method(typeof(UnityEngine.Random), name, types));
        var seed = new[] { new CodeInstruction(OpCodes.Ldc_I4_1), Call("InitState", typeof(int)) };
        var plain = AccessTools.Method(typeof(PreviewTests), nameof(Plain));
        foreach (var (copy, code, refusal) in new[]
        {
            (plain, new[] { Call("get_state"), new CodeInstruction(OpCodes.Pop) }, "doesn't keep the saved random state"),
            (plain, seed.Concat(seed).ToArray(), "while another is in use"),
            (AccessTools.Method(typeof(PreviewTests), nameof(Seeded)), seed, "while another is in use"),
            (plain, new[] { new(OpCodes.Ldc_I4_0), new(OpCodes.Ldc_I4_1), Call("Range", typeof(int), typeof(int)) }, "without seeding first"),
            (plain, new[] { Call("Next") }, "Random.Next"),
        })
        {
            // The refusal is expected while ToList enumerates Rewrite's result outside Invoke, so
            // it arrives as InvalidOperationException rather than wrapped by reflection.
            var error = Assert.Throws<InvalidOperationException>(() => ((System.Collections.Generic.IEnumerable<CodeInstruction>)rewrite.Invoke(null,
                [code.Select(i => i.Clone()), new DynamicMethod("m", null, null).GetILGenerator(), copy])!).ToList());
            Assert.Contains(refusal, error.Message);
        }
    }
}
