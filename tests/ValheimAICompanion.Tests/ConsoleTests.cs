/*
 * Drives the console "companion" subcommands and checks the printed lines, the wolf's saved record
 * and its mode. A call reuses the one existing record whether the wolf is loaded or not. Dismissal
 * removes the record and drops what the pocket holds. The malformed-argument lines all end on the
 * same usage line.
 */
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class ConsoleTests : HatiTest
{
    [Fact]
    public void J02_DogSpawnsOwnedAtTheRightAndASecondCallCallsIt()
    {
        Player player = Player.m_localPlayer;
        Vector3 right = player.transform.position + player.transform.right * 2f;
        // The second call comes before the first search has finished, so it reports the search
        // already running instead of starting another.
        Do("console companion dog", "console companion dog", "wait 1");
        AssertSaw("Ищу Хати в этом мире...");
        AssertSaw("Уже проверяю, есть ли Хати в этом мире.");
        AssertSaw("Хати теперь рядом с тобой.");
        ZDO dog = Zdo();
        Assert.Equal(player.GetPlayerID(), dog.GetLong("aifriend.dog.owner"));
        Assert.Equal(DogMode.Follow, Mode());
        Assert.InRange(Vector3.Distance(new Vector3(dog.GetPosition().x, right.y, dog.GetPosition().z), right), 0f, 0.5f);
        // Moving 200 m away unloads the wolf (Wolf() is null) but keeps its record, so the next
        // call must find that record; Assert.Single proves no second one was made.
        Do("console goto 0 200", "wait 1");
        Assert.Null(Wolf());
        Do("console companion dog", "wait 1");
        AssertSaw("Хати уже существует. Зову его к тебе.");
        AssertSaw("Хати услышал. Он вернётся к тебе на суше.");
        Assert.Single(Zdos());
        // Inside a dungeon the call is refused with its own line and the single record is left as
        // it was.
        Do("console goto dungeon", "console companion dog", "wait 1");
        AssertSaw("Впервые вызови Хати снаружи.");
        Assert.Single(Zdos());
    }

    [Fact]
    public void J03_FollowAndStayAtTheAimedGround()
    {
        // "dogstay" with no aimed point is refused; the aim at (6, 34, -6) on the next line gives
        // it a target.
        Do("console companion dog", "wait 2", "console companion dogstay", "wait 0.5");
        AssertSaw("Наведи прицел на доступную точку земли или пола, затем выбери «Место».");
        Do("aim 6 34 -6", "console companion dogstay", "wait 3");
        AssertSaw("Хати идёт к месту и будет ждать.");
        Assert.Equal(DogMode.Stay, Mode());
        Vector3 stay = Zdo().GetVec3("aifriend.dog.stayPoint", Vector3.zero);
        // Height is dropped, so only the horizontal spot of the stay point must lie within 1.5 m
        // of the aim.
        Assert.InRange(Vector3.Distance(new Vector3(stay.x, 0f, stay.z), new Vector3(6f, 0f, -6f)), 0f, 1.5f);
        Do("console companion dogfollow", "wait 0.5");
        AssertSaw("Хати идёт к тебе.");
        Assert.Equal(DogMode.Follow, Mode());
    }

    [Fact]
    public void J04_J05_StatusAndDismissDropThePocketAboveTheWolf()
    {
        Do("console companion status");
        AssertSaw("Хати 0.7.37: пока не найден");
        Do("console companion dismissdog");
        AssertSaw("Хати не загружен рядом. Подойди к нему и повтори команду.");
        // F6 opens the panel, the button picks gather mode and F6 closes it; the 4 s wait lets the
        // wolf pick berries, so the pocket holds one item.
        Do("console companion dog", "wait 2", "press F6", "click Искать добычу", "press F6", "wait 4", "console companion status");
        AssertSaw("Хати 0.7.37: Gather");
        AssertSaw("Выносливость Хати: максимум 100.");
        AssertSaw("Карман: 1/15, вес 0.");
        Vector3 at = Wolf().transform.position;
        Do("console companion dismissdog");
        AssertSaw("Хати убран из этого мира. Его можно вернуть командой companion dog.");
        Assert.Null(Wolf());
        Assert.Empty(Zdos());
        ZDO berries = Zdos("Raspberry").Single();
        Assert.True(berries.GetInt("stack") > 0);
        // The dropped berries must land 0.4 to 1.6 m above the wolf's last position.
        Assert.InRange(berries.GetPosition().y - at.y, 0.4f, 1.6f);
    }

    [Fact]
    public void J06_DismissBjornAndTheHelpAndNoWorldLines()
    {
        Do("console companion dismissbjorn", "wait 0.5");
        AssertSaw("Ищу Бьёрна, созданного этим модом...");
        AssertSaw("Бьёрн, принадлежащий тебе, не найден в этом мире.");
        Do("console companion", "console companion a b", "console companion bark");
        // Each of the three inputs (no subcommand, an extra argument, an unknown word) prints the
        // usage line once, so exactly three copies are expected.
        Assert.Equal(3, Host.Lines.Count(l => l == "companion dog | dogfollow | dogstay | dismissdog | status | dismissbjorn"));
        // With the player object destroyed there is no local player, so "status" answers with the
        // not-in-world line.
        Object.Destroy(Player.m_localPlayer.gameObject);
        Do("wait 0.1", "console companion status");
        AssertSaw("Enter a world first.");
    }
}
