// Stand-in for the HarmonyX members the plugin calls that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib;

public static class HarmonyXCompat
{
    extension(CodeMatcher matcher)
    {
        public CodeMatcher MatchForward(bool useEnd, params CodeMatch[] matches) =>
            useEnd ? matcher.MatchEndForward(matches) : matcher.MatchStartForward(matches);
    }

    extension(Harmony)
    {
        public static void UnpatchID(string harmonyID) => new Harmony(harmonyID).UnpatchAll(harmonyID);
    }
}
