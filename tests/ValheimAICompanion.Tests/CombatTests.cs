using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class CombatTests : HatiTest
{
    static Humanoid Hati() => (Humanoid)Character.GetAllCharacters().Find(c => c.GetComponent<CompanionDog>() != null);
    static Humanoid Make(string prefab, Vector3 at)
    {
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Humanoid>();
    }

    static void P(string tag) { System.Console.WriteLine(tag + " " + string.Join("|", Host.Lines)); Host.Lines.Clear(); }
    [Fact]
    public void Explore()
    {
        Do("console companion dog", "wait 2");
        Humanoid hati = Hati(); Player me = Player.m_localPlayer;
        me.SetMaxHealth(500); me.SetHealth(500);
        Do("press F6", "click Агрессия", "press Escape");
        Humanoid q = Make("Deathsquito", new Vector3(6f, 0f, 6f)); q.m_flyHeight = 6f;
        for (int i = 0; i < 16; i++) { Do("wait 0.5"); System.Console.WriteLine("fly " + hati.transform.position + " q " + q.transform.position + " t " + (hati.GetComponent<MonsterAI>().GetTargetCreature() == q) + " qh " + q.GetHealth()); }
        P("flyer");
    }
}
