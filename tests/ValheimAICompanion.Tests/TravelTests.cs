/*
 * Checks how Hati follows the owner between the overworld and a dungeon, where the test treats y
 * above 5000 as inside and y below 100 as outside. Hati shrinks to scale 1 inside and returns to 2
 * outside. Under the wait-outside order it stays out, keeps the order as a ZDO bool and takes no
 * damage. A second test teleports the owner away and expects Hati within 20 units after 11
 * seconds.
 */
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class TravelTests : HatiTest
{
    [Fact]
    public void J34_FollowsIntoTheDungeonAndOutOrWaitsOutside()
    {
        Do("console companion dog", "wait 2", "console goto dungeon", "wait 4");
        Assert.True(Dog().transform.position.y > 5000f);
        // The third argument is the precision, so the scale must equal 1 to two decimal places.
        Assert.Equal(1f, Dog().transform.localScale.y, 2);
        Do("console goto 0 0", "wait 4");
        Assert.True(Dog().transform.position.y < 100f);
        Assert.Equal(2f, Dog().transform.localScale.y, 2);
        Do("press F6", "click Приказы", "click Ждать снаружи", "press Escape", "console goto dungeon", "wait 4");
        CompanionDog dog = Dog();
        Assert.True(dog.transform.position.y < 100f);
        Assert.True(dog.GetZdo().GetBool("aifriend.dog.waitOutside", false));
        Character wolf = dog.GetComponent<Character>();
        float health = wolf.GetHealth();
        wolf.Damage(new HitData { m_damage = { m_damage = 20f } });
        Do("wait 0.5");
        // Health is read before the 20-point hit, so any damage taken during the half-second wait
        // fails this equality.
        Assert.Equal(health, wolf.GetHealth());
    }

    [Fact]
    public void J35_CatchesUpWhenTheOwnerIsFarAway()
    {
        Do("console companion dog", "wait 2", "console goto -90 60", "wait 11");
        Assert.True(Vector3.Distance(Dog().transform.position, Player.m_localPlayer.transform.position) < 20f);
    }
}
