/*
 * Loads the plugin's translation CSV files from embedded resources into the game's localization,
 * and looks up strings through the game's shared instance.
 */
using System.Reflection;
using System.IO;
using UnityEngine;

namespace Worldhalla.Plugin.Localization {

  public static class Translations {

    private const string FALLBACK_LANGUAGE = "English";
    private const string RESOURCE_ROOT = "Localization/";

    public static string Get(string key, params string[] words) {
      return global::Localization.instance.Localize(key, words);
    }

    public static void Load(global::Localization localization, string language) {

      // English is always loaded, then the chosen language on top of it, unless the chosen
      // language is English itself.
      LoadLanguage(localization, FALLBACK_LANGUAGE);

      if (language != FALLBACK_LANGUAGE) {
        LoadLanguage(localization, language);
      }
    }

    private static void LoadLanguage(global::Localization localization, string language) {

      Assembly assembly = Assembly.GetExecutingAssembly();
      string folder = RESOURCE_ROOT + language + "/";

      foreach (string resource in assembly.GetManifestResourceNames()) {
        // Separators are normalized so that names using either slash match a prefix such as
        // Localization/English/.
        if (!resource.Replace('\\', '/').StartsWith(folder, System.StringComparison.Ordinal)) {
          continue;
        }

        using (Stream stream = assembly.GetManifestResourceStream(resource))
        using (StreamReader reader = new StreamReader(stream)) {
          TextAsset csv = new TextAsset(reader.ReadToEnd()) { name = resource };
          if (!localization.LoadCSV(csv, language)) {
            Logger.LogWarning("Could not load translations '" + resource + "'");
          }
        }
      }
    }
  }
}
