// Boots the mod the way the example does, and reads what a player would read.
using System.IO;
using System.Linq;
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
}
