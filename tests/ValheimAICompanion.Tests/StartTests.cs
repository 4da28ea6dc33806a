using HarmonyLib;
using Jotunn.Managers;
using ValheimAICompanion;
using Xunit;

public class StartTests : HatiTest
{
    [Fact]
    public void J01_PluginLoadsPatchesAndRegistersHati()
    {
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(MonsterAI) && m.Name == "UpdateAI");
        Assert.NotNull(ZNetScene.instance.GetPrefab(Plugin.DogPrefabName));
        Assert.NotNull(CreatureManager.Instance.GetCreaturePrefab(Plugin.DogPrefabName));
        Do("console companion");
        AssertSaw("companion dog | dogfollow");
    }
}
