/*
 * Registers the mod with BepInEx. Awake applies the Harmony patches, hooks prefab and item
 * registration to Jotunn's vanilla-ready events, adds the console command, and attaches the
 * dialogue, network, lifecycle, order, menu and hint components to the plugin object. Once vanilla
 * creatures are available, a Wolf clone becomes the Hati prefab and a Dverger clone becomes the
 * Bjorn prefab. Calling Hati runs a coroutine: on a client it first asks the server through
 * CompanionDogNetwork whether the player owns a dog, then it scans the world's ZDOs and spawns a
 * dog only if none owned by the player turns up. Dismissing removes the loaded owned dog, or
 * removes owned Bjorn entries found by a similar ZDO scan, and pending flags stop each search from
 * running twice at once.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Utils;

namespace ValheimAICompanion
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInDependency(Jotunn.Main.ModGuid)] // Необходимая зависимость
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID names the Harmony instance, so UnpatchAll(ModGuid) in OnDestroy removes only the
        /// patches made under it.
        /// </summary>
        public const string ModGuid = "com.aifriend.valheimaicompanion";
        public const string ModName = "Valheim AI Companion";
        public const string ModVersion = "0.7.37";

        // Legacy full companion. It is registered only so an old world entry can be detected and removed.
        public const string PrefabName = "AIFriend_Bjorn";
        public const string DogPrefabName = "AIFriend_Hati"; // Prefab для Хати

        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points to this plugin, so other code
        /// reaches the running plugin through it.
        /// </summary>
        internal static Plugin Instance;
        
        private Harmony _harmony;
        /// <summary>
        /// Kept from Awake so OpenDogBackpack, IsDogDialogueOpen and DogSay can forward to it. Each
        /// of those does nothing, or returns false, while it is null.
        /// </summary>
        private CompanionDogDialogue _dogDialogue;
        /// <summary>
        /// Kept from Awake for GiveDogOrder and CancelDogOrder, which do nothing while it is null.
        /// </summary>
        private CompanionDogOrders _dogOrders;
        private bool _registered; // Статус регистрации full companion
        private bool _dogRegistered; // Статус регистрации dog companion
        /// <summary>
        /// True while DismissBjornAfterSearch runs. A second dismiss request is refused until the
        /// coroutine clears it, and it is also cleared when the coroutine quits early because the
        /// world or the local player changed.
        /// </summary>
        private bool _legacyDismissPending;
        /// <summary>
        /// True while SpawnDogAfterSearch runs. Every exit path of that coroutine resets it, and
        /// RequestDog refuses new calls while it is set.
        /// </summary>
        private bool _dogSpawnPending;

        internal void LogWarning(string message) => Logger.LogWarning(message);
        
        internal void OpenDogBackpack(CompanionDog dog) { if (_dogDialogue != null) _dogDialogue.OpenBackpack(dog); }
        internal bool IsDogDialogueOpen => _dogDialogue != null && _dogDialogue.IsOpen;
        internal void DogSay(CompanionDog dog, string speech) { if (_dogDialogue != null) _dogDialogue.SayEvent(dog, speech, false); }
        
        /// <summary>
        /// Forwards unchanged to the order component, with an optional point. The dog-call
        /// coroutine uses action 2 with no prey to bring an existing dog to the player.
        /// </summary>
        internal void GiveDogOrder(Player owner, int action, Character prey, System.Action<string> report, Vector3? point = null)
        {
            if (_dogOrders != null) _dogOrders.Issue(owner, action, prey, report, point);
        }
        
        internal void CancelDogOrder() { if (_dogOrders != null) _dogOrders.CancelPending(); }

        private void Awake()
        {
            Instance = this;
            // Reads the plugin's config before the Harmony patches and the components below are
            // created.
            HatiControls.Initialize(Config);
            _harmony = new Harmony(ModGuid);
            // PatchAll applies every Harmony patch class in this assembly under the ModGuid
            // instance.
            _harmony.PatchAll();
            
            // Both prefabs register from this event, because RegisterCompanion calls RegisterDog
            // first.
            CreatureManager.OnVanillaCreaturesAvailable += RegisterCompanion; // Регистрация full companion (legacy)
            ItemManager.OnVanillaItemsAvailable += HatiMount.RegisterItem;
            CommandManager.Instance.AddConsoleCommand(new CompanionCommand());
            
            // Инициализация компонентов
            _dogDialogue = gameObject.AddComponent<CompanionDogDialogue>();
            gameObject.AddComponent<CompanionDogNetwork>();
            gameObject.AddComponent<CompanionDogLifecycle>();
            _dogOrders = gameObject.AddComponent<CompanionDogOrders>();
            gameObject.AddComponent<CompanionDogRadialMenu>();
            gameObject.AddComponent<HatiMapMarker>();
            gameObject.AddComponent<HatiRideHint>();
            gameObject.AddComponent<HatiControlHint>();
            
            Logger.LogInfo("Hati loaded. Open the companion panel to call your wolf; console remains optional.");
        }
        
        private void OnDestroy()
        {
            // Mirrors the subscriptions in Awake. RegisterCompanion may already have removed
            // itself after success, and removing a handler that is not attached has no effect.
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterCompanion;
            ItemManager.OnVanillaItemsAvailable -= HatiMount.RegisterItem;
            _harmony?.UnpatchAll(ModGuid);
            if (Instance == this) Instance = null;
        }
        
        // Регистрация full companion (legacy, для совместимости со старыми мирами)
        private void RegisterCompanion()
        {
            // RegisterDog runs on every firing until it succeeds, even when the Dverger check
            // below fails, so the dog's registration does not depend on Bjorn's.
            RegisterDog(); // Также регистрируем dog при запуске full companion
            // Prevents a second Bjorn registration if the event fires again before the handler
            // unsubscribes.
            if (_registered) return;
            if (CreatureManager.Instance.GetCreaturePrefab("Dverger") == null)
            {
                Logger.LogError("Vanilla Dverger prefab was not found.");
                return;
            }

            var config = new CreatureConfig { Faction = Character.Faction.Players };
            var clone = new CustomCreature(PrefabName, "Dverger", config);
            var humanoid = clone.Prefab.GetComponent<Humanoid>();
            var ai = clone.Prefab.GetComponent<MonsterAI>();
            if (humanoid == null || ai == null) { Logger.LogError("Dverger clone is missing Humanoid or MonsterAI."); return; }
            // Empty arrays replace the Dverger's default and random weapons, armour, shields, sets
            // and items, so the clone spawns with none of them.
            humanoid.m_name = "Бьёрн"; humanoid.m_defaultItems = new GameObject[] { };
            humanoid.m_randomWeapon = new GameObject[] { }; humanoid.m_randomArmor = new GameObject[] { };
            humanoid.m_randomShield = new GameObject[] { }; humanoid.m_randomSets = new Humanoid.ItemSet[] { };
            humanoid.m_randomItems = new Humanoid.RandomItem[] { }; ai.m_minAttackInterval = 2f;
            // The clone's NpcTalk is switched off when present.
            var talk = clone.Prefab.GetComponent<NpcTalk>(); if (talk != null) talk.enabled = false;
            clone.Prefab.AddComponent<CompanionCharacter>();
            if (!CreatureManager.Instance.AddCreature(clone)) { Logger.LogError("Jotunn could not register the companion prefab."); return; }
            // Unsubscribes only after AddCreature succeeds. Every earlier return leaves the
            // handler attached, so a later firing of the event can try again.
            _registered = true; CreatureManager.OnVanillaCreaturesAvailable -= RegisterCompanion;
            Logger.LogInfo("Legacy Bjorn prefab registered for existing worlds.");
        }
        
        // Регистрация Хати (dog companion)
        private void RegisterDog()
        {
            // Unlike RegisterCompanion, this method never unsubscribes; the flag alone stops a
            // repeat registration.
            if (_dogRegistered) return;
            if (CreatureManager.Instance.GetCreaturePrefab("Wolf") == null)
            {
                Logger.LogError("Vanilla Wolf prefab was not found.");
                return;
            }

            var config = new CreatureConfig { Faction = Character.Faction.Players };
            var clone = new CustomCreature(DogPrefabName, "Wolf", config);
            var humanoid = clone.Prefab.GetComponent<Humanoid>();
            var ai = clone.Prefab.GetComponent<MonsterAI>();
            if (humanoid == null || ai == null) { Logger.LogError("Wolf clone is missing Humanoid or MonsterAI."); return; }
            
            humanoid.m_name = "Хати";
            humanoid.m_runSpeed = 14f; humanoid.m_swimSpeed = 4f; humanoid.m_speed = 8f; humanoid.m_walkSpeed = 3.2f;
            ai.m_minAttackInterval = 2f; ai.m_maxChaseDistance = 40f; ai.m_fleeIfLowHealth = 0f;
            HatiAppearance.MakeWhiteWolf(clone.Prefab);
            // If riding setup fails, the method returns before AddCreature and _dogRegistered
            // stays false, so RequestDog later reports that Hati is not registered.
            if (!HatiMount.ConfigurePrefab(clone.Prefab)) { Logger.LogError("Hati prefab registration stopped: riding setup failed."); return; }
            // Breeding and drops are disabled only when the Wolf prefab carries those components.
            var procreation = clone.Prefab.GetComponent<Procreation>(); if (procreation != null) procreation.enabled = false;
            var drop = clone.Prefab.GetComponent<CharacterDrop>(); if (drop != null) drop.SetDropsEnabled(false);
            // Adds a Talker only when the prefab lacks one, so no duplicate is created.
            if (clone.Prefab.GetComponent<Talker>() == null) clone.Prefab.AddComponent<Talker>();
            // Every spawned Hati instance carries each behaviour component attached here.
            clone.Prefab.AddComponent<CompanionDog>();
            clone.Prefab.AddComponent<HatiMistAura>();
            clone.Prefab.AddComponent<CompanionDogJump>();
            clone.Prefab.AddComponent<HatiCombatTuning>();
            clone.Prefab.AddComponent<CompanionDogCombat>();
            clone.Prefab.AddComponent<HatiAirDefense>();
            clone.Prefab.AddComponent<CompanionDogTravel>();
            clone.Prefab.AddComponent<HatiHabits>();
            clone.Prefab.AddComponent<HatiPersonality>();
            clone.Prefab.AddComponent<HatiPreyLoot>();
            if (!CreatureManager.Instance.AddCreature(clone)) { Logger.LogError("Jotunn could not register Hati prefab."); return; }
            _dogRegistered = true;
            Logger.LogInfo("Hati dog prefab registered.");
        }

        /// <summary>
        /// Scans all loaded characters and returns the first living one whose CompanionDog OwnerId
        /// equals the player's ID. It returns null for a null player, and a dog in an unloaded area
        /// is not found.
        /// </summary>
        internal CompanionDog FindOwnedDog(Player player)
        {
            if (player == null) return null;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i]; if (c == null || c.IsDead()) continue;
                CompanionDog dog = c.GetComponent<CompanionDog>();
                if (dog != null && dog.OwnerId == player.GetPlayerID()) return dog;
            }
            return null;
        }

        internal void RequestDismissDog(Player player, Action<string> report)
        {
            // Only a dog loaded near this client can be dismissed, because FindOwnedDog scans
            // loaded characters only.
            CompanionDog dog = FindOwnedDog(player);
            if (dog == null) { report("Хати не загружен рядом. Подойди к нему и повтори команду."); return; }
            ZNetView view = dog.GetComponent<ZNetView>();
            // Destroying the dog requires this client to own its network object.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNetScene.instance == null) { report("Не удалось убрать Хати: нет прав на его объект."); return; }
            // An unreadable backpack stops the dismissal before anything is dropped, so stored
            // items are not destroyed with the dog.
            if (dog.Backpack != null && !dog.Backpack.IsReadable) { report("Карман не удалось прочитать. Удаление Хати отменено, сохранённые вещи не изменены. Проверь журнал BepInEx."); return; }
            if (dog.Backpack != null && dog.Backpack.HasItems)
            {
                // Items are dropped one unit above the dog. If any remain afterwards, the dog is
                // kept and the player is asked to empty the pocket by hand.
                dog.Backpack.DropAll(dog.transform.position + Vector3.up);
                if (dog.Backpack.HasItems) { report("Сначала забери оставшиеся вещи из кармана Хати через E."); return; }
            }
            ZNetScene.instance.Destroy(dog.gameObject); report("Хати убран из этого мира. Его можно вернуть командой companion dog.");
        }

        internal void RequestDismissBjorn(Player player, Action<string> report)
        {
            if (player == null || ZDOMan.instance == null) { report("Сначала зайди в мир."); return; }
            if (_legacyDismissPending) { report("Уже ищу старого Бьёрна в этом мире."); return; }
            // Set before the coroutine starts; every path out of the coroutine clears it.
            _legacyDismissPending = true;
            report("Ищу Бьёрна, созданного этим модом...");
            StartCoroutine(DismissBjornAfterSearch(player, ZDOMan.instance, report));
        }

        private IEnumerator DismissBjornAfterSearch(Player player, ZDOMan world, Action<string> report)
        {
            List<ZDO> matches = new List<ZDO>();
            int index = 0;
            // Returns false while the search is unfinished, advancing index and filling matches a
            // portion at a time. The loop yields one frame between portions.
            while (!world.GetAllZDOsWithPrefabIterative(PrefabName, matches, ref index))
            {
                yield return null;
                // If the world instance was replaced or the local player changed during the wait,
                // the search ends without a report and releases the pending flag.
                if (ZDOMan.instance != world || Player.m_localPlayer != player) { _legacyDismissPending = false; yield break; }
            }
            int removed = 0, waiting = 0;
            for (int i = 0; i < matches.Count; i++)
            {
                ZDO zdo = matches[i];
                // Only entries whose owner key equals this player's ID are touched; an entry
                // without the key reads as 0.
                if (zdo == null || zdo.GetLong("aifriend.owner", 0L) != player.GetPlayerID()) continue;
                // Entries this client does not own are counted as waiting and left alone.
                if (!zdo.IsOwner()) { waiting++; continue; }
                ZNetView view = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
                // A loaded instance is destroyed through ZNetScene; an entry with no loaded
                // instance is destroyed directly as a ZDO.
                if (view != null) ZNetScene.instance.Destroy(view.gameObject); else world.DestroyZDO(zdo);
                removed++;
            }
            _legacyDismissPending = false;
            // Removal takes priority in the report. With 1 removed and 2 waiting, only the removal
            // count is reported.
            report(removed > 0 ? "Бьёрн убран из этого мира (" + removed + ")." : waiting > 0 ? "Бьёрн найден, но мир не дал право его удалить. Попробуй в одиночном мире или на хосте." : "Бьёрн, принадлежащий тебе, не найден в этом мире.");
        }
        /// <summary>
        /// Same scan as FindOwnedDog, but matches the owner of a CompanionCharacter.
        /// </summary>
        internal CompanionCharacter FindOwned(Player player)
        {
            if (player == null) return null;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i]; if (c == null || c.IsDead()) continue;
                CompanionCharacter comp = c.GetComponent<CompanionCharacter>();
                if (comp != null && comp.OwnerId == player.GetPlayerID()) return comp;
            }
            return null;
        }

        internal bool IsDogCallPending { get { return _dogSpawnPending; } }

        internal void RequestDog(Player player, Action<string> report)
        {
            // A null player passes these checks and is caught by the world check below.
            bool actionUnsafe = player != null && (player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || player.InCutscene() || player.IsAttached());
            if (actionUnsafe) { report("Позвать Хати можно после возрождения, вне телепортации и верховой езды."); return; }
            // Calling from indoors is refused. CanFinishDogCall repeats this check and the others
            // while the search runs.
            if (player != null && player.InInterior()) { report("Впервые вызови Хати снаружи. Уже существующему дай «Рядом»; в настройках подземелий выбери «Со мной»."); return; }
            if (_dogSpawnPending) { report("Уже проверяю, есть ли Хати в этом мире."); return; }
            if (player == null || ZDOMan.instance == null) { report("Сначала зайди в мир."); return; }
            // If RegisterDog never succeeded, there is no prefab to spawn.
            if (!_dogRegistered) { report("Хати ещё не зарегистрирован. Проверь журнал BepInEx."); return; }
            _dogSpawnPending = true;
            report("Ищу Хати в этом мире...");
            StartCoroutine(SpawnDogAfterSearch(player, report));
        }

        private bool TrySpawnDog(Player player, out string message)
        {
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(DogPrefabName);
            if (prefab == null) { message = "Prefab Хати не найден. Проверь журнал BepInEx."; return false; }
            // Spawns two units to the player's right and one unit up. For example, a player at
            // (0,0,0) facing +z puts the dog at (2,1,0).
            Vector3 spawnPoint = player.transform.position + player.transform.right * 2f + Vector3.up;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.identity);
            CompanionDog dog = instance.GetComponent<CompanionDog>();
            // If the instance lacks CompanionDog or Initialize fails, the instance is destroyed
            // again and failure is reported.
            if (dog == null || !dog.Initialize(player)) { message = "Хати появился, но его настройка не удалась."; Logger.LogError(message); ZNetScene.instance.Destroy(instance); return false; }
            message = "Хати теперь рядом с тобой."; return true;
        }

        private static bool CanFinishDogCall(Player player, ZDOMan world)
        {
            // Checked after each wait. The call is abandoned if the world object changed or
            // networking is gone, or if the local player is no longer this player, has died, or is
            // teleporting, in a cutscene, indoors or attached.
            return world != null && world == ZDOMan.instance && ZNet.instance != null && player != null && player == Player.m_localPlayer && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene() && !player.InInterior() && !player.IsAttached();
        }

        private IEnumerator SpawnDogAfterSearch(Player player, Action<string> report)
        {
            ZDOMan world = ZDOMan.instance;
            if (world == null || ZNet.instance == null) { _dogSpawnPending = false; yield break; }
            // A client first asks the server. The host or a dedicated server goes straight to its
            // own world scan.
            if (!ZNet.instance.IsServer())
            {
                CompanionDogNetwork.BeginLookup(player);
                // Resends the request every 0.25 s of real time until an answer arrives, for at
                // most 12 s, which is about 48 tries.
                float deadline = Time.realtimeSinceStartup + 12f;
                while (CanFinishDogCall(player, world) && !CompanionDogNetwork.LookupReceived(player) && Time.realtimeSinceStartup < deadline)
                {
                    CompanionDogNetwork.Request(player, null);
                    yield return new WaitForSeconds(0.25f);
                }
                // An abandoned call ends without any report.
                if (!CanFinishDogCall(player, world)) { _dogSpawnPending = false; yield break; }
                // Without a server answer no wolf is spawned, so a lost reply cannot create a
                // second dog.
                if (!CompanionDogNetwork.LookupReceived(player)) { report("Сервер не подтвердил поиск Хати. Новый волк не создан. Проверь версию мода на сервере."); _dogSpawnPending = false; yield break; }
                // An existing dog is summoned with order code 2 instead of spawning another. The
                // flag is cleared before the order is issued.
                if (CompanionDogNetwork.LookupHasDog(player)) { report("Хати уже существует. Зову его к тебе."); _dogSpawnPending = false; GiveDogOrder(player, 2, null, report); yield break; }
            }
            // The local ZDO scan runs even after the server reports no dog.
            List<ZDO> existing = new List<ZDO>();
            int index = 0;
            while (!world.GetAllZDOsWithPrefabIterative(DogPrefabName, existing, ref index))
            {
                yield return null;
                if (!CanFinishDogCall(player, world)) { _dogSpawnPending = false; yield break; }
            }
            // Covers a scan that finished without yielding, in which case no check ran inside the
            // loop.
            if (!CanFinishDogCall(player, world)) { _dogSpawnPending = false; yield break; }
            for (int i = 0; i < existing.Count; i++)
            {
                // The dog's owner key, aifriend.dog.owner, is separate from Bjorn's key. A match
                // ends the call with the same summon as the server path.
                if (existing[i] != null && existing[i].GetLong("aifriend.dog.owner", 0L) == player.GetPlayerID()) { report("Хати уже существует. Зову его к тебе."); _dogSpawnPending = false; GiveDogOrder(player, 2, null, report); yield break; }
            }
            // Success and failure both end by reporting the message and clearing the flag.
            TrySpawnDog(player, out string message);
            report(message); _dogSpawnPending = false;
        }
    }
}
