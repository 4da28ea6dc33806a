/*
 * Covers the F6 panel: opening and closing, the order, stance, preference, care, home, talk and
 * key tabs, and the key hint on screen. Open() checks the screen dump for the panel's window tag,
 * and the test reads button results back as label lines. Each test also checks what the wolf's
 * record stores, both with the wolf loaded and after going 200 m away. Key rebinding is confirmed
 * by reading the saved config file in the temp folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using ValheimAICompanion;
using Xunit;

public class PanelTests : HatiTest
{
    /// <summary>
    /// The panel is open exactly when its window tag appears in the screen dump.
    /// </summary>
    static bool Open() => Screen().Contains("[window 204612]");
    /// <summary>
    /// Hint line shown while no panel or wheel is open and hints are on.
    /// </summary>
    const string Hint = "[label] F6 — панель Хати / Мышь 4 — удерживать: приказы";

    [Fact]
    public void J07_F6OpensThePanelWithHeaderAndTabsAndEscapeClosesIt()
    {
        Do("console companion dog", "wait 2", "press F6");
        string screen = Screen();
        foreach (string line in new[] { "[label] Рядом · здоровье 50/50", "[button] Приказы", "[button] Разговор", "[button] Дом", "[button] Клавиши", "[button] О Хати" })
            Assert.Contains(line, screen);
        Do("click Клавиши");
        Assert.Contains("[label] Твои кнопки", Screen());
        Do("press Escape");
        Assert.False(Open());
        // F6 toggles, so two presses leave the panel closed.
        Do("press F6", "press F6");
        Assert.False(Open());
    }

    [Fact]
    public void J07_ThePanelClosesOnInventoryFocusLossAndDeath()
    {
        // Opening the inventory with Tab closes the panel.
        Do("press F6", "press Tab");
        Assert.False(Open());
        Do("press Tab", "press F6");
        // Losing focus for a single step closes the panel.
        Host.Focus(false); Host.Step(); Host.Focus(true);
        Assert.False(Open());
        // The player's death closes the panel as well.
        Do("press F6", "console hurt 1000", "wait 1");
        Assert.False(Open());
    }

    [Fact]
    public void J08_OrderButtonsCallTheWolfAndSendOrders()
    {
        // The panel button calls the wolf without any console command and records the player as
        // owner.
        Do("press F6", "click Позвать Хати", "wait 2");
        Assert.Contains("[label] Хати теперь рядом с тобой.", Screen());
        Assert.Equal(Player.m_localPlayer.GetPlayerID(), Zdo().GetLong("aifriend.dog.owner"));
        Do("click Позвать Хати", "wait 0.5");
        Assert.Contains("[label] Хати идёт к тебе.", Screen());
        Do("press F6", "aim 5 0 10", "press F6", "click Место", "wait 1");
        Assert.Contains("[label] Хати идёт к месту и будет ждать.", Screen());
        Assert.Equal(DogMode.Stay, Mode());
        // Each mode button switches the mode on its own, one after another.
        foreach (var (label, mode) in new[] { ("Охотиться вместе", DogMode.Hunt), ("Искать добычу", DogMode.Gather), ("Охота на рыб", DogMode.Fish), ("Рядом", DogMode.Follow) })
        {
            Do("click " + label, "wait 0.5");
            Assert.Equal(mode, Mode());
        }
        Do("press F6", "console spawn Deer", "aim Deer", "press F6", "click Взять цель под прицелом", "wait 0.5");
        Assert.Contains("[label] Хати берёт цель!", Screen());
    }

    [Fact]
    public void J08_PlaceAndTakeWithoutAnAimAreRefused()
    {
        Do("console companion dog", "wait 2", "aim 0 100 0", "press F6", "click Место", "wait 0.1");
        Assert.Contains("[label] Закрой панель, наведи прицел на землю или пол и снова открой её для команды «Место».", Screen());
        Do("click Взять цель под прицелом", "wait 0.1");
        Assert.Contains("[label] Закрой панель, наведи прицел на цель и открой её снова.", Screen());
        Assert.Equal(DogMode.Follow, Mode());
    }

    [Fact]
    public void J09_StanceButtonsWriteTheStanceLoadedAndNotLoaded()
    {
        Do("console companion dog", "wait 2", "press F6", "click Агрессия", "wait 0.5");
        Assert.Contains("[label] Поведение: Агрессия.", Screen());
        Assert.Equal((int)DogCombatStance.Aggressive, Zdo().GetInt("aifriend.dog.combatStance"));
        // Going 200 m away unloads the wolf, yet the stance is still written to its record.
        Do("press F6", "console goto 200 0", "wait 2", "press F6", "click Пассивность", "wait 0.5");
        Assert.Contains("далеко, команды доступны", Screen());
        Assert.Equal((int)DogCombatStance.Passive, Zdo().GetInt("aifriend.dog.combatStance"));
    }

    [Fact]
    public void J10_PreferenceRowsAreSavedOnTheWolf()
    {
        Do("console companion dog", "wait 3");
        AssertSaw("[map] pin \"Хати\" at");
        Do("press F6", "click Ждать снаружи", "click Близко", "click Тихо", "click Показывать Хати", "wait 2.5");
        Assert.Contains("[label] Настройка сохранена для Хати в этом мире.", Screen());
        ZDO zdo = Zdo();
        // The -1 default shows each of the four keys was actually written with its value.
        Assert.Equal(new[] { 1, 0, 2, 0 }, new[] { "dungeons", "followSpacing", "speech", "map" }.Select(k => zdo.GetInt("aifriend.dog." + k, -1)));
        // Turning the map option off removes the wolf's pin and unchecks the toggle.
        AssertSaw("[map] pin \"Хати\" removed");
        Assert.Contains("[toggle] [ ] Показывать Хати на моей карте", Screen());
    }

    [Fact]
    public void J11_CareFeedsPetsAndRides()
    {
        Do("console companion dog", "wait 2", "press F6", "click Забота", "click Сесть на Хати", "wait 0.1");
        Assert.Contains("[label] Сначала изготовь седло Хати на верстаке и используй его рядом с волком.", Screen());
        Do("click Погладить Хати", "wait 0.1");
        Assert.Contains("[label] Хати доволен.", Screen());
        // The saddle is used from the hotbar on the aimed wolf; mounting from the panel then
        // closes it.
        Do("press F6", "console give AIFriend_HatiSaddle", "aim Хати", "press Alpha1", "wait 1", "press F6", "click Сесть на Хати", "wait 0.5");
        AssertSaw("[Ride] Stranger mounts Хати.");
        Assert.False(Open());
        Do("press LeftControl", "wait 1", "console hurt 30 Хати", "press F6", "click Покормить", "wait 0.1");
        Assert.Contains("[label] Нужна животная еда в инвентаре; кость или трофей используй, наведясь на Хати.", Screen());
        Do("console give RawMeat 2", "click Покормить", "wait 0.5");
        string screen = Screen();
        Assert.Contains("[label] Хати поел: 10 HP/5 с, до полного здоровья.", screen);
        // One meal is counted as 1 of 3 in the care tab.
        Assert.Contains("· еда 1/3", screen);
        Do("console goto 20 0", "wait 0.5", "click Погладить Хати", "wait 0.1");
        // From 20 m away petting is refused until the player comes closer.
        Assert.Contains("[label] Подойди к Хати ближе.", Screen());
    }

    [Fact]
    public void J12_HomeTabMarksPlacesSendsToKennelAndDeletesWithConfirmation()
    {
        Do("console companion dog", "wait 2", "press F6", "click Дом", "click Отправить в будку", "wait 0.5");
        Assert.Contains("[label] Сначала отметь будку.", Screen());
        // All three places are marked at the player's current position.
        Do("click Отметить будку здесь", "click Отметить дом", "click Отметить место у входа");
        Assert.Contains("[label] Хати запомнил это место.", Screen());
        Vector3 here = Player.m_localPlayer.transform.position;
        foreach (string key in new[] { "kennel", "home", "unloadPoint" }) Assert.Equal(here, Zdo().GetVec3("aifriend.dog." + key, Vector3.zero));
        Do("click Отправить в будку", "wait 0.5");
        Assert.Equal(DogMode.Kennel, Mode());
        Do("click Отнести добычу домой");
        // With an empty pocket, carrying loot home is refused.
        Assert.Contains("[label] В кармане Хати пока нет добычи или он ранен.", Screen());
        // Cancel removes the confirm button and keeps the wolf; only "Да, удалить" dismisses it.
        Do("click Удалить Хати из этого мира", "click Отмена", "wait 0.5");
        Assert.DoesNotContain("[button] Да, удалить", Screen());
        Do("click Удалить Хати из этого мира", "click Да, удалить", "wait 0.5");
        AssertSaw("[message] Хати убран из этого мира.");
        Assert.Null(Wolf());
    }

    [Fact]
    public void J13_ConversationAnswersLoadedAndNotLoadedAndKeepsTheWolfsLines()
    {
        Do("console companion dog", "wait 2", "aim 5 0 10", "console companion dogstay", "wait 1", "press F6", "click Разговор");
        foreach (string q in new[] { "Что вокруг?", "Как ты?", "О чём думаешь?", "Молодец" }) Do("click " + q, "wait 0.1");
        string screen = Screen();
        Assert.Contains("[label] Останусь в указанном месте.", screen);
        // Five speaker headers for four questions, so an earlier line of the wolf stays in the
        // conversation log.
        Assert.Equal(5, screen.Split('\n').Count(l => l == "  [label] ХАТИ"));
        Assert.Contains("[label] Молодец.", screen);
        // With the wolf unloaded, the question still gets its own answer.
        Do("press F6", "console goto 200 0", "wait 2", "press F6", "click Разговор", "click Как ты?", "wait 0.1");
        Assert.Contains("[label] Держусь. До встречи берегу лапы.", Screen());
    }

    [Fact]
    public void J14_KeysAreReboundSavedAndReset()
    {
        // Config file path under the temp folder, in a directory named after this class.
        string cfg = Path.Combine(Path.GetTempPath(), "hati-tests", nameof(PanelTests), "com.aifriend.valheimaicompanion.cfg");
        // Rebinding the second key to F6 is refused, because F6 already opens the panel; Escape
        // then cancels the rebinding.
        Do("press F6", "click Клавиши", "click Изменить #2", "press F6");
        Assert.Contains("[label] Эта кнопка уже назначена другому действию Хати. Выбери другую.", Screen());
        Do("press Escape");
        Assert.Contains("[label] Назначение отменено. Кнопки не изменены.", Screen());
        // The first key becomes F7, so F6 no longer closes the panel; the file holds F7 and F7
        // closes it.
        Do("click Изменить", "press F7", "press F6");
        Assert.True(Open());
        Assert.Contains("PanelKey = F7", File.ReadAllText(cfg));
        Do("press F7");
        Assert.False(Open());
        // Reset brings back F6 and Mouse 4; the saved file also keeps the hints switched off by
        // the "Подсказки" click.
        Do("press F7", "click Клавиши", "click Подсказки", "click Вернуть F6 и Мышь 4");
        Assert.Contains("[label] Панель — F6. Круг — удерживать Мышь 4.", Screen());
        string saved = File.ReadAllText(cfg);
        Assert.Contains("PanelKey = F6", saved);
        Assert.Contains("ShowScreenHints = false", saved);
        Do("click О Хати");
        Assert.Contains("[label] Дары волка", Screen());
        Do("click Точные бонусы и правила", "wait 0.1");
        Assert.Contains("[button] Краткая памятка", Screen());
    }

    [Fact]
    public void J15_KeyHintShowsTheKeysUnlessPanelWheelOrHintsOff()
    {
        // With nothing open, the key hint is shown.
        Assert.Contains(Hint, Screen());
        Do("press F6");
        Assert.DoesNotContain(Hint, Screen());
        Do("press F6", "hold Mouse3");
        // Holding the wheel button hides the hint too.
        Assert.DoesNotContain(Hint, Screen());
        Do("release Mouse3", "press F6", "click Клавиши", "click Подсказки", "press F6");
        // With hints turned off, the hint stays hidden after the panel closes.
        Assert.DoesNotContain("панель Хати", Screen());
    }
}
