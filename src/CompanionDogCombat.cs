/*
 * Decides whether a companion wolf may fight a given creature, and picks which creature it should
 * fight. The choice rests on a combat stance stored in the networked ZDO, a short-lived list of
 * creatures that recently hurt the owner, herd-protection victims, and distances to the owner or
 * the dog. Two Harmony patches connect it to the game. After the local player loses health, the
 * attacker is recorded on that player's dog. Before Humanoid.StartAttack, an attack by any
 * creature carrying this component is cancelled when CanAttack refuses the target. Every selection
 * method runs each candidate through CanAttack, so all choices pass the same gate.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace ValheimAICompanion {
public sealed class CompanionDogCombat : MonoBehaviour {
    internal const string StanceKey = "aifriend.dog.combatStance";
    /// <summary>
    /// Filled in Awake and possibly null, which is why nearly every method checks them first.
    /// </summary>
    private CompanionDog dog; private Humanoid wolf; private MonsterAI ai; private ZNetView view;
    /// <summary>
    /// Creatures that hurt the owner, each with an expiry time. The list holds at most 32 entries.
    /// </summary>
    private readonly List<Threat> threats = new List<Threat>();
    /// <summary>
    /// Set by SelectHerdThreat and dropped in SelectPriorityThreat once CanAttack refuses it.
    /// </summary>
    private Character herdTarget;
    private void Awake() { dog=GetComponent<CompanionDog>(); wolf=GetComponent<Humanoid>(); ai=GetComponent<MonsterAI>(); view=GetComponent<ZNetView>(); }
    /// <summary>
    /// A missing key, an invalid view or an out-of-range value all read as Defensive. For example,
    /// a stored 5 yields Defensive.
    /// </summary>
    public DogCombatStance Stance { get { int v=view!=null && view.IsValid()?view.GetZDO().GetInt(StanceKey,(int)DogCombatStance.Defensive):(int)DogCombatStance.Defensive; return v>=0 && v<=2 ? (DogCombatStance)v : DogCombatStance.Defensive; } }
    /// <summary>
    /// Only the dog's owning player may change the stance, and only on the peer that owns the ZDO.
    /// Setting the same stance again returns true without side effects. A real change clears the
    /// threats and the herd target and cancels current combat, so the dog does not keep fighting
    /// under the old stance.
    /// </summary>
    internal bool SetStance(Player owner, DogCombatStance stance) {
        if (owner==null || dog==null || owner.GetPlayerID()!=dog.OwnerId || view==null || !view.IsValid() || !view.IsOwner()) return false;
        if(stance==Stance) return true;
        view.GetZDO().Set(StanceKey,(int)stance); threats.Clear(); herdTarget=null; dog.CancelCombat(); return true;
    }
    /// <summary>
    /// A repeat attacker gets its expiry pushed to 60 s from now instead of a duplicate entry.
    /// Pruning first keeps expired entries from filling the cap. With 32 live entries, a new
    /// attacker evicts index 0. That is the earliest added entry, which may have been refreshed
    /// since.
    /// </summary>
    internal void RecordOwnerHit(Character attacker) {
        if (!ValidTarget(attacker)) return;
        Prune();
        for (int i = 0; i < threats.Count; i++) if (threats[i].Target == attacker) { threats[i].Until = Time.time + 60f; return; }
        if (threats.Count >= 32) threats.RemoveAt(0); threats.Add(new Threat { Target = attacker, Until = Time.time + 60f });
    }
    /// <summary>
    /// Walks backwards so RemoveAt does not skip the element that shifts into the removed slot.
    /// </summary>
    private void Prune() { for (int i = threats.Count - 1; i >= 0; i--) if (threats[i].Target == null || threats[i].Target.IsDead() || threats[i].Until < Time.time) threats.RemoveAt(i); }
    /// <summary>
    /// Also checks Until, so entries that have expired but are not yet pruned do not count.
    /// </summary>
    private bool HitOwner(Character target) { return threats.Exists(x => x.Target == target && x.Until >= Time.time); }
    /// <summary>
    /// Self, players, tamed and dead creatures are never valid. Any other creature must be a native
    /// enemy, threaten the owner, be small prey, or be attacking a herd creature.
    /// </summary>
    private bool ValidTarget(Character target) { return target != null && target != wolf && !(target is Player) && !target.IsTamed() && !target.IsDead() && wolf != null && (BaseAI.IsEnemy(wolf, target) || EnemyOfOwner(target) || CompanionDog.IsSmallPrey(target) || HerdVictim(target) != null); }
    private Character HerdVictim(Character target) {
        // The owner is null when OwnerId is 0 or the player is not found. The helper receives that
        // null as is.
        Player p = dog != null && dog.OwnerId != 0L ? Player.GetPlayer(dog.OwnerId) : null;
        return HatiHerdProtection.VictimOf(target, dog, p, wolf);
    }
    private bool EnemyOfOwner(Character target) {
        Player owner = dog != null && dog.OwnerId != 0L ? Player.GetPlayer(dog.OwnerId) : null;
        return HatiEnemyRelation.Threatens(target, owner);
    }
    internal bool IsAuthority { get { return view != null && view.IsValid() && view.IsOwner(); } }
    private bool HostileToOwner(Character target, Player owner) {
        return owner != null && !owner.IsDead() && ValidTarget(target) && HatiEnemyRelation.Threatens(target, owner);
    }
    /// <summary>
    /// The rules are checked in order and the first match decides. A ridden or waiting mount blocks
    /// attacks. A flying target more than both radii plus 1 m above a swimming wolf is refused. A
    /// visible hostile near the owner is always allowed, even at low health.
    /// </summary>
    internal bool CanAttack(Character target) {
        if (!ValidTarget(target) || dog == null || dog.LifeState != DogLifeState.Alive) return false;
        HatiMount mount = GetComponent<HatiMount>();
        if (mount != null && (mount.IsRidden || mount.WaitingOutside)) return false;
        Player owner = dog.OwnerId == 0L ? null : Player.GetPlayer(dog.OwnerId);
        if (wolf.IsSwimming() && target.IsFlying() && target.transform.position.y - wolf.transform.position.y > wolf.GetRadius() + target.GetRadius() + 1f) return false;
        // With no owner, the distance passed is float.MaxValue.
        bool ownerThreat = DogCareRules.ProtectNearbyOwner(Stance, HostileToOwner(target, owner), owner == null ? float.MaxValue : Vector3.Distance(owner.transform.position, target.transform.position));
        if (ownerThreat && ai != null && ai.CanSeeTarget(target)) return true;
        bool retreat = wolf.GetHealthPercentage() < DogCareRules.RetreatThreshold;
        // Below the retreat threshold, the wolf fights back only against an owner threat that has
        // also hit the owner.
        if (retreat) return ownerThreat && HitOwner(target);
        if (Stance != DogCombatStance.Passive && HerdVictim(target) != null && ai != null && ai.CanSeeTarget(target)) return true;
        if (Stance != DogCombatStance.Passive && owner != null && !owner.IsDead() && HatiEnemyRelation.TargetsProtected(target, owner, wolf) && Vector3.Distance(owner.transform.position, target.transform.position) <= CompanionDog.HuntAimDistance && ai != null && ai.CanSeeTarget(target)) return true;
        bool ordered = dog.IsOrderedPrey(target);
        bool enemyThreat = EnemyOfOwner(target) || BaseAI.IsEnemy(wolf, target);
        if (DogCareRules.ProtectNearbyOwner(Stance, enemyThreat, Vector3.Distance(transform.position, target.transform.position)) && ai != null && ai.CanSeeTarget(target)) return true;
        // The stay point falls back to the dog's current position when the key is absent. A target
        // that hit the owner skips the line-of-sight requirement.
        if (dog.Mode == DogMode.Stay) return DogCareRules.StayAttack(Stance, HitOwner(target), enemyThreat, Vector3.Distance(target.transform.position, transform.position), Vector3.Distance(target.transform.position, dog.GetZdo().GetVec3("aifriend.dog.stayPoint", transform.position))) && (HitOwner(target) || ai != null && ai.CanSeeTarget(target));
        if (!DogCombatPolicy.Allows(Stance, HitOwner(target), ordered)) return false;
        // An ordered prey always passes. Defensive needs no sight, while Aggressive needs the
        // target to be visible.
        return ordered || Stance != DogCombatStance.Aggressive || (ai != null && ai.CanSeeTarget(target));
    }
    internal Character SelectOwnerThreat(Player owner) {
        // Prunes before the guard, so expired threats are dropped even when null is returned.
        Prune(); if (owner == null || owner.IsDead() || dog == null || owner.GetPlayerID() != dog.OwnerId || Stance == DogCombatStance.Passive) return null;
        // Only threats within HuntAimDistance (200 m) of the owner are picked.
        Character best = null; float bestScore = CompanionDog.HuntAimDistance * CompanionDog.HuntAimDistance;
        // Squared distances avoid square roots. Each accepted candidate tightens the bound for the
        // rest.
        foreach (Threat t in threats) { float score=(t.Target.transform.position-owner.transform.position).sqrMagnitude; if(score<bestScore&&CanAttack(t.Target)){best=t.Target;bestScore=score;} }
        foreach (var character in Character.GetAllCharacters()) {
            if (character == null || !HatiEnemyRelation.TargetsProtected(character, owner, wolf)) continue;
            float score = (character.transform.position - owner.transform.position).sqrMagnitude;
            if (score < bestScore && CanAttack(character)) { best = character; bestScore = score; }
        }
        return best;
    }
    /// <summary>
    /// A stale herd target is dropped first. If this peer is authoritative and the native AI is
    /// still locked on that target, the AI target is cleared so it stops chasing.
    /// </summary>
    internal Character SelectPriorityThreat(Player owner) {
        if(herdTarget!=null&&!CanAttack(herdTarget)) {
            if(IsAuthority&&dog!=null&&ai!=null&&ai.GetTargetCreature()==herdTarget) dog.ClearNativeCombatTarget();
            herdTarget=null;
        }
        if (owner == null || owner.IsDead() || dog == null || owner.GetPlayerID() != dog.OwnerId || Stance == DogCombatStance.Passive) return null;
        // 25 is 5 squared, so this pass only sees hostiles within 5 m of the owner.
        Character best = null; float bestScore = 25f;
        foreach (var character in Character.GetAllCharacters()) {
            if (character == null) continue;
            float score = (character.transform.position - owner.transform.position).sqrMagnitude;
            // Uses > rather than >=, so a later creature at exactly the same distance replaces the
            // earlier one.
            if (score > bestScore || !HostileToOwner(character, owner) || !CanAttack(character) || ai == null || !ai.CanSeeTarget(character)) continue;
            best = character;
            bestScore = score;
        }
        if (best != null) return best;
        Character ownerThreat = SelectOwnerThreat(owner);
        // Fallback order: nearest hostile next to the owner, then a recorded or protected-target
        // threat, then a herd attacker.
        return ownerThreat != null ? ownerThreat : SelectHerdThreat(owner);
    }
    private Character SelectHerdThreat(Player owner) {
        if(Stance==DogCombatStance.Passive||wolf==null||wolf.GetHealthPercentage()<DogCareRules.RetreatThreshold) return null;
        Character best=null; float bestScore=float.MaxValue;
        foreach(var character in Character.GetAllCharacters()) {
            if(HatiHerdProtection.VictimOf(character,dog,owner,wolf)==null||!CanAttack(character)||ai==null||!ai.CanSeeTarget(character)) continue;
            // Herd attackers are ranked by distance to the dog, not to the owner.
            float score=(character.transform.position-transform.position).sqrMagnitude;
            if(score<bestScore) {best=character;bestScore=score;}
        }
        // Stores the result even when it is null, which clears the previous herd target.
        herdTarget=best; return best;
    }
    internal Character SelectTarget(Vector3 center, float range) {
        Prune(); if (Stance == DogCombatStance.Passive) return null;
        // For example, with range 10 the bound starts at 100. A creature 6 m away becomes best and
        // lowers the bound to 36.
        Character best = null; float bestScore = range * range;
        var all = Character.GetAllCharacters();
        for (int i = 0; i < all.Count; i++) {
            var character = all[i];
            if (character == null) continue;
            if ((character.transform.position-center).sqrMagnitude < bestScore && CanAttack(character)) { best=character; bestScore=(character.transform.position-center).sqrMagnitude; }
        }
        return best;
    }
    /// <summary>
    /// A class rather than a struct, so RecordOwnerHit can update Until in place through the list
    /// indexer.
    /// </summary>
    private sealed class Threat { internal Character Target; internal float Until; }
}
[HarmonyPatch(typeof(Character),"ApplyDamage")]
internal static class HatiOwnerRetaliationPatch {
    /// <summary>
    /// Health is captured only for the local player. -1 marks every other character so Postfix
    /// ignores it.
    /// </summary>
    [HarmonyPrefix] private static void Prefix(Character __instance,out float __state){__state=__instance==Player.m_localPlayer?__instance.GetHealth():-1f;}
    [HarmonyPostfix] private static void Postfix(Character __instance,HitData hit,float __state){
        // Acts only when health actually dropped.
        if(__state<0f || __instance.GetHealth()>=__state || hit==null || Plugin.Instance==null) return;
        Player p=__instance as Player; if(p==null || p!=Player.m_localPlayer) return;
        // The attacker may be null. RecordOwnerHit's validity check rejects it.
        CompanionDog d=Plugin.Instance.FindOwnedDog(p); var c=d==null?null:d.GetComponent<CompanionDogCombat>(); if(c!=null) c.RecordOwnerHit(hit.GetAttacker());
    }
}
[HarmonyPatch(typeof(Humanoid),nameof(Humanoid.StartAttack))]
internal static class HatiCombatStartPatch {
    [HarmonyPrefix] private static bool Prefix(Humanoid __instance,Character target,ref bool __result){
        // Returning false skips the original StartAttack and reports false, so the attack does not
        // start.
        var c=__instance.GetComponent<CompanionDogCombat>(); if(c==null || c.CanAttack(target)) return true; __result=false; return false;
    }
}
}
