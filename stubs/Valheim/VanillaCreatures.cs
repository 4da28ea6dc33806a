// Stand-in for the game's vanilla creature and item prefabs the mod looks up by name: Wolf, Lox with its saddle, Dverger, Deer, Greydwarf, Deathsquito, Serpent, the boss Eikthyr, the fiery Surtling, the Player, their weapons and drops, foods, the door key, saddle materials, status effects and sounds (written from the mod's calls).
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

// A sound or visual effect: says what it is once, then goes.
public partial class ZSFX : MonoBehaviour
{
    public string m_text = "";
    /// <summary>
    /// The game's ZSFX plays audio clips, while this stub only prints its text and destroys its
    /// object on the first Start.
    /// </summary>
    void Start() { Host.Print("[sound] " + m_text); Destroy(gameObject); }
}

public static partial class VanillaCreatures
{
    static GameObject s_container;

    static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    static GameObject Prefab(string name, string layer)
    {
        var go = Child(s_container, name, Vector3.zero);
        go.layer = LayerMask.NameToLayer(layer);
        return go;
    }

    static Texture2D Solid(string name, Color color, int size = 8)
    {
        var tex = new Texture2D(size, size) { name = name };
        for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) tex.SetPixel(x, y, color);
        return tex;
    }

    static ItemDrop Item(string name, string display, ItemType type, int stack = 50, float weight = 1f, float food = 0f)
    {
        GameObject go = Prefab(name, "item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>().radius = 0.3f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = display, m_itemType = type, m_maxStackSize = stack, m_weight = weight, m_food = food };
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance.m_items.Add(go);
        ZNetScene.instance.AddPrefab(go);
        return drop;
    }

    static ItemDrop Weapon(string name, string display, ItemType type, Skills.SkillType skill, float range, float slash = 0f, float blunt = 0f, float pierce = 0f)
    {
        ItemDrop drop = Item(name, display, type, 1, 2f);
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_skillType = skill; s.m_attackRange = range;
        s.m_damages.m_slash = slash; s.m_damages.m_blunt = blunt; s.m_damages.m_pierce = pierce;
        return drop;
    }

    static GameObject Sound(string name, string text)
    {
        GameObject go = Prefab(name, "Default");
        go.AddComponent<ZSFX>().m_text = text;
        ZNetScene.instance.AddPrefab(go);
        return go;
    }

    static EffectList Effect(GameObject prefab) => new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab } } };

    static CharacterDrop.Drop Drop(ItemDrop item, int min, int max, float chance = 1f) => new CharacterDrop.Drop { m_prefab = item.gameObject, m_amountMin = min, m_amountMax = max, m_chance = chance };

    // A creature's body: a capsule on the character layer, a rigidbody, a furred renderer and a head.
    static T Creature<T>(string name, string display, Character.Faction faction, float health, float radius, float height, Color fur) where T : Humanoid
    {
        GameObject go = Prefab(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation;
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = radius; capsule.height = height; capsule.center = new Vector3(0f, height * 0.5f, 0f);
        GameObject visual = Child(go, "Visual", Vector3.zero);
        visual.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { new Material { name = name + "_mat", mainTexture = Solid(name + "_fur", fur) } };
        T c = go.AddComponent<T>();
        c.m_name = display; c.m_faction = faction; c.m_health = health;
        c.m_head = Child(go, "Head", new Vector3(0f, height * 0.85f, radius)).transform;
        ZNetScene.instance.AddPrefab(go);
        return c;
    }

    // The wolf's animated model: its skeleton (legs, neck and head below CG) and an idle clip whose first frame is the rest pose.
    static void Skeleton(GameObject wolf)
    {
        Transform model = Child(wolf, "WolfSmooth", Vector3.zero).transform;
        foreach (string path in new[] { "CG/Pelvis/Spine/L Thigh/L Calf/L HorseLink/L Foot", "CG/Pelvis/Spine/R Thigh/R Calf/R HorseLink/R Foot", "CG/Pelvis/Spine/Spine1/Spine2/Neck/Head",
            "CG/Pelvis/Spine/Spine1/Spine2/Neck/L Clavicle/L UpperArm/L Forearm/L Hand", "CG/Pelvis/Spine/Spine1/Spine2/Neck/R Clavicle/R UpperArm/R Forearm/R Hand" })
        {
            Transform t = model;
            foreach (string bone in path.Split('/'))
                t = t.Find(bone) ?? Child(t.gameObject, bone, bone == "CG" ? new Vector3(0f, 0.7f, 0f) : bone.EndsWith("Thigh") || bone.EndsWith("Clavicle")
                    ? new Vector3(bone[0] == 'L' ? -0.15f : 0.15f, 0f, 0f) : bone[1] == ' ' ? new Vector3(0f, -0.15f, 0f) : new Vector3(0f, 0f, 0.15f)).transform;
        }
        var idle = new AnimationClip { name = "C_Idle01" };
        foreach (Transform bone in model.GetComponentsInChildren<Transform>())
        {
            string path = bone.name;
            for (Transform up = bone.parent; up != model && bone != model; up = up.parent) path = up.name + "/" + path;
            if (bone != model) idle.firstFrame.Add((path, bone.localPosition, bone.localRotation));
        }
        model.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { idle } };
    }

    static StatusEffect Effect(StatusEffect se, string name, float ttl)
    {
        se.name = name; se.m_name = name; se.m_ttl = ttl;
        ObjectDB.instance.m_StatusEffects.Add(se);
        return se;
    }

    // Puts the vanilla creatures into ZNetScene and the items and status effects into ObjectDB (all kept under an inactive container).
    public static void Register()
    {
        s_container = new GameObject("CreaturePrefabs");
        s_container.SetActive(false);
        if (Pathfinding.instance == null) new GameObject("_Pathfinding").AddComponent<Pathfinding>();

        ItemDrop rawMeat = Item("RawMeat", "Boar meat", ItemType.Material, 20);
        Item("CookedMeat", "Cooked meat", ItemType.Consumable, 20, 1f, 30f);
        ItemDrop fish = Item("FishRaw", "Raw fish", ItemType.Material, 20);
        fish.m_itemData.m_shared.m_food = 0f;
        Item("FishCooked", "Cooked fish", ItemType.Consumable, 20, 1f, 45f);
        Item("Raspberry", "Raspberries", ItemType.Consumable, 50, 0.1f, 7f);
        Item("Mushroom", "Mushroom", ItemType.Consumable, 50, 0.1f, 15f);
        ItemDrop deerHide = Item("DeerHide", "Deer hide", ItemType.Material);
        ItemDrop scraps = Item("LeatherScraps", "Leather scraps", ItemType.Material);
        ItemDrop bones = Item("BoneFragments", "Bone fragments", ItemType.Material);
        ItemDrop resin = Item("Resin", "Resin", ItemType.Material, 100, 0.3f);
        ItemDrop pelt = Item("WolfPelt", "Wolf pelt", ItemType.Material);
        ItemDrop fang = Item("WolfFang", "Fang", ItemType.Material);
        ItemDrop serpentMeat = Item("SerpentMeat", "Serpent meat", ItemType.Material, 20);
        ItemDrop scale = Item("SerpentScale", "Serpent scale", ItemType.Material);
        ItemDrop trophyWolf = Item("TrophyWolf", "Wolf trophy", ItemType.Trophy, 20, 1f);
        trophyWolf.m_itemData.m_shared.m_icons = new[] { Sprite.Create(Solid("TrophyWolf", new Color(0.8f, 0.8f, 0.85f), 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f)) };
        ItemDrop trophyDeer = Item("TrophyDeer", "Deer trophy", ItemType.Trophy, 20);
        ItemDrop trophyGreydwarf = Item("TrophyGreydwarf", "Greydwarf trophy", ItemType.Trophy, 20);
        ItemDrop trophySerpent = Item("TrophySerpent", "Serpent trophy", ItemType.Trophy, 20);
        ItemDrop saddle = Item("SaddleLox", "Lox saddle", ItemType.Material, 1, 10f);
        Item("DoorKey", "Door key", ItemType.Material, 1, 0.1f);
        ItemDrop club = Weapon("Club", "Club", ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 2f, blunt: 12f);
        Weapon("Bow", "Crude bow", ItemType.Bow, Skills.SkillType.Bows, 50f, pierce: 22f).m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        Weapon("Hammer", "Hammer", ItemType.Tool, Skills.SkillType.None, 1.5f, blunt: 1f).m_itemData.m_shared.m_buildPieces = new PieceTable { name = "_HammerPieceTable" };
        Item("ArrowWood", "Wood arrow", ItemType.Ammo, 100, 0.1f).m_itemData.m_shared.m_ammoType = "$ammo_arrows";
        Item("ArmorLeatherChest", "Leather tunic", ItemType.Chest, 1, 5f).m_itemData.m_shared.m_armor = 6f;
        ItemDrop[] wolfBites = { Weapon("Wolf_Attack1", "Bite", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.5f, slash: 20f),
            Weapon("Wolf_Attack2", "Bite", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.5f, slash: 25f),
            Weapon("Wolf_Attack3", "Lunge", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 2f, slash: 15f) };
        ItemDrop greydwarfHit = Weapon("Greydwarf_attack", "Swipe", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.5f, slash: 8f);
        ItemDrop sting = Weapon("Deathsquito_sting", "Sting", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.5f, pierce: 30f);
        ItemDrop serpentBite = Weapon("Serpent_bite", "Bite", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 3f, slash: 50f);
        ItemDrop loxBite = Weapon("Lox_Bite", "Bite", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 2.5f, blunt: 40f);
        ItemDrop antlers = Weapon("Eikthyr_antler", "Antlers", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 2.5f, pierce: 15f);
        ItemDrop flame = Weapon("Surtling_fire", "Flame", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 1.5f, blunt: 2f);
        flame.m_itemData.m_shared.m_damages.m_fire = 10f;

        foreach (string dot in new[] { "Burning", "Poison", "Frost", "Lightning", "Spirit" }) Effect(new SE_Stats(), dot, 4f);
        Effect(new SE_Stats { m_speedModifier = -0.15f }, "Smoked", 10f);
        Effect(new SE_Stats { m_speedModifier = -0.1f }, "Wet", 60f);
        GameObject ball = Prefab("demister_ball", "effect");
        ball.AddComponent<ParticleSystemForceField>().endRange = 6f;
        ball.AddComponent<Demister>();
        ((SE_Demister)Effect(new SE_Demister(), "Demister", 0f)).m_ballPrefab = ball;

        GameObject howl = Sound("sfx_wolf_howl", "a wolf howls"), growl = Sound("sfx_wolf_growl", "a wolf growls");
        GameObject wolfIdle = Sound("sfx_wolf_idle", "a wolf huffs"), pet = Sound("fx_pet", "a happy creature purrs");

        Humanoid wolf = Creature<Humanoid>("Wolf", "Wolf", Character.Faction.MountainMonsters, 80f, 0.5f, 1.2f, new Color(0.45f, 0.45f, 0.5f));
        wolf.m_speed = 6f; wolf.m_runSpeed = 10f; wolf.m_walkSpeed = 2f; wolf.m_swimSpeed = 3f; wolf.m_swimDepth = 0.9f;
        wolf.m_defaultItems = new[] { wolfBites[0].gameObject, wolfBites[1].gameObject, wolfBites[2].gameObject };
        MonsterAI wolfAI = wolf.gameObject.AddComponent<MonsterAI>();
        wolfAI.m_pathAgentType = Pathfinding.AgentType.Wolf; wolfAI.m_idleSound = Effect(wolfIdle);
        wolf.gameObject.AddComponent<Tameable>().m_petEffect = Effect(pet);
        wolf.gameObject.AddComponent<Procreation>();
        wolf.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(new[] { Drop(pelt, 1, 2), Drop(fang, 0, 1), Drop(trophyWolf, 1, 1, 0.1f) });
        Skeleton(wolf.gameObject);

        Humanoid lox = Creature<Humanoid>("Lox", "Lox", Character.Faction.PlainsMonsters, 1000f, 1.5f, 3f, new Color(0.4f, 0.3f, 0.2f));
        lox.m_speed = 3f; lox.m_runSpeed = 7f; lox.m_swimSpeed = 2f; lox.m_swimDepth = 2f;
        lox.m_defaultItems = new[] { loxBite.gameObject };
        lox.gameObject.AddComponent<MonsterAI>().m_pathAgentType = Pathfinding.AgentType.HumanoidBig;
        GameObject loxSaddle = Child(lox.gameObject, "saddle", new Vector3(0f, 2.8f, 0f));
        loxSaddle.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material { name = "saddle_mat", mainTexture = Solid("saddle_leather", new Color(0.5f, 0.3f, 0.1f)) } };
        loxSaddle.AddComponent<BoxCollider>().size = new Vector3(1.5f, 0.4f, 1.5f);
        Sadle loxSadle = loxSaddle.AddComponent<Sadle>();
        loxSadle.m_attachPoint = Child(loxSaddle, "attach", new Vector3(0f, 0.4f, 0f)).transform;
        loxSadle.m_detachOffset = new Vector3(0f, 0.5f, -2f);
        loxSaddle.SetActive(false);
        Tameable loxTame = lox.gameObject.AddComponent<Tameable>();
        loxTame.m_saddle = loxSadle; loxTame.m_saddleItem = saddle; loxTame.m_petEffect = Effect(pet);
        lox.gameObject.AddComponent<CharacterDrop>().m_drops.Add(Drop(rawMeat, 4, 6));

        Humanoid dverger = Creature<Humanoid>("Dverger", "Dvergr", Character.Faction.Dverger, 120f, 0.4f, 1.4f, new Color(0.6f, 0.4f, 0.3f));
        dverger.m_randomWeapon = new[] { club.gameObject };
        dverger.gameObject.AddComponent<MonsterAI>();
        dverger.gameObject.AddComponent<Talker>();
        dverger.gameObject.AddComponent<NpcTalk>().m_randomGreets = new[] { "Greetings, traveller.", "Mind the ore, friend." };

        Humanoid deer = Creature<Humanoid>("Deer", "Deer", Character.Faction.AnimalsVeg, 10f, 0.4f, 1.4f, new Color(0.6f, 0.45f, 0.3f));
        deer.m_speed = 5f; deer.m_runSpeed = 9f;
        MonsterAI deerAI = deer.gameObject.AddComponent<MonsterAI>();
        deerAI.m_fleeIfLowHealth = 1.01f; deerAI.m_viewRange = 25f;
        deer.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(new[] { Drop(rawMeat, 1, 2), Drop(deerHide, 1, 2), Drop(trophyDeer, 1, 1, 0.5f) });

        Humanoid greydwarf = Creature<Humanoid>("Greydwarf", "Greydwarf", Character.Faction.ForestMonsters, 40f, 0.4f, 1.3f, new Color(0.3f, 0.35f, 0.25f));
        greydwarf.m_speed = 3f; greydwarf.m_runSpeed = 6f;
        greydwarf.m_defaultItems = new[] { greydwarfHit.gameObject };
        greydwarf.gameObject.AddComponent<MonsterAI>();
        greydwarf.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(new[] { Drop(resin, 1, 2), Drop(trophyGreydwarf, 1, 1, 0.05f) });

        Humanoid squito = Creature<Humanoid>("Deathsquito", "Deathsquito", Character.Faction.PlainsMonsters, 5f, 0.3f, 0.6f, new Color(0.2f, 0.2f, 0.2f));
        squito.m_flying = true; squito.m_flyHeight = 4f; squito.m_speed = 8f; squito.m_runSpeed = 12f;
        squito.m_defaultItems = new[] { sting.gameObject };
        squito.gameObject.AddComponent<MonsterAI>().m_pathAgentType = Pathfinding.AgentType.Bird;

        Humanoid serpent = Creature<Humanoid>("Serpent", "Sea Serpent", Character.Faction.SeaMonsters, 400f, 1f, 2f, new Color(0.2f, 0.3f, 0.4f));
        serpent.m_swimSpeed = 6f; serpent.m_swimDepth = 1.5f;
        serpent.m_defaultItems = new[] { serpentBite.gameObject };
        serpent.gameObject.AddComponent<MonsterAI>().m_pathAgentType = Pathfinding.AgentType.Fish;
        serpent.gameObject.AddComponent<CharacterDrop>().m_drops.AddRange(new[] { Drop(serpentMeat, 2, 3), Drop(scale, 2, 4), Drop(trophySerpent, 1, 1, 0.33f) });

        Humanoid eikthyr = Creature<Humanoid>("Eikthyr", "Eikthyr", Character.Faction.Boss, 500f, 1f, 2.5f, new Color(0.3f, 0.25f, 0.2f));
        eikthyr.m_boss = true; eikthyr.m_speed = 3f; eikthyr.m_runSpeed = 6f;
        eikthyr.m_defaultItems = new[] { antlers.gameObject };
        eikthyr.gameObject.AddComponent<MonsterAI>();

        Humanoid surtling = Creature<Humanoid>("Surtling", "Surtling", Character.Faction.Demon, 20f, 0.4f, 1.2f, new Color(0.9f, 0.4f, 0.1f));
        surtling.m_defaultItems = new[] { flame.gameObject };
        surtling.gameObject.AddComponent<MonsterAI>();

        Player player = Creature<Player>("Player", "", Character.Faction.Players, 25f, 0.35f, 1.85f, new Color(0.8f, 0.7f, 0.6f));
        player.m_swimDepth = 1.4f;
        player.m_eye = Child(player.gameObject, "EyePos", new Vector3(0f, 1.6f, 0f)).transform;
    }
}
