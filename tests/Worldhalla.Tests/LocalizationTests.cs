/*
 * Checks the plugin's English texts after boot: every "$wh_" key quoted in the source must
 * localize, and Translations.Get must fill in its words in order and fall back to English for a
 * language without texts.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Worldhalla.Plugin.Localization;
using Worldhalla.Tests.Support;
using Xunit;

namespace Worldhalla.Tests;

public class LocalizationTests
{
    [Fact]
    public void EveryWhKeyTheCodeUsesHasItsEnglishTextOnceThePluginIsLoaded()
    {
        InProcessGame.Boot();
        var src = Path.Combine(Path.GetDirectoryName(GameFolder.Built), "src");
        // Keys are found only as quoted literals in the src folder beside the built game folder,
        // so a key built at run time is not checked.
        var keys = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"(\\$wh_[a-z_]*)\"")).Select(m => m.Groups[1].Value).Distinct().ToList();

        Assert.True(keys.Count > 30);
        // A localized text must neither start with [ nor keep any $.
        Assert.All(keys, key => Assert.DoesNotMatch(@"^\[|\$", Localization.instance.Localize(key)));
        Assert.Equal("World generator", Localization.instance.Localize("$wh_generator"));
    }

    [Fact]
    public void WordsFillInOrderAndALanguageWithoutTextsFallsBackToEnglish()
    {
        InProcessGame.Boot();
        Assert.Equal("This server's world is made with Islands 1.0, but you have version 2.0.",
            Translations.Get("$wh_refused_generator_version_local", "Islands", "1.0", "2.0"));

        Localization.instance.SetupLanguage("Swedish");
        try
        {
            Assert.Equal("Made with Islands", Translations.Get("$wh_tooltip_name", "Islands"));
        }
        finally
        {
            Localization.instance.SetupLanguage("English");
        }
    }
}
