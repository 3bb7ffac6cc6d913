using BepInEx;

// A plugin Worldhalla declares itself incompatible with, for the tests of Worldhalla standing down.
[BepInPlugin("BetterContinents", "Better Continents", "1.0.0")]
public class FakeBetterContinents : BaseUnityPlugin
{
    int frames;

    void Update() => PatchReport.Print(++frames);
}
