// Jobs J20-J23: the wolf's behaviour in each mode, driven from the example.
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class BehaviourTests : HatiTest
{
    static CompanionDog Dog => Character.GetAllCharacters().Select(c => c.GetComponent<CompanionDog>()).First(c => c != null);

    [Fact]
    public void Debug_Door()
    {
        Do("console companion dog", "wait 1", "console goto 0 -10", "wait 6", "console goto 0 -32");
        for (int i = 0; i < 40; i++)
        {
            Do("wait 0.25");
            var d = Dog; var l = new System.Collections.Generic.List<ZDO>(); int k = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("wood_door", l, ref k)) { } var door = ZNetScene.instance.FindInstance(l[0]).GetComponent<Door>();
            Host.Print(d.transform.position + " door " + door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state) + " ground " + d.GetComponent<Character>().IsOnGround() + " move " + d.GetComponent<Character>().GetMoveDir() + " vel " + d.GetComponent<Character>().GetVelocity() + " scale " + d.transform.localScale + " r " + d.GetComponent<Character>().GetRadius());
        }
        System.IO.File.WriteAllLines("/tmp/dbgD/out.txt", Host.Lines);
    }
}
