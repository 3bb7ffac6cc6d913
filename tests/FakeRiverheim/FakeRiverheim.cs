using BepInEx;

// An outdated Riverheim, for the tests of Worldhalla standing down.
[BepInPlugin("dev.example.riverheim", "Riverheim", "1.2.0")]
public class FakeRiverheim : BaseUnityPlugin
{
    int frames;

    void Update() => PatchReport.Print(++frames);
}
