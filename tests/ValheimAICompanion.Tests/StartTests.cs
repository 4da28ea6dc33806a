/*
 * Checks plugin start-up against the live game registries. It looks for the Harmony patch on
 * MonsterAI.UpdateAI, Hati's registration in both ZNetScene and Jotunn's CreatureManager, the
 * console command list, the dog prefab's run speed, fur, mount and saddle point, Björn's prefab,
 * and the saddle's workbench recipe. A second test reboots with the vanilla Wolf prefab removed
 * and expects Hati to stay unregistered, with a logged error and a console notice.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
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
        AssertSaw("companion dog | dogfollow | dogstay | dismissdog | status | dismissbjorn");
        GameObject hati = ZNetScene.instance.GetPrefab(Plugin.DogPrefabName);
        Assert.Equal(14f, hati.GetComponent<Humanoid>().m_runSpeed);
        // The true argument includes inactive children, and null material slots are skipped, so
        // one matching material anywhere in the prefab is enough.
        Assert.Contains(hati.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials), m => m != null && m.name.StartsWith("Hati weathered white"));
        Assert.NotNull(hati.GetComponent<HatiMount>());
        Assert.Equal("HatiRidePoint", hati.GetComponent<Tameable>().m_saddle.m_attachPoint.name);
        GameObject bjorn = ZNetScene.instance.GetPrefab(Plugin.PrefabName);
        Assert.Equal("Бьёрн", bjorn.GetComponent<Humanoid>().m_name);
        Assert.NotNull(bjorn.GetComponent<CompanionCharacter>());
        GameObject saddle = ObjectDB.instance.GetItemPrefab("AIFriend_HatiSaddle");
        // Single throws if the saddle has no recipe or more than one, so this also proves it is
        // registered exactly once.
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == saddle.GetComponent<ItemDrop>());
        Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
        Assert.Equal(3, recipe.m_resources.Length);
    }

    [Fact]
    public void J01_WithoutAWolfPrefabHatiStaysUnregistered()
    {
        Reboot(scene => scene.m_prefabs.Remove(scene.GetPrefab("Wolf")));
        AssertSaw("Vanilla Wolf prefab was not found.");
        Assert.Null(ZNetScene.instance.GetPrefab(Plugin.DogPrefabName));
        Do("console companion dog");
        AssertSaw("Хати ещё не зарегистрирован. Проверь журнал BepInEx.");
    }
}
