/*
 * Hooks the game's language setup so that the plugin's translations load whenever a language is
 * set up.
 */
using HarmonyLib;

namespace Worldhalla.Plugin.Localization {
  [HarmonyPatch(typeof(global::Localization))]
  public static class LocalizationPatch {

    [HarmonyPatch("SetupLanguage")]
    [HarmonyPostfix]
    private static void SetupLanguage(global::Localization __instance, string language) {
      Translations.Load(__instance, language);
    }
  }
}
