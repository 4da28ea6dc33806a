/*
 * Checks the legacy Bjorn companion loaded from a saved world entry. It must follow and fight with
 * a club, ignore the owner's blow and speak when the owner is hurt. It is removed either from the
 * Hati panel while loaded or by dismissbjorn while unloaded, where a second dismiss finds nothing.
 */
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class BjornTests : HatiTest
{
    protected override string WorldText => "zdo AIFriend_Bjorn 6 34 6\n  Int64 aifriend.owner 1\n  Int32 aifriend.mode 1\n";

    /// <summary>
    /// Bjorn is the only character carrying CompanionCharacter; Find gives null when he isn't
    /// loaded, which the null checks rely on.
    /// </summary>
    static Humanoid Bjorn() => (Humanoid)Character.GetAllCharacters().Find(c => c.GetComponent<CompanionCharacter>() != null);

    [Fact]
    public void J38_LegacyBjornFollowsGuardsAndIsRemovedFromThePanel()
    {
        Do("console goto 20 0", "wait 6");
        Humanoid bjorn = Bjorn();
        Assert.True(Vector3.Distance(bjorn.transform.position, Player.m_localPlayer.transform.position) < 6f);
        Assert.Equal("Club", bjorn.GetCurrentWeapon().m_shared.m_name);
        Do("console give Club", "press Alpha1", "aim Бьёрн", "press Mouse0", "wait 1");
        AssertSaw("Эй, осторожнее. Я рядом с тобой.");
        // The owner's club swing must leave Bjorn at full health.
        Assert.Equal(bjorn.GetMaxHealth(), bjorn.GetHealth());
        Do("console hurt 20", "wait 2");
        AssertSaw("Ты ранен. Держись ближе, я прикрою.");
        Do("console companion dog", "wait 1", "press F6", "click Дом", "click Убрать старого Бьёрна из этого мира", "wait 1");
        Assert.Contains("Бьёрн убран из этого мира (1).", Screen());
        Assert.Null(Bjorn());
    }

    [Fact]
    public void J38_DismissBjornRemovesAnUnloadedEntryOnce()
    {
        // At x -200 the saved entry at 6 6 lies too far to be loaded, so the dismiss has to work
        // on the unloaded entry.
        Do("console goto -200 0", "wait 3");
        Assert.Null(Bjorn());
        Do("console companion dismissbjorn", "wait 1");
        AssertSaw("Бьёрн убран из этого мира (1).");
        Do("console companion dismissbjorn", "wait 1");
        AssertSaw("Бьёрн, принадлежащий тебе, не найден в этом мире.");
    }
}
