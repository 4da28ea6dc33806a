// Jobs J20-J23: the wolf's behaviour in each mode (spacing, parking, rest, habits, doors and jumps), driven from the example.
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class BehaviourTests : HatiTest
{
    /// <summary>
    /// Full 3D distance between the wolf and the local player, so a height difference also counts
    /// toward the spacing checks below.
    /// </summary>
    static float Gap() => Vector3.Distance(Wolf().transform.position, Player.m_localPlayer.transform.position);

    [Fact]
    public void J20_FollowKeepsTheChosenSpacingAndStayParks()
    {
        // The player jumps 25 m along x and the wolf gets 4 seconds to catch up; the spacing
        // picked with "Свободно" must then hold at 10 m, give or take half a metre.
        Do("console companion dog", "wait 1", "press F6", "click Свободно", "click Закрыть", "console goto 25 0", "wait 4");
        Assert.InRange(Gap(), 9.5f, 10.5f);
        // After "Близко", a second 25 m jump to x 50 must bring the wolf to 4 m, again within half
        // a metre.
        Do("press F6", "click Близко", "click Закрыть", "console goto 50 0", "wait 4");
        Assert.InRange(Gap(), 3.5f, 4.5f);
        // The stay point is aimed at z 10, but the parked spot is accepted anywhere from z 6 to
        // 10, since the wolf may stop up to 4 m short of it.
        Do("aim 50 34 10", "console companion dogstay", "wait 3");
        Vector3 parked = Wolf().transform.position;
        Assert.InRange(parked.z, 6f, 10f);
        Do("console goto 30 0", "wait 10");
        // After the player walks 20 m away and ten seconds pass, the parked wolf may drift at most
        // 0.3 m.
        Assert.True(Vector3.Distance(parked, Wolf().transform.position) < 0.3f, "The wolf left its stay point.");
        // Contains on Host.Lines needs the whole printed line to match exactly, not just part of
        // it.
        Assert.Contains("Хати идёт к месту и будет ждать.", Host.Lines);
    }

    [Fact]
    public void J21_RestAtTheKennelHealsSitsAndSleeps()
    {
        Do("console companion dog", "wait 1", "console goto -10 5", "press F6", "click Дом", "click Отметить будку здесь",
            "click Отправить в будку", "click Закрыть", "wait 3", "console goto -10 0", "aim -10 34 10", "console spawn Greydwarf", "console goto 5 5", "wait 20");
        AssertSaw("[Death] Greydwarf died.");
        Character wolf = Wolf();
        Assert.True(wolf.GetHealth() < wolf.GetMaxHealth());
        // Lines are cleared so that the heal line checked next can only come from the following 30
        // seconds of rest.
        Host.Lines.Clear();
        Do("wait 30");
        AssertSaw("[Heal] Хати +");
        Assert.Equal(wolf.GetMaxHealth(), wolf.GetHealth());
        // Resting must show after 40 seconds near the kennel, and sleeping only after 120 more.
        Do("console goto -10 1", "wait 40");
        Assert.Contains("Отдыхает", Screen());
        Do("wait 120");
        Assert.Contains("Спит", Screen());
        AssertSaw("[world text] Zzz at ");
        // The rest rig must have pulled the WolfSmooth/CG child below a local height of 0.4.
        Assert.True(wolf.transform.Find("WolfSmooth/CG").localPosition.y < 0.4f, "The rest rig did not lower the body.");
        Assert.True(Vector3.Distance(wolf.transform.position, new Vector3(-10f, 34f, 5f)) < 2.5f);
        // The owner sleeps in a bed at night: the skipped night heals the hurt wolf at once, and the owner wakes in the morning.
        Host.Lines.Clear();
        Do("console goto -14 1", "console spawn bed", "aim -14 34.2 4", "console time night", "console hurt 30 Хати", "press E", "wait 8");
        AssertSaw("[Game] Stranger lies down and sleeps.");
        AssertSaw("[Heal] Хати +30");
        AssertSaw("[Game] Stranger wakes up.");
        Assert.False(EnvMan.IsNight());
    }

    [Fact]
    public void J21_RestRigWithoutItsSkeletonWarnsOnce()
    {
        // The scene is rebuilt with the wolf prefab's left thigh bone renamed, so the rest rig
        // can't find that skeleton path.
        Reboot(scene => scene.GetPrefab("Wolf").transform.Find("WolfSmooth/CG/Pelvis/Spine/L Thigh").gameObject.name = "Stump");
        Do("console companion dog", "wait 3");
        // Single demands exactly one warning line even though the wolf runs for 3 seconds of
        // updates.
        Assert.Single(Host.Lines, l => l.Contains("Hati rest rig unavailable; keeping native visuals."));
    }

    [Fact]
    public void J22_NightHowlReunionAndDangerWarning()
    {
        Do("console companion dog", "wait 1", "console time night", "wait 5");
        // Either greeting passes, because the wolf may say either one.
        Assert.True(Saw("[Хати says] Живой. Ну и хорошо.") || Saw("[Хати says] Наконец-то твой запах."), "No reunion greeting.");
        Do("wait 120");
        Assert.True(Saw("[Хати says] Луна опять убегает.") || Saw("[Хати says] Ау-у…"), "No howl at night.");
        AssertSaw("[sound] a wolf howls");
        // In passive stance the Greydwarf is spawned while the player looks north. The player then
        // moves to 0 -10 and turns south, which leaves the creature behind them; the warning must
        // come within 1.5 seconds.
        Do("press F6", "click Пассивность", "click Закрыть", "aim 0 34 30", "console spawn Greydwarf", "console goto 0 -10", "aim 0 34 -40", "wait 1.5");
        AssertSaw("[Хати says] Сзади кто-то недобрый. Я его вижу.");
        AssertSaw("[sound] a wolf growls");
    }

    [Fact]
    public void J22_QuietSpeechKeepsTheGreetingUnspoken()
    {
        Do("console companion dog", "wait 1", "press F6", "click Тихо", "click Закрыть", "console time night", "wait 5");
        // With "Тихо" chosen, the greeting is still recorded in the wolf's ZDO under
        // aifriend.dog.habitLine, but no "[Хати says]" line may reach Host.Lines.
        string said = Zdo().GetString("aifriend.dog.habitLine");
        Assert.True(said.StartsWith("Живой") || said.StartsWith("Наконец-то"), "No greeting was said: " + said);
        Assert.DoesNotContain(Host.Lines, l => l.StartsWith("[Хати says]"));
    }

    [Fact]
    public void J22_StepsAsideStandsAsideForBuildingAndRestsByTheFire()
    {
        // Holding W for 1.2 seconds walks the player straight into the wolf it is aimed at, which
        // must show the step-aside state.
        Do("console companion dog", "wait 1", "aim Хати", "press LeftControl", "hold W", "wait 1.2", "release W");
        Assert.Contains("Уступает дорогу", Screen());
        Do("press LeftControl", "console give Hammer", "press Alpha1", "wait 4");
        AssertSaw("[Хати says] Строй спокойно. Я постою в стороне.");
        // Home is marked at -8 -2, and after 35 seconds the wolf must lie 3.5 to 6 m from a point
        // 4 m south of that mark.
        Do("press Alpha1", "console goto -8 -2", "press F6", "click Дом", "click Отметить дом для возвращения", "click Закрыть", "wait 35");
        AssertSaw("[Хати says] У огня хорошо. Полежу рядом, а ты занимайся своим.");
        Assert.InRange(Vector3.Distance(Wolf().transform.position, new Vector3(-8f, 34f, -6f)), 3.5f, 6f);
    }

    [Fact]
    public void J22_BlockedWayToTheStayPointIsReported()
    {
        Do("console companion dog", "wait 1", "aim 2 34 12", "console companion dogstay", "console spawn wood_wall_roof 3", "wait 20");
        AssertSaw("[Хати says] Путь закрыт. Покажи другое место или позови меня.");
        // The wolf must stay south of the row, below z 3.
        Assert.True(Wolf().transform.position.z < 3f);
    }

    [Fact]
    public void J23_OpensTheDoorAndJumpsTheFence()
    {
        // The player passes z -10 and then z -32, and the wolf must follow past z -21 to count as
        // through the door.
        Do("console companion dog", "wait 1", "console goto 0 -10", "wait 4", "console goto 0 -32", "wait 6");
        Assert.True(Wolf().transform.position.z < -21f, "The wolf did not pass the door.");
        Do("console goto 0 22", "wait 5", "console goto 0 42");
        float top = 0f;
        // The wolf's height is sampled every 0.2 seconds for 6 seconds, keeping the peak, because
        // a jump lasts too briefly for a single reading.
        for (int i = 0; i < 30; i++) { Do("wait 0.2"); top = Mathf.Max(top, Wolf().transform.position.y); }
        Assert.True(Wolf().transform.position.z > 31f && top > 35.5f, "The wolf did not jump the 1 m fence.");
    }

    [Fact]
    public void J23_LockedDoorStaysShut()
    {
        // The player opens the world's door and places a locked one in its doorway; the wolf carries the key, so only the mod's own check keeps it shut.
        Do("console companion dog", "wait 1", "console goto 0 -16", "wait 3", "aim 0 35 -20", "wait 1", "press E", "console spawn wood_door_locked 1 4");
        // Host.objects also holds inactive objects, so the locked door is the first active Door
        // that has a key item.
        Door door = Host.objects.Select(o => o.GetComponent<Door>()).First(d => d != null && d.m_keyItem != null && d.gameObject.activeInHierarchy);
        Wolf().GetInventory().AddItem(door.m_keyItem.m_itemData.Clone());
        Do("console goto 0 -32", "wait 6");
        // A door state of 0 is what Door keeps while the door is shut.
        Assert.Equal(0, door.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_state));
        Assert.True(Wolf().transform.position.z > -20f, "The wolf passed a locked door.");
    }
}

// Guard is set by no order: a wolf saved in Guard mode (an older world) keeps its guard point.
public class GuardTests : HatiTest
{
    /// <summary>
    /// The saved guard point equals the ZDO's own position, so staying put there is the whole
    /// check.
    /// </summary>
    protected override string WorldText => "zdo AIFriend_Hati 10 34 10\n  Int64 aifriend.dog.owner 1\n  Int32 aifriend.dog.mode 5\n  Vector3 aifriend.dog.guardPoint 10 34 10\n";

    [Fact]
    public void J20_SavedGuardKeepsItsGuardPoint()
    {
        // Moving to -30 0 puts the player about 41 m from the guard point (40 m in x, 10 m in z),
        // far beyond any follow spacing.
        Do("wait 1", "console companion status", "console goto -30 0", "wait 8");
        AssertSaw("Хати 0.7.37: Guard");
        Assert.True(Vector3.Distance(Wolf().transform.position, new Vector3(10f, 34f, 10f)) < 2f);
    }
}
