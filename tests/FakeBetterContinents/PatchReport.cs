using System;
using System.Linq;
using HarmonyLib;

// On the second frame (after every plugin's Start) prints how many methods Worldhalla has patched.
static class PatchReport
{
    public static void Print(int frame)
    {
        if (frame == 2)
            Console.WriteLine("Worldhalla patches: " + Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("dev.weldetia.worldhalla")));
    }
}
