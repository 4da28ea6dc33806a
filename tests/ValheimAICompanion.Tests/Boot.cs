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

    protected HatiTest()
    {
        string config = Path.Combine(Path.GetTempPath(), "hati-tests", GetType().Name);
        if (Directory.Exists(config)) Directory.Delete(config, true);
        Plugin = Example.Boot(config);
        Host.Lines.Clear();
    }

    protected static void Do(params string[] lines) { foreach (string line in lines) Example.Do(line); }
    protected static bool Saw(string text) => Host.Lines.Any(l => l.Contains(text));
    protected static void AssertSaw(string text) => Assert.True(Saw(text), "Not printed: " + text + "\n" + string.Join("\n", Host.Lines.TakeLast(40)));
    protected static string Screen() { Do("screen"); return GUI.Screen(); }
}
