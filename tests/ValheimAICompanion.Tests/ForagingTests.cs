// Hunting, gathering, fishing, the pocket and feeding (J24-J27), played as the example plays them.
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;
using Xunit.Abstractions;

public class ForagingTests : HatiTest
{
    readonly ITestOutputHelper o;
    public ForagingTests(ITestOutputHelper o) { this.o = o; }

    static CompanionDog Dog() => Character.GetAllCharacters().Select(c => c.GetComponent<CompanionDog>()).First(c => c != null);

    [Fact]
    public void Scratch()
    {
        Do("console companion dog", "wait 2", "press F6", "click Дом", "click Отметить место у входа", "press Escape", "console goto 30 0", "wait 3");
        CompanionDog d = Dog();
        GameObject saddle = ObjectDB.instance.GetItemPrefab("SaddleLox");
        for (int i = 0; i < 15; i++) { var it = saddle.GetComponent<ItemDrop>().m_itemData.Clone(); it.m_dropPrefab = saddle; d.Backpack.Items.AddItem(it); }
        Do("console companion status", "wait 5", "console where Хати", "console companion status", "wait 5", "console where Хати", "console companion status");
        var cs = new Collider[64]; int n = Physics.OverlapSphereNonAlloc(new Vector3(0, 34, 0), 6f, cs); foreach (var c in cs.Take(n)) { var drop = c.GetComponentInParent<ItemDrop>(); if (drop) o.WriteLine(drop.name + " " + drop.transform.position); }
        var zl = new System.Collections.Generic.List<ZDO>(); int zi = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("SaddleLox", zl, ref zi)) { } o.WriteLine("zdos " + zl.Count + " " + string.Join(",", zl.Select(z => z.GetPosition())));
        o.WriteLine(string.Join("\n", Host.Lines));
    }
}
