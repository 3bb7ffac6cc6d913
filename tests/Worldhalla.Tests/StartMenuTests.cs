/*
 * Drives the start menu the way a player would and checks the result. It clicks buttons, types
 * into fields, changes dropdown values and steps frames, then checks the new-world dialog, its
 * generator settings form, the world list entries and the start button. Each test records the
 * world files and generators it creates in the `worlds` and `generators` lists. `Dispose` deletes
 * or unregisters them and puts back the new-world defaults and the selected world it captured at
 * construction. Every access to `Menu` boots the in-process game first, so no test needs its own
 * setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Worldhalla.API;
using Worldhalla.API.Settings;
using Worldhalla.API.Settings.Controls;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.UI.CreateWorld;
using Worldhalla.Plugin.UI.SettingsForm;
using Worldhalla.Plugin.UI.Util;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

// The start menu driven as a player would: "New world", clicks, typing, the world list and its start button.
public class StartMenuTests : IDisposable
{
    /// <summary>
    /// Captured when the test object is built, so `Dispose` can restore whatever a test passes to
    /// `NewWorldDefaults.Set`.
    /// </summary>
    readonly string defaultGuid = NewWorldDefaults.WorldgenGuid, defaultSettings = NewWorldDefaults.Settings;
    /// <summary>
    /// Reading `Menu` here already boots the game, so the world selected before the test is known
    /// even for the first test.
    /// </summary>
    readonly World selected = Menu.m_world;
    /// <summary>
    /// Names of saved worlds and GUIDs of registered generators, kept so `Dispose` can delete or
    /// unregister each one, even after a failed assertion.
    /// </summary>
    readonly List<string> worlds = [], generators = [];

    /// <summary>
    /// `Boot` returns at once after the first call, so this costs one boot per test run and then
    /// just returns the menu instance.
    /// </summary>
    static FejdStartup Menu { get { InProcessGame.Boot(); return FejdStartup.instance; } }

    /// <summary>
    /// Undoes every trace of a test: it restores the defaults, removes generators, deletes world
    /// files, closes the creation panel, rebuilds the list and restores the selection. The final
    /// frame step lets the closed panel and list settle before the next test.
    /// </summary>
    public void Dispose()
    {
        NewWorldDefaults.Set(defaultGuid, defaultSettings);
        foreach (var guid in generators)
            ((IDictionary<string, RegisteredGenerator>)Registry.Generators).Remove(guid);
        foreach (var name in worlds)
            File.Delete(Path.Combine(InProcessGame.SaveDir, name + ".fwl"));
        Menu.m_createWorldPanel.SetActive(false);
        Menu.UpdateWorldList(true);
        Menu.m_world = selected;
        FrameLoop.Step();
    }

    /// <summary>
    /// Sends a pointer click straight to the button's handler, with no event system, so no real
    /// input or raycast is needed.
    /// </summary>
    static void Click(Button button) => button.OnPointerClick(new PointerEventData(null));

    /// <summary>
    /// Passing false skips inactive children, so this finds the first visible control of type `T`
    /// among the form's rows.
    /// </summary>
    static T Row<T>(SettingsDialog form) where T : Component => form.rows.GetComponentInChildren<T>(false);

    // The "New world" button; one frame passes before the player's next click.
    static WorldCreationDialog OpenDialog()
    {
        Click(Menu.m_worldNew);
        FrameLoop.Step();
        return Menu.m_createWorldPanel.GetComponentInChildren<WorldCreationDialog>(true);
    }

    /// <summary>
    /// Adds the name to the cleanup list before clicking, so the file is deleted even if creation
    /// fails. `Single` fails the test unless exactly one saved world has this name.
    /// </summary>
    World CreateWithDone(string name)
    {
        worlds.Add(name);
        Menu.m_newWorldName.text = name;
        Click(Menu.m_newWorldDone);
        return SaveSystem.GetWorldList().Single(world => world.m_name == name);
    }

    /// <summary>
    /// Puts a fake generator straight into the registry through the dictionary interface and
    /// records the GUID so `Dispose` takes it out again.
    /// </summary>
    RegisteredGenerator Register(string guid, string name, string moniker)
    {
        var generator = new RegisteredGenerator(guid, new Fake(name, moniker));
        ((IDictionary<string, RegisteredGenerator>)Registry.Generators).Add(guid, generator);
        generators.Add(guid);
        return generator;
    }

    static RegisteredGenerator Islands => Registry.Generators["example.islands"];

    [Fact]
    public void NewWorldDialogPreselectsTheConfiguredGeneratorItsFormValidatesAndDoneBindsTheWorld()
    {
        // The configured default generator and settings decide what the dialog preselects and what
        // the summary shows.
        NewWorldDefaults.Set("example.islands", "size=large,islands=5");
        var dialog = OpenDialog();
        Assert.Equal("Valheim", dialog.generatorDropdown.options[0].text);
        Assert.Contains("Islands", dialog.generatorDropdown.captionText.text);
        Assert.Equal("example.islands", dialog.SelectedWorldgen.Guid);
        Assert.Equal("Large world, 5 islands", dialog.generatorSettingsSummary.text);

        // Opens the generator's settings form, which starts out with the current value of 5
        // islands.
        Click(dialog.generatorSettingsButton);
        var form = dialog.settingsDialog;
        var islands = Row<GuiInputField>(form);
        Assert.Equal("5", islands.text);
        // An out-of-range value must both show the error and disable OK. Setting 7 afterwards must
        // clear the error.
        islands.text = "99";
        Assert.Equal("Islands must be a whole number from 1 to 64, not '99'", form.error.text);
        Assert.False(form.okButton.interactable);
        islands.text = "7";
        Assert.Equal("", form.error.text);
        // The button is held for exactly one frame and then released. The form must close and the
        // summary must show the new value, as OK would.
        ZInput.ButtonsDown.Add("JoyButtonX");
        FrameLoop.Step();
        ZInput.ButtonsDown.Clear();
        Assert.False(form.IsOpen);
        Assert.Equal("Large world, 7 islands", dialog.generatorSettingsSummary.text);

        // Done must save the world bound to the chosen generator, with the edited settings, and
        // close the creation panel.
        var binding = Assert.IsType<CompatibleGeneratorBinding>(CreateWithDone("WhBound").GetGenerator());
        Assert.Equal("example.islands", binding.Guid);
        Assert.Equal("Large world, 7 islands", binding.GeneratorSettings.Summary());
        Assert.False(Menu.m_createWorldPanel.activeSelf);

        // Option 0 is Valheim, so a world created with it has no generator binding.
        OpenDialog().generatorDropdown.value = 0;
        Assert.Null(CreateWithDone("WhVanilla").GetGenerator());
    }

    // The dialog's arrow-key wiring: up and down walk past a row with no cells.
    [Fact]
    public void NavigationGridSkipsAnEmptyRow()
    {
        // One grid with three rows: top, an empty row and bottom. Up and down must link top and
        // bottom directly.
        Button top = new GameObject("Top").AddComponent<Button>(), bottom = new GameObject("Bottom").AddComponent<Button>();
        new NavigationGrid([[[top], [], [bottom]]]).Apply();
        Assert.Same(bottom, top.navigation.selectOnDown);
        Assert.Same(top, bottom.navigation.selectOnUp);
    }

    [Fact]
    public void DropdownListsValheimThenGeneratorsByNameThenGuidAndFallsBackToDefaultsForUnparsableConfigSettings()
    {
        // Two generators with the same name are registered with GUIDs out of order, so the order
        // can only come from the GUID tiebreak: `a.alpha`, `z.alpha`, then Islands.
        Register("z.alpha", "Alpha", "A");
        Register("a.alpha", "Alpha", "A");
        // "huge" is not a size the Islands settings accept. The dialog must still select Islands
        // (option 3) and show the summary of its default settings.
        NewWorldDefaults.Set("example.islands", "size=huge");
        var dialog = OpenDialog();

        Assert.Equal(3, dialog.generatorDropdown.value);
        Assert.Equal("Medium world, 12 islands", dialog.generatorSettingsSummary.text);
        string[] guids = ["a.alpha", "z.alpha", "example.islands"];
        for (int option = 1; option <= guids.Length; option++)
        {
            // The labels wrap text in `noparse` tags; stripping them leaves the plain "(guid)" to
            // search for.
            Assert.Contains($"({guids[option - 1]})", dialog.generatorDropdown.options[option].text.Replace("<noparse>", "").Replace("</noparse>", ""));
            dialog.generatorDropdown.value = option;
            Assert.Equal(guids[option - 1], dialog.SelectedWorldgen.Guid);
        }
        // Going back to Valheim clears both the selection and the summary.
        dialog.generatorDropdown.value = 0;
        Assert.Null(dialog.SelectedWorldgen);
        Assert.Equal("", dialog.generatorSettingsSummary.text);
    }

    [Fact]
    public void SettingsFormBindsItsControlsBothWaysAndRevalidatesOnEveryChange()
    {
        var form = OpenDialog().settingsDialog;
        var size = new Select("Size", ["Small", "Large"]);
        var count = new TextField("Count", "x");
        string accepted = null;
        // Returns "size:count" for a number. A non-number throws `SettingsException`, whose
        // message the form shows. "boom" throws some other exception, which the form must show as
        // a general message.
        string Build() => count.Text == "boom" ? throw new InvalidOperationException("boom")
            : int.TryParse(count.Text, out int n) ? $"{size.Selected}:{n}" : throw new SettingsException("not a number");
        void Open() => form.Open("Test", [size, count], Build, settings => accepted = settings);

        // The form validates on opening, so the starting text "x" already disables OK.
        Open();
        var dropdown = Row<TMP_Dropdown>(form);
        var input = Row<GuiInputField>(form);
        Assert.Equal(("not a number", false), (form.error.text, form.okButton.interactable));
        // Binding goes both ways: the dropdown updates the control, and control changes update the
        // widgets and rerun validation.
        dropdown.value = 1;
        Assert.Equal(1, size.Selected);
        count.Text = "4";
        Assert.Equal("4", input.text);
        Assert.Equal(("", true), (form.error.text, form.okButton.interactable));
        size.Selected = 0;
        Assert.Equal(0, dropdown.value);
        input.text = "boom";
        Assert.Equal(("These settings can't be used.", false), (form.error.text, form.okButton.interactable));

        // After Cancel nothing is accepted, and later control changes no longer reach the input
        // field, so the form has let go of its controls.
        input.text = "6";
        Click(form.cancelButton);
        Assert.Null(accepted);
        count.Text = "7";
        Assert.Equal("6", input.text);
        FrameLoop.Step();

        // Reopening builds from the controls' current state (size 0, count "7"), so OK passes
        // "0:7" to the callback.
        Open();
        Click(form.okButton);
        Assert.Equal("0:7", accepted);
        Assert.False(form.IsOpen);
    }

    [Fact]
    public void WorldListShowsEachWorldsMonikerAndPutsItsGeneratorAheadOfTheGamesTooltip_AFailedWorldDoesNotStart()
    {
        // Each case gives a world name, its binding, the moniker expected in the list and the
        // start of its tooltip. The moniker "LONGER" must be cut to three characters, and a
        // missing generator shows "???". A world without a binding keeps the game's own tooltip
        // and shows no moniker.
        var settings = Islands.SettingsHandler.BuildSettingsFromCommandLine("size=small,islands=3");
        var blob = WorldhallaSettings.Default.Save();
        var cases = new (string name, GeneratorBinding binding, string moniker, string text)[]
        {
            ("WhIslands", new CompatibleGeneratorBinding(Islands, WorldhallaSettings.Default, settings), "ISL",
                "Made with Islands\nID: example.islands\nSmall world, 3 islands\n\n<b><size=22><color=#FFA13DFF>WhIslands</color></size></b>\n<line-height=6px>\n</line-height>Seed: abc"),
            ("WhUnreadable", new IncompatibleGeneratorBinding("example.islands", Incompatibility.GeneratorSettingsUnreadable, blob, [9, 9, 9]), "ISL",
                "Made with Islands\nID: example.islands\nIts generator settings can't be read.\n\n"),
            ("WhMissing", new IncompatibleGeneratorBinding("gone.gen", Incompatibility.GeneratorMissing, blob, []), "???",
                "Made with a world generator that isn't installed\nID: gone.gen\n\n"),
            ("WhLong", new CompatibleGeneratorBinding(Register("long.gen", "Long", "LONGER"), WorldhallaSettings.Default, null), "LON",
                "Made with Long\nID: long.gen\n\n"),
            ("WhPlain", null, "", "Seed: abc"),
        };
        foreach (var (name, binding, _, _) in cases)
        {
            var world = new World(name, "abc");
            world.SetGenerator(binding);
            world.SaveWorldMetaData(DateTime.Now);
            worlds.Add(name);
        }

        // Rebuilding the list reads the metadata of the worlds just saved.
        Menu.UpdateWorldList(true);
        foreach (var (name, binding, moniker, text) in cases)
        {
            var element = Menu.m_worldListElements.Single(e => e.transform.Find("name").GetComponent<TMP_Text>().text == name);
            Assert.Equal(moniker, element.transform.Find("worldgen").GetComponent<TMP_Text>().text);
            var tooltip = element.GetComponent<UITooltip>();
            // Bound worlds get the "World generator" topic. A plain world keeps its own name as
            // the topic.
            Assert.Equal(binding == null ? name : "World generator", tooltip.m_topic);
            Assert.StartsWith(text, tooltip.m_text);
        }

        // Selecting the world whose generator is missing marks it `BadVersion`, and Start must
        // then create no network instance.
        Click(Menu.m_worldListElements.Single(e => e.name == "WhMissing").GetComponent<Button>());
        Assert.Equal(World.SaveDataError.BadVersion, Menu.m_world.m_dataError);
        Click(Menu.m_worldStart);
        Assert.Null(ZNet.instance);
    }

    [Fact]
    public void StartingALegacyWorldAsksFirstStartsOnlyOnYesAndSavesItInTheCurrentFormat()
    {
        worlds.Add("WhLegacy");
        var legacy = new World("WhLegacy", "abc");
        // `LegacyFormat` marks a binding read from an older file layout, which makes Start ask
        // before going on.
        legacy.SetGenerator(new CompatibleGeneratorBinding(Islands, WorldhallaSettings.Default, Islands.DefaultSettings) { LegacyFormat = true });
        Menu.m_world = legacy;
        try
        {
            Click(Menu.m_worldStart);
            var popup = Assert.IsType<YesNoPopup>(UnifiedPopup.Top);
            Assert.Equal("Update world", popup.Header);
            Assert.StartsWith("World WhLegacy was made with an older release of Islands.", popup.Text);
            // Answering No closes the popup and starts nothing.
            popup.Answer(false);
            Assert.Null(UnifiedPopup.Top);
            Assert.Null(ZNet.instance);

            Click(Menu.m_worldStart);
            ((YesNoPopup)UnifiedPopup.Top).Answer(true);
            Assert.Null(UnifiedPopup.Top);
            Assert.Same(legacy, ZNet.World);
            Stop();

            // Reloaded from disk, the world must start without asking, so the Yes path saved it in
            // the current format.
            Menu.m_world = SaveSystem.GetWorldList().Single(world => world.m_name == "WhLegacy");
            Click(Menu.m_worldStart);
            Assert.Null(UnifiedPopup.Top);
            Assert.True(Menu.m_startingWorld);
        }
        finally
        {
            // Runs even when an assertion fails, so no network object or starting flag leaks into
            // the next test.
            Stop();
        }
    }

    /// <summary>
    /// Destroys any running network object and clears the starting flag, so a later Start click is
    /// not ignored.
    /// </summary>
    static void Stop()
    {
        if (ZNet.instance != null)
            UnityEngine.Object.DestroyImmediate(ZNet.instance.gameObject);
        Menu.m_startingWorld = false;
    }

    /// <summary>
    /// A generator with only a name and a moniker, for menu listing. `Generate` throws, so it can
    /// never make a world.
    /// </summary>
    sealed class Fake(string name, string moniker) : IWorldGenerator
    {
        public string Name => name;
        public string Moniker => moniker;
        public string Description => "";
        public string Version => "1";
        public IWorldGenerator.Feature[] Features => [];
        public IWorldState Generate(int seed, ISettings settings, IProgress<float> progress, CancellationToken cancellation) => throw new NotSupportedException();
    }
}
