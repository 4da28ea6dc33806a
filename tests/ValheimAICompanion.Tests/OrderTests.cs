/*
 * Exercises the order wheel (Mouse3 held, mouse moved from the centre 960 540 to a sector) and the
 * matching panel buttons, for a loaded and an unloaded wolf. Each test checks the messages, the
 * spoken lines, the mode and the positions written to the wolf's record. The tests use fixed
 * sectors: 0 takes the aimed prey, 2 sends to the aimed place, 3 marks home, 4 sends home or to
 * the kennel, 5 moves away, 6 gathers. With the wolf unloaded the orders still land in its record.
 */
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class OrderTests : HatiTest
{
    /// <summary>
    /// Substring count over every host line so far, used where a refusal must appear a set number
    /// of times.
    /// </summary>
    static int Count(string text) => Host.Lines.Count(l => l.Contains(text));

    [Fact]
    public void J16_WheelDrawsSectorsAndGivesTheOrderOnRelease()
    {
        // The wheel stays open while Mouse3 is held, so all labels and the release hint are
        // checked before the release gives the order.
        Do("console companion dog", "wait 2", "mouse 960 540", "hold Mouse3", "mouse " + Sector[5]);
        string screen = Screen();
        foreach (string label in new[] { "Взять", "Рядом", "Место", "Дом здесь", "Домой", "Искать", "Ловить рыбу", "Отмена", "Отпусти Мышь 4 — выполнить" })
            Assert.Contains("[label] " + label, screen);
        Do("release Mouse3", "wait 0.5");
        AssertSaw("[message] Хати отойдёт и будет ждать.");
        AssertSaw("[Хати says] Ладно, отойду.");
        Assert.Equal(DogMode.Away, Mode());
    }

    [Fact]
    public void J16_EscapeAndCentreCancelAndPlaceNeedsAnAim()
    {
        Transform player = Player.m_localPlayer.transform;
        // While the wheel is held, holding W must not move the player at all.
        Do("console companion dog", "wait 2", "mouse 960 540", "hold Mouse3", "mouse " + Sector[6]);
        Vector3 at = player.position;
        Do("hold W", "wait 0.5", "release W");
        Assert.Equal(at, player.position);
        // Escape cancels the wheel before the release, so walking works again afterwards.
        Do("press Escape", "release Mouse3", "hold W", "wait 0.5", "release W");
        Assert.True(Vector3.Distance(at, player.position) > 1f);
        // Releasing only 20 px from the centre picks nothing and writes no message.
        Do("mouse 960 540", "hold Mouse3", "mouse 960 560", "release Mouse3", "wait 0.5");
        Assert.DoesNotContain(Host.Lines, l => l.StartsWith("[message]"));
        Do("mouse 960 540", "hold Mouse3", "mouse " + Sector[2]);
        // The place sector shows that no point is chosen while nothing is aimed at.
        Assert.Contains("Точка не выбрана", Screen());
        Do("release Mouse3", "wait 0.5");
        AssertSaw("Для «Место» сначала наведи прицел на землю или пол.");
        Assert.Equal(DogMode.Follow, Mode());
        Do("aim 10 34 5");
        Wheel(2);
        AssertSaw("Хати идёт к месту и будет ждать.");
        Assert.Equal(DogMode.Stay, Mode());
        // The stored stay point must be within 1.5 m of the aimed (10, 34, 5).
        Assert.True(Vector3.Distance(Zdo().GetVec3("aifriend.dog.stayPoint", Vector3.zero), new Vector3(10, 34, 5)) < 1.5f);
    }

    [Fact]
    public void J17_LoadedDogTakesPreyHuntsAndGoesToItsKennel()
    {
        Do("console companion dog", "wait 2", "console spawn Deer", "wait 0.5", "aim Deer");
        Wheel(0);
        AssertSaw("Хати берёт цель!");
        Do("wait 4");
        AssertSaw("[Death] Deer died.");
        Do("press F6", "click Охотиться вместе", "wait 0.5");
        AssertSaw("[Хати says] Покажи, кого взять.");
        Assert.Contains("Хати ждёт твоего сигнала на дичь.", Screen());
        Do("press Escape");
        // Sector 3 marks home here, so sector 4 then has a home to send the wolf to.
        Wheel(3);
        Wheel(4);
        AssertSaw("Хати отправился домой.");
        Assert.Equal(DogMode.Home, Mode());
        // Once a kennel is marked, sector 4 sends the wolf to the kennel instead of home.
        Do("press F6", "click Дом", "click Отметить будку здесь", "press Escape", "console goto 20 0", "wait 4");
        Wheel(4);
        AssertSaw("Хати отправился домой.");
        AssertSaw("[Хати says] Пойду к будке отдохнуть.");
        Assert.Equal(DogMode.Kennel, Mode());
    }

    [Fact]
    public void J17_LoadedDogRefusesWithoutHomeKennelPreyOrOutsideTheDungeon()
    {
        Do("console companion dog", "wait 2");
        Wheel(4);
        AssertSaw("[message] Дом ещё не отмечен.");
        AssertSaw("[Хати says] Где наш дом? Отметь его у базы, и я найду дорогу.");
        Wheel(0);
        AssertSaw("Наведи прицел на добычу или врага в пределах 200 м.");
        Do("press F6", "click Дом", "click Отправить в будку", "wait 0.5");
        Assert.Contains("[label] Сначала отметь будку.", Screen());
        Do("press Escape", "console goto dungeon", "wait 1");
        // Four sectors are refused in the dungeon, each with the same line, hence a count of four.
        foreach (int s in new[] { 3, 4, 6, 7 }) Wheel(s);
        Assert.Equal(4, Count("Дом, сбор и рыбалка доступны снаружи."));
        Assert.Equal(DogMode.Follow, Mode());
        // The home key was never written, so the read falls back to Vector3.zero.
        Assert.Equal(Vector3.zero, Zdo().GetVec3("aifriend.dog.home", Vector3.zero));
    }

    [Fact]
    public void J18_UnloadedDogGetsTheOrdersInItsZdo()
    {
        Do("console companion dog", "wait 2", "aim 10 34 5");
        Wheel(2);
        // 200 m away the wolf unloads, so the following orders only change its record.
        Do("console goto 0 200", "wait 1");
        Assert.Null(Wolf());
        Wheel(4);
        AssertSaw("Дом ещё не отмечен.");
        Do("press F6", "click Дом", "click Отправить в будку", "wait 0.5");
        Assert.Contains("[label] Сначала отметь будку.", Screen());
        Do("press Escape");
        Wheel(3);
        AssertSaw("Хати запомнил дом здесь.");
        // Home is stored at the player's spot, so its z is 200 within 0.5.
        Assert.Equal(200f, Zdo().GetVec3("aifriend.dog.home", Vector3.zero).z, 0.5f);
        Wheel(4);
        AssertSaw("Хати получил команду идти домой.");
        Assert.Equal(DogMode.Home, Mode());
        Do("press F6", "click Дом", "click Отметить будку здесь", "press Escape");
        Wheel(4);
        AssertSaw("Хати получил команду идти к будке.");
        Assert.Equal(DogMode.Kennel, Mode());
        Wheel(6);
        AssertSaw("Хати услышал.");
        Assert.Equal(DogMode.Gather, Mode());
        Assert.Null(Wolf());
    }

    [Fact]
    public void J19_TripleWhistleBringsTheWolfBehindOrSendsItAway()
    {
        // Two clicks, a 6 s pause, then one more do not make a triple whistle, because the three
        // clicks are spread out.
        Do("console companion dog", "wait 2", "console goto 30 0", "wait 0.5", "press F6", "click Рядом", "click Рядом", "wait 6", "click Рядом", "wait 0.5");
        Assert.Equal(0, Count("Тройной свист"));
        // Two quick clicks after the third make three in a row, which counts as a triple whistle.
        Do("click Рядом", "click Рядом", "wait 0.5");
        Assert.Contains("Тройной свист: Хати рядом.", Screen());
        Player player = Player.m_localPlayer;
        Vector3 offset = Wolf().transform.position - player.transform.position;
        // The wolf ends up 2.4 to 5.9 m away horizontally, behind the player (negative dot with
        // forward).
        Assert.InRange(new Vector3(offset.x, 0, offset.z).magnitude, 2.4f, 5.9f);
        Assert.True(Vector3.Dot(offset, player.transform.forward) < 0f);
        Do("press Escape");
        for (int i = 0; i < 3; i++) Wheel(5);
        AssertSaw("[message] Тройной свист: Хати отошёл и ждёт.");
        offset = Wolf().transform.position - player.transform.position;
        // Sent away, the wolf ends up 9.5 to 20.5 m from the player, in Away mode.
        Assert.InRange(new Vector3(offset.x, 0, offset.z).magnitude, 9.5f, 20.5f);
        Assert.Equal(DogMode.Away, Mode());
    }
}
