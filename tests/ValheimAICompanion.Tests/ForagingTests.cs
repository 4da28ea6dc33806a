// Hunting, gathering, fishing, the pocket and feeding (J24-J27), played as the example plays them.
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class ForagingTests : HatiTest
{
    /// <summary>
    /// Prefab names of everything in the wolf's backpack. The tests compare against these names
    /// ("RawMeat"), not the shown item names ("Boar meat").
    /// </summary>
    static string[] Pocket() => Dog().Backpack.Items.GetAllItems().Select(i => i.m_dropPrefab.name).ToArray();
    /// <summary>
    /// Gathers at most 128 colliders within r, because OverlapSphereNonAlloc fills only the array.
    /// Each collider maps to the ItemDrop on it or a parent, and Distinct counts a drop with
    /// several colliders once.
    /// </summary>
    static ItemDrop[] DropsNear(Vector3 at, float r) { var cs = new Collider[128]; int n = Physics.OverlapSphereNonAlloc(at, r, cs); return cs.Take(n).Select(c => c.GetComponentInParent<ItemDrop>()).Where(d => d != null).Distinct().ToArray(); }
    /// <summary>
    /// Counts pickables within 20 m of (0, 34, 0) that can no longer be picked, i.e. already
    /// harvested. Distinct runs before the null filter, so colliders without a Pickable collapse to
    /// one null that is then excluded.
    /// </summary>
    static int Picked() { var cs = new Collider[128]; int n = Physics.OverlapSphereNonAlloc(new Vector3(0f, 34f, 0f), 20f, cs); return cs.Take(n).Select(c => c.GetComponentInParent<Pickable>()).Distinct().Count(p => p != null && !p.CanBePicked()); }

    [Fact]
    public void J24_OrderedPreyIsChasedBittenAndLooted()
    {
        // Hunt mode, then a deer 25 m away (looking east, clear of the fence) taken with "Взять цель под прицелом".
        Do("console companion dog", "wait 2", "press F6", "click Охотиться вместе", "press Escape", "wait 4",
           "aim 30 35 0", "console spawn Deer 1 25", "wait 2", "aim Deer", "press F6", "click Взять цель под прицелом", "wait 0.1");
        // The target is taken at once, so the spoken line and the panel label are both expected
        // before any waiting.
        AssertSaw("[Хати says] Вижу цель. Беру след!");
        Assert.Contains("[label] Хати берёт цель!", Screen());
        Do("press Escape", "wait 6");
        AssertSaw("[Damage] Deer");
        AssertSaw("[Death] Deer died.");
        // A non-empty pocket shows the wolf also collected the deer's loot after the kill.
        Assert.NotEmpty(Pocket());
    }

    [Fact]
    public void J24_BowShotMarksPreyOnlyInHuntModeAndOrderNeedsAnAim()
    {
        Do("console companion dog", "wait 2", "console give Bow", "press Alpha1", "aim 30 35 0", "console spawn Deer 1 20", "wait 2", "aim Deer", "press Mouse0", "wait 1");
        AssertSaw("[Damage] Deer");
        // The bow hit lands but marks no prey, because the wolf is still in Follow mode.
        Assert.False(Saw("След взят."), "a shot outside Hunt mode marked prey");
        // A fresh deer is spawned after switching to Hunt, so the second shot is the one that must
        // mark prey.
        Do("press F6", "click Охотиться вместе", "press Escape", "wait 4", "console spawn Deer 1 20", "wait 2", "aim Deer", "press Mouse0", "wait 0.5");
        AssertSaw("[Хати says] След взят.");
        // Aiming at empty air at (0, 80, 0) leaves no target, so the take order is refused with
        // the close-aim-reopen hint.
        Do("wait 4", "aim 0 80 0", "press F6", "click Взять цель под прицелом", "wait 0.1");
        Assert.Contains("Закрой панель, наведи прицел на цель и открой её снова.", Screen());
    }

    [Fact]
    public void J25_GathersBerriesAndDivesForFish()
    {
        Do("console companion dog", "wait 2", "press F6", "click Искать добычу", "press Escape", "wait 10");
        Assert.Contains("Raspberry", Pocket());
        Assert.True(Picked() > 0);
        // The fishing half runs at a second spot, and its check needs FishRaw added to the berries
        // already pocketed.
        Do("console goto 98 0", "press F6", "click Охота на рыб", "press Escape", "wait 12");
        Assert.Contains("FishRaw", Pocket());
    }

    [Fact]
    public void J25_NoFishInReachIsSaid()
    {
        // The first notice falls within the 4 s after the mode line, so the one heard is 20 s later.
        Do("console companion dog", "wait 2", "press F6", "click Охота на рыб", "press Escape", "wait 21");
        AssertSaw("Не вижу доступной рыбы рядом.");
        Assert.Empty(Pocket());
    }

    [Fact]
    public void J26_EOpensThePocketAndTakeAllMovesItToThePlayer()
    {
        // Meat spawned 6 m ahead is picked up in Hunt mode and becomes the pocket's only item.
        Do("console companion dog", "wait 2", "press F6", "click Охотиться вместе", "press Escape", "aim 30 35 0", "console spawn RawMeat 1 6", "wait 5");
        Assert.Equal(new[] { "RawMeat" }, Pocket());
        // After Follow the player walks toward the wolf for 0.9 s to come within reach of E, then
        // aims again because walking moved the view.
        Do("console companion dogfollow", "wait 3", "aim Хати", "hold W", "wait 0.9", "release W", "aim Хати", "press E");
        string pocket = Screen();
        Assert.Contains("[label] Карман Хати", pocket);
        Assert.Contains("[label] Boar meat × 1", pocket);
        Do("click Забрать всё себе", "wait 0.1");
        Assert.Contains("[label] Предметы переложены тебе.", Screen());
        Assert.Empty(Pocket());
        Assert.True(Player.m_localPlayer.GetInventory().HaveItem("Boar meat"));
    }

    [Fact]
    public void J26_FullPocketIsCarriedToTheUnloadPointAndDismissalDropsThePocket()
    {
        // A full pocket (15 saddles gathered in Hunt mode, 150 weight) is carried to the unload point marked at the spawn.
        Do("console companion dog", "wait 2", "press F6", "click Охотиться вместе", "click Дом", "click Отметить место у входа", "press Escape",
           "console goto 30 0", "console spawn SaddleLox 8", "console spawn SaddleLox 7 6", "wait 40");
        Assert.Empty(Pocket());
        // All 15 saddles lie within 3 m of (0, 34, 0), the spot marked as unload point, and the
        // pocket is empty.
        Assert.Equal(15, DropsNear(new Vector3(0f, 34f, 0f), 3f).Count(d => d.name.StartsWith("SaddleLox")));
        // Dismissal drops what the pocket holds 1 m above the wolf.
        Do("console spawn RawMeat 1 6", "wait 5");
        Assert.Equal(new[] { "RawMeat" }, Pocket());
        Vector3 at = Wolf().transform.position;
        Do("console companion dismissdog", "wait 1");
        // The meat is looked for within 3 m of the wolf's position just before dismissal.
        Assert.Contains(DropsNear(at, 3f), d => d.name.StartsWith("RawMeat"));
    }

    [Fact]
    public void J26_SerpentLootAtSeaIsFetched()
    {
        Do("console goto sea", "console companion dog", "wait 3", "console spawn Serpent 1 20", "console hurt 500 Serpent", "wait 8");
        // The serpent spawned 20 m out is killed with 500 damage; its meat must reach the pocket
        // within 8 s.
        Assert.Contains("SerpentMeat", Pocket());
    }

    [Fact]
    public void J27_FeedingFromThePanelAndTheHotbarHeals()
    {
        Do("console companion dog", "wait 2", "console hurt 30 Хати", "console give RawMeat 3", "press F6", "click Забота и верховая езда",
           "click Покормить мясом или рыбой", "wait 0.1");
        // Panel feeding starts regeneration at 10 HP per 5 s and reports it. The heal line is
        // checked next.
        Assert.Contains("[label] Хати поел: 10 HP/5 с, до полного здоровья.", Screen());
        AssertSaw("[Heal] Хати +10");
        Do("press Escape", "aim Хати", "press Alpha1");
        AssertSaw("Хати поел и полностью восстановился.");
        // Feeding from the hotbar while aiming at the wolf brings it to full, 50 HP.
        Assert.Equal(50f, Wolf().GetHealth());
    }

    [Fact]
    public void J27_FullHealthFullRegenerationAndNonAnimalFoodAreRefused()
    {
        Do("console companion dog", "wait 2", "console give Raspberry 5", "press F6", "click Забота и верховая езда", "click Покормить мясом или рыбой", "wait 0.1");
        // At full health feeding is refused and nothing is eaten.
        Assert.Contains("[label] Хати здоров; еда не потрачена.", Screen());
        Do("console hurt 49 Хати", "click Покормить мясом или рыбой", "wait 0.1");
        Assert.Contains("[label] Нужна животная еда в инвентаре; кость или трофей используй, наведясь на Хати.", Screen());
        // A raspberry used from the hotbar while aiming at the wolf is the player's own snack.
        Do("press Escape", "aim Хати", "press Alpha1");
        AssertSaw("Ate Raspberries");
        Assert.Equal(1f, Wolf().GetHealth());
        // Two feeds at 1 HP, 30 damage, then two more; the last answer reports the strongest
        // regeneration, 30 HP per 4 s, already running and no food spent.
        Do("console give RawMeat 5", "press F6", "click Покормить мясом или рыбой", "click Покормить мясом или рыбой", "console hurt 30 Хати",
           "click Покормить мясом или рыбой", "wait 0.1", "click Покормить мясом или рыбой", "wait 0.1");
        Assert.Contains("[label] Уже действует максимальная регенерация: 30 HP/4 с; еда не потрачена.", Screen());
    }
}
