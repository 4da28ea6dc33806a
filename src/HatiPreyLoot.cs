/*
 * Relays a kill of small wild prey to the client that owns the dog, so the dog can react at the
 * kill point. Notify runs where the prey is owned and either handles the kill directly or sends
 * the HatiKilledPrey RPC to the dog's owner. OnKilledPrey checks the sender, the victim and the
 * distance before calling CompanionDog.OnKilledPrey.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiPreyLoot : MonoBehaviour
    {
        internal const string RpcName = "HatiKilledPrey";
        private ZNetView view;
        private CompanionDog dog;
        /// <summary>
        /// Victim ids already handled, capped at the 16 newest, so a repeated notice for the same
        /// kill is ignored.
        /// </summary>
        private readonly Queue<ZDOID> received = new Queue<ZDOID>();
        private void Awake()
        {
            view = GetComponent<ZNetView>();
            dog = GetComponent<CompanionDog>();
            if (view != null) view.Register<ZDOID, Vector3>(RpcName, OnKilledPrey);
        }
        internal void Notify(Character prey)
        {
            if (dog == null || view == null || !view.IsValid() || prey == null ||
                prey is Player || prey.IsTamed() || !CompanionDog.IsSmallPrey(prey) || prey.GetHealth() > 0f)
                return;
            ZNetView preyView = prey.GetComponent<ZNetView>();
            if (preyView == null || !preyView.IsValid() || !preyView.IsOwner()) return;
            if (view.IsOwner()) OnKilledPrey(ZNet.GetUID(), preyView.GetZDO().m_uid, prey.transform.position);
            else view.InvokeRPC(RpcName, preyView.GetZDO().m_uid, prey.transform.position);
        }
        private void OnKilledPrey(long sender, ZDOID victim, Vector3 point)
        {
            if (view == null || !view.IsValid() || !view.IsOwner() || dog == null ||
                dog.LifeState != DogLifeState.Alive || sender == 0L ||
                victim.Equals(default(ZDOID)) || received.Contains(victim))
                return;
            ZDO victimZdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(victim);
            // A sender that is not the victim's current owner is refused; a victim whose ZDO is
            // not found locally is let through.
            if (victimZdo != null && victimZdo.GetOwner() != sender) return;
            Player owner = dog.OwnerId == 0L ? null : Player.GetPlayer(dog.OwnerId);
            if (owner == null || owner.IsDead() || float.IsNaN(point.sqrMagnitude) || float.IsInfinity(point.sqrMagnitude) ||
                owner.InInterior() || Character.InInterior(point) ||
                Vector3.Distance(owner.transform.position, point) > CompanionDog.HuntAimDistance) return;
            received.Enqueue(victim);
            while (received.Count > 16) received.Dequeue();
            dog.OnKilledPrey(point);
        }
    }
}
