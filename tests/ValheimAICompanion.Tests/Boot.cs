// Boots the mod the way the example does, and reads what a player would read.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HatiTest
{
    protected readonly Plugin Plugin;
    // A world file the test starts from (the stand-in world's plain text format), or none.
    protected virtual string WorldText => null;

    protected HatiTest()
    {
        string config = Path.Combine(Path.GetTempPath(), "hati-tests", GetType().Name);
        if (Directory.Exists(config)) Directory.Delete(config, true);
        Directory.CreateDirectory(config);
        string world = WorldText == null ? null : Path.Combine(config, "world.txt");
        if (world != null) File.WriteAllText(world, WorldText);
        Plugin = Example.Boot(config, world);
        Host.Lines.Clear();
    }

    protected static void Do(params string[] lines) { foreach (string line in lines) Example.Do(line); }
    protected static bool Saw(string text) => Host.Lines.Any(l => l.Contains(text));
    protected static void AssertSaw(string text) => Assert.True(Saw(text), "Not printed: " + text + "\n" + string.Join("\n", Host.Lines.TakeLast(40)));
    protected static string Screen() { Do("screen"); return GUI.Screen(); }

    // Boots again as the example does, with the vanilla prefabs changed before Jotunn's events.
    protected static void Reboot(System.Action<ZNetScene> change)
    {
        Host.Reset();
        StandInWorld.Start();
        change(ZNetScene.instance);
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        CreatureManager.InvokeOnVanillaCreaturesAvailable();
        ItemManager.InvokeOnVanillaItemsAvailable();
        Host.Step();
    }

    // The loaded wolf (null when it is not loaded), and the ZDOs of a prefab, Hati's by default.
    protected static Humanoid Wolf() => (Humanoid)Character.GetAllCharacters().Find(c => c.GetComponent<CompanionDog>() != null);
    protected static CompanionDog Dog() => Wolf()?.GetComponent<CompanionDog>();
    protected static List<ZDO> Zdos(string prefab = Plugin.DogPrefabName)
    {
        var all = new List<ZDO>(); int i = 0;
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, all, ref i)) { }
        return all;
    }
    protected static ZDO Zdo() => Zdos().Single();
    protected static DogMode Mode() => (DogMode)Zdo().GetInt("aifriend.dog.mode");

    // Wheel sectors at 1920x1080 (mouse y from the bottom): 0 Взять up, then clockwise every 45°.
    protected static readonly string[] Sector = { "960 800", "1060 640", "1100 540", "1060 440", "960 300", "860 440", "860 540", "860 640" };
    protected static void Wheel(int sector) => Do("mouse 960 540", "hold Mouse3", "mouse " + Sector[sector], "release Mouse3", "wait 0.5");
}
