/*
 * Covers the downed wolf, its revival with meat, its return home at dawn, the recall after the
 * owner respawns, and riding with the saddle. DownTheWolf downs the wolf by spawning a Lox beside
 * it. Until then polls the condition between half-second waits, so later checks only start once
 * the wolf is actually downed. Riding checks read the Sadle on the wolf's Tameable and compare the
 * wolf's speeds and stamina against the player's own values.
 */
using System;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class DownedRidingTests : HatiTest
{
    static Sadle Saddle() => Wolf().GetComponent<Tameable>().m_saddle;
    static Player Me => Player.m_localPlayer;

    // Lets the game run until the condition holds (at most the given seconds).
    static void Until(Func<bool> done, float seconds)
    {
        // The condition is checked before every step, so a 25 s limit allows at most 50 waits; the
        // final assert fails with the limit in its message if it is still false.
        for (float t = 0f; t < seconds && !done(); t += 0.5f) Do("wait 0.5");
        Assert.True(done(), "Not reached in " + seconds + " s.");
    }

    // A Lox spawned beside the wolf (the player turned toward it) takes it down.
    static void DownTheWolf() { Do("aim Хати", "wait 1", "console spawn Lox"); Until(() => Dog().IsDowned, 25f); }

    [Fact]
    public void J31_DownedWolfIsHeldAndRevivedWithMeat()
    {
        Do("console companion dog", "wait 2");
        DownTheWolf();
        AssertSaw("Хати ранен.");
        Vector3 at = Wolf().transform.position;
        Do("wait 3");
        // While downed the wolf stays at exactly 1 HP and moves less than 0.1 m over 3 s.
        Assert.True(Dog().IsDowned && Wolf().GetHealth() == 1f && Vector3.Distance(at, Wolf().transform.position) < 0.1f);
        Assert.Contains("При смерти", Screen());
        Do("aim Хати", "press E");
        // Pressing E without animal food is refused and the wolf stays downed.
        AssertSaw("Нужна животная еда в инвентаре");
        Assert.True(Dog().IsDowned);
        Do("console give RawMeat 2");
        // The count is taken after the two meats are given, so items - 1 shows that revival used
        // exactly one piece.
        int items = Me.GetInventory().NrOfItemsIncludingStacks();
        Do("press E");
        AssertSaw("Хати поднялся и снова дышит спокойно.");
        Assert.Equal(DogLifeState.Alive, Dog().LifeState);
        Assert.Equal(17.5f, Wolf().GetHealth());
        Assert.Equal(items - 1, Me.GetInventory().NrOfItemsIncludingStacks());
    }

    [Fact]
    public void J31_UnrevivedLoadedWolfComesHomeAtDawn()
    {
        Do("console companion dog", "wait 2");
        DownTheWolf();
        // Going 30 m away leaves the wolf loaded; the next test goes 130 m and sees Wolf() null,
        // so the two tests cover dawn recovery for a loaded and an unloaded wolf.
        Do("console goto 0 -30", "console time dawn", "wait 3");
        AssertSaw("Хати вернулся домой.");
        Assert.Equal(DogLifeState.Alive, Dog().LifeState);
        Assert.True(Vector3.Distance(Wolf().transform.position, Me.transform.position) < 3f);
    }

    [Fact]
    public void J31_UnrevivedWolfFarAwayComesHomeAtDawn()
    {
        Do("console companion dog", "wait 2");
        DownTheWolf();
        Do("console goto 0 -130", "wait 1");
        Assert.True(Wolf() == null);
        Do("console time dawn", "wait 3");
        AssertSaw("Хати вернулся домой.");
        Assert.Equal(DogLifeState.Alive, Dog().LifeState);
        Assert.True(Vector3.Distance(Wolf().transform.position, Me.transform.position) < 5f);
    }

    [Fact]
    public void J32_WolfIsRecalledAfterTheOwnerRespawns()
    {
        // The stay point is set near where the player went, so the recall after death has to undo
        // Stay.
        Do("console companion dog", "console goto 0 -40", "wait 8", "aim 0 34 -44", "console companion dogstay", "wait 2");
        Assert.Equal(DogMode.Stay, Mode());
        Do("console hurt 100");
        Player dead = Me;
        // Me changes to the respawned player object; either greeting line counts. Both must hold
        // within 15 s.
        Until(() => Me != dead && (Saw("Наконец-то твой запах") || Saw("Живой. Ну и хорошо")), 15f);
        Assert.True(Vector3.Distance(Wolf().transform.position, Me.transform.position) < 15f);
        Assert.Equal(DogMode.Follow, Mode());
    }

    [Fact]
    public void J33_SaddleRideJumpAndCrouchToDismount()
    {
        // Alpha1 uses hotbar slot 1, the given saddle, on the aimed wolf; LeftShift+E then mounts.
        Do("console companion dog", "wait 2", "console give AIFriend_HatiSaddle", "aim Хати", "press Alpha1", "press LeftShift+E", "wait 1");
        AssertSaw("Садимся на Хати.");
        Assert.True(Me.IsAttached());
        Assert.Contains("Space — прыжок   ·   LeftControl — слезть", Screen());
        Humanoid wolf = Wolf();
        // While ridden, walk and run speed and saddle stamina are each twice the player's own
        // values.
        Assert.Equal(2f * Me.m_speed, wolf.m_speed);
        Assert.Equal(2f * Me.m_runSpeed, wolf.m_runSpeed);
        Assert.Equal(2f * Me.GetMaxStamina(), Saddle().GetMaxStamina());
        float x = wolf.transform.position.x;
        Do("hold W", "wait 2", "release W", "wait 1");
        Assert.True(wolf.transform.position.x > x + 10f);
        float stamina = Saddle().GetStamina();
        Do("press Space");
        float jumped = Saddle().GetStamina();
        // One jump costs between 8 and 10 stamina.
        Assert.InRange(jumped, stamina - 10f, stamina - 8f);
        Do("press Space");
        // A second Space right after the first spends nothing, so stamina is no lower than after
        // the first jump.
        Assert.True(Saddle().GetStamina() >= jumped);
        Do("wait 1", "press LeftControl", "wait 1");
        Assert.False(Me.IsAttached());
        // Dismounting puts the wolf back in Follow and removes the ride hint.
        Assert.Equal(DogMode.Follow, Mode());
        Assert.DoesNotContain("LeftControl — слезть", Screen());
    }

    [Fact]
    public void J33_PanelRideSwimsWithoutStaminaAndNeverDrowns()
    {
        Do("console companion dog", "wait 2", "console give AIFriend_HatiSaddle", "aim Хати", "press Alpha1");
        Do("press F6", "click Забота и верховая езда", "click Сесть на Хати", "wait 1");
        Assert.True(Me.IsAttached());
        Assert.DoesNotContain("[window", Screen());
        Do("hold W", "hold LeftShift");
        // Holding W and LeftShift rides on until the wolf swims, for at most 15 s.
        Until(() => Wolf().IsSwimming(), 15f);
        Do("wait 1");
        float stamina = Saddle().GetStamina();
        Do("wait 1");
        // Swimming while ridden leaves saddle stamina unchanged over a full second.
        Assert.Equal(stamina, Saddle().GetStamina());
        // Stamina is forced to 0 directly on the record; after 3 s the wolf still swims with the
        // rider on and keeps full health.
        Wolf().GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_stamina, 0f);
        Do("wait 3");
        Assert.True(Wolf().IsSwimming() && Me.IsAttached());
        Assert.Equal(Wolf().GetMaxHealth(), Wolf().GetHealth());
    }

    [Fact]
    public void J33_RideAndSaddleRefusals()
    {
        Do("console companion dog", "wait 2", "aim Хати", "press LeftShift+E");
        AssertSaw("Сначала изготовь седло Хати на верстаке");
        AssertSaw("[Хати says] Сначала седло.");
        // A second saddle is given after the first is used, so slot 1 holds one again for the
        // refusal on the downed wolf.
        Do("console give AIFriend_HatiSaddle", "press Alpha1", "console give AIFriend_HatiSaddle");
        DownTheWolf();
        Do("aim Хати", "press Alpha1");
        AssertSaw("Седло можно надеть на своего здорового Хати рядом, снаружи подземелья.");
        Do("press F6", "click Забота и верховая езда", "click Сесть на Хати");
        Assert.Contains("Подойди к своему Хати снаружи, когда он здоров", Screen());
        // In a dungeon the ride button answers that the wolf walks, and the player stays
        // unmounted.
        Do("console goto dungeon", "click Сесть на Хати");
        Assert.Contains("В подземелье Хати идёт пешком.", Screen());
        Assert.False(Me.IsAttached());
    }
}
