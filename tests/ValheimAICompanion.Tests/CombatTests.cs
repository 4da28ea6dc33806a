// J28-J30: whom Hati fights, the damage rules around its bites and hits, and its progression.
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class CombatTests : HatiTest
{
    /// <summary>
    /// Places a creature on the ground 0.1 m up and can leave it asleep, so it won't join the fight
    /// until a test provokes it.
    /// </summary>
    static Humanoid Make(string prefab, float x, float z, bool asleep = false)
    {
        var at = new Vector3(x, 0f, z);
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        var c = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity).GetComponent<Humanoid>();
        c.GetComponent<MonsterAI>().m_sleeping = asleep;
        return c;
    }

    /// <summary>
    /// A 1-point hit credited to the creature, which makes it count as having attacked the owner.
    /// </summary>
    static void HitOwner(Character by)
    {
        var hit = new HitData();
        hit.m_damage.m_damage = 1f;
        hit.SetAttacker(by);
        Player.m_localPlayer.Damage(hit);
    }

    // The size of the last printed hit on that creature.
    static float BiggestHit(string who) => Host.Lines.Where(l => l.StartsWith("[Damage] " + who + " -")).Max(l => float.Parse(l.Split(' ')[2].Substring(1), CultureInfo.InvariantCulture));

    [Fact]
    public void J28_HatiBitesTheGreydwarfThatAttacksItsOwner()
    {
        Do("console give Bow", "press Alpha1", "console companion dog", "wait 2", "console spawn Greydwarf", "wait 6");
        AssertSaw("[Хати says] Чую врага. Держись рядом.");
        AssertSaw("[Damage] Greydwarf -");
        AssertSaw("[Death] Greydwarf died.");
        Assert.False(Player.m_localPlayer.IsDead());
    }

    [Fact]
    public void J28_StanceDecidesWhomHatiFightsAndGatesItsAttack()
    {
        Do("console companion dog", "wait 2", "press F6", "click Пассивность");
        // Two sleeping Greydwarfs stand 12 m north and 10 m south, and only the north one strikes
        // the owner. In passive stance the stance is stored in the ZDO, StartAttack is refused,
        // and the creature keeps its 40 health.
        Humanoid north = Make("Greydwarf", 0f, 12f, true), south = Make("Greydwarf", 0f, -10f, true);
        HitOwner(north);
        Do("wait 2");
        Assert.Equal((int)DogCombatStance.Passive, Zdo().GetInt("aifriend.dog.combatStance"));
        Assert.False(Wolf().StartAttack(north, false));
        Assert.Equal(40f, north.GetHealth());

        // The panel stays open from the F6 press, so clicking "Защита" switches the stance
        // directly. Health still stays at 40 until the north creature hits the owner again, and
        // even then the south one is left alone.
        Do("click Защита", "wait 2");
        Assert.Equal(40f, north.GetHealth());
        HitOwner(north);
        Do("wait 4");
        Assert.True(north.GetHealth() < 40f);
        Assert.Equal(40f, south.GetHealth());

        ZNetScene.instance.Destroy(north.gameObject);
        // With the attacker destroyed, only aggressive stance makes Hati go after the south
        // Greydwarf, which never provoked anyone.
        Do("wait 3", "click Агрессия", "wait 5");
        Assert.True(south.GetHealth() < 40f);
    }

    [Fact]
    public void J28_HatiDefendsATamedAnimalAtTheOwnersBase()
    {
        Do("console companion dog", "wait 2");
        // The Greydwarf stands 2 m from the tamed Lox and gets 1000 health so it survives long
        // enough. Hati ignores it until the owner's custom spawn point is moved onto the Lox,
        // making that spot the base, and then targets it and closes to within 5 m.
        Humanoid hati = Wolf(), lox = Make("Lox", 0f, 26f), greydwarf = Make("Greydwarf", 2f, 27f);
        lox.SetTamed(true);
        greydwarf.SetMaxHealth(1000f);
        greydwarf.SetHealth(1000f);
        Do("wait 3");
        Assert.NotEqual(greydwarf, hati.GetComponent<MonsterAI>().GetTargetCreature());
        Game.instance.GetPlayerProfile().m_customSpawnPoint = lox.transform.position;
        Do("wait 4");
        Assert.Equal(greydwarf, hati.GetComponent<MonsterAI>().GetTargetCreature());
        Assert.True(Vector3.Distance(hati.transform.position, greydwarf.transform.position) < 5f);
    }

    [Fact]
    public void J29_OwnerCannotHurtHatiWhoseBitesHealItAndBleed()
    {
        // A club swing from the owner must print no damage line on Hati and leave it at 50 health.
        Do("console companion dog", "wait 2", "console give Club", "press Alpha1", "aim Хати", "press Mouse0", "wait 1");
        Humanoid hati = Wolf();
        Assert.False(Saw("[Damage] Хати"));
        Assert.Equal(50f, hati.GetHealth());
        // The hurt command lowers Hati by 25 without Damage. Its bites must then heal it, and one
        // hit line whose amount starts at 0. marks a sub-point tick, which the test takes for
        // bleeding.
        Do("console hurt 25 Хати", "console spawn Greydwarf", "wait 4");
        AssertSaw("[Damage] Greydwarf -");
        AssertSaw("[Heal] Хати +");
        AssertSaw("[Damage] Greydwarf -0.");
    }

    [Fact]
    public void J29_BiteFollowsTheOwnersPeakUnderDayNightAndBossCaps()
    {
        Do("console companion dog", "wait 2");
        Humanoid hati = Wolf();
        // The owner's peak damage is forced to 1000 in the ZDO, so only the caps limit the bite:
        // 200 by day, and bites landing from 180 to 200.
        Zdo().Set("aifriend.dog.ownerPeakDamage", 1000f);
        Do("console companion status");
        AssertSaw("предел 200 ·");
        Make("Greydwarf", 0f, 4f);
        Do("wait 3");
        Assert.InRange(BiggestHit("Greydwarf"), 180f, 200f);

        Do("console time night", "console companion status");
        AssertSaw("предел 300 (ночью ×2)");
        Make("Greydwarf", 0f, 4f);
        Do("wait 3");
        // At night the limit is 300 and bites land from 270 to 300, while the boss takes 135 to
        // 150, which is half of the night limit.
        Assert.InRange(BiggestHit("Greydwarf"), 270f, 300f);
        Do("console spawn Eikthyr", "wait 3");
        Assert.InRange(BiggestHit("Eikthyr"), 135f, 150f);

        // A bite that reaches ApplyDamage past the roll is cut to the limit all the same.
        Humanoid victim = Make("Lox", 20f, 20f);
        var hit = new HitData();
        hit.m_damage.m_slash = 5000f;
        hit.SetAttacker(hati);
        victim.ApplyDamage(hit, true, false);
        Assert.Equal(300f, BiggestHit("Lox"));
    }

    [Fact]
    public void J29_ElementsDebuffsStealthNoiseAndTheOwnersHunters()
    {
        Do("console companion dog", "wait 2");
        Humanoid hati = Wolf(), plain = Make("Wolf", -20f, -20f);
        // Both wolves take the same five elemental damages plus Wet; the plain wolf ends with six
        // effects and Hati with none.
        foreach (Humanoid wolf in new[] { hati, plain })
        {
            wolf.AddFireDamage(10f, 0); wolf.AddFrostDamage(10f, 0); wolf.AddPoisonDamage(10f, 0);
            wolf.AddSpiritDamage(10f, 0); wolf.AddLightningDamage(10f, 0);
            wolf.GetSEMan().AddStatusEffect("Wet".GetStableHashCode());
        }
        Assert.Empty(hati.GetSEMan().GetStatusEffects());
        Assert.Equal(6, plain.GetSEMan().GetStatusEffects().Count);

        Assert.InRange(hati.GetStealthFactor(), 0.1f, 0.9f);
        // Both stand still and walk so their noise is compared in the same state; Hati's must be
        // three quarters of the plain wolf's, to 3 decimals.
        hati.SetMoveDir(Vector3.zero); hati.SetRun(false); plain.SetMoveDir(Vector3.zero); plain.SetRun(false);
        Assert.Equal(plain.GetNoiseRange() * 0.75f, hati.GetNoiseRange(), 3);

        Player.m_localPlayer.SetMaxHealth(100f);
        Player.m_localPlayer.SetHealth(100f);
        Humanoid dverger = Make("Dverger", -6f, 0f);
        Do("wait 1");
        Assert.False(BaseAI.IsEnemy(hati, dverger));
        // The Dverger becomes Hati's enemy only once it targets the owner; SetTarget is private,
        // so it is reached through reflection.
        AccessTools.Method(typeof(MonsterAI), "SetTarget").Invoke(dverger.GetComponent<MonsterAI>(), new object[] { Player.m_localPlayer });
        Assert.True(BaseAI.IsEnemy(hati, dverger));
        Do("wait 3");
        Assert.True(dverger.GetHealth() < 120f);
    }

    [Fact]
    public void J29_HatiStepsAsideUnderAFlyerOutOfReach()
    {
        Do("console companion dog", "wait 2", "press F6", "click Агрессия");
        Player.m_localPlayer.SetMaxHealth(200f);
        // The flyer starts right over Hati and is lifted 6 m, out of reach; after 2 seconds their
        // horizontal gap must exceed 2 m.
        Humanoid hati = Wolf(), squito = Make("Deathsquito", hati.transform.position.x, hati.transform.position.z);
        squito.m_flyHeight = 6f;
        squito.transform.position += Vector3.up * 6f;
        Do("wait 2");
        Vector3 gap = squito.transform.position - hati.transform.position; gap.y = 0f;
        Assert.False(squito.IsDead());
        Assert.True(gap.magnitude > 2f, "Hati stayed under the flyer: " + gap.magnitude);
    }

    [Fact]
    public void J30_HatiKeepsTheOwnersPeaksAndTwiceTheirHealth()
    {
        Do("console companion dog", "wait 2", "console companion status");
        AssertSaw("защита 0 · максимум здоровья 50");
        Humanoid hati = Wolf();
        Player me = Player.m_localPlayer;
        // Max health 60 is set while the bow and armour are equipped, then dropped to 25 and the
        // gear toggled again. The stored peaks must stay at 60 health, 11 damage and 6 armour.
        me.SetMaxHealth(60f);
        Do("console give Bow", "console give ArmorLeatherChest", "press Alpha1", "press Alpha2", "wait 2");
        me.SetMaxHealth(25f);
        Do("press Alpha1", "press Alpha2", "wait 2", "console companion status");
        Assert.Equal(60f, Zdo().GetFloat("aifriend.dog.ownerPeakHealth"));
        Assert.Equal(11f, Zdo().GetFloat("aifriend.dog.ownerPeakDamage"));
        Assert.Equal(6f, Zdo().GetFloat("aifriend.dog.ownerPeakArmor"));
        // Hati's 120 health and 12 armour are twice the owner's peak health of 60 and peak armour
        // of 6.
        Assert.Equal(120f, hati.GetMaxHealth());
        AssertSaw("Укус 14.9–18.2 · предел 24.2 · защита 12 · максимум здоровья 120");
    }
}
