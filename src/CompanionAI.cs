/*
 * Drives the game's MonsterAI for a companion instead of adding its own combat. Apply makes Follow
 * and Guard follow the owner, while any other mode drops the follow target and sets a patrol
 * point. Protect runs at most once every 2 seconds per instance. It finds the closest enemy around
 * the owner and hands it to MonsterAI through a reflected SetTarget call, after an Alert. Failures
 * are swallowed and logged once per instance.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    // Minimal MonsterAI adapter: the game controls combat and attack logic.
    public sealed class CompanionAI
    {
        /// <summary>
        /// Looked up once and shared by all instances; if the lookup yields null, Protect returns
        /// without doing anything.
        /// </summary>
        private static readonly MethodInfo SetTargetMethod = AccessTools.Method(typeof(MonsterAI), "SetTarget", new[] { typeof(Character) });
        private readonly MonsterAI _monster;
        private float _nextProtect;
        private bool _targetErrorLogged;

        public CompanionAI(MonsterAI monster) { _monster = monster; }

        public void Apply(CompanionMode mode, Player owner, bool modeChanged)
        {
            if (_monster == null) return;
            if (mode == CompanionMode.Follow || mode == CompanionMode.Guard)
            {
                if (owner == null) return;
                // Reassigns only when the target differs, so calling this every update does not
                // keep resetting the follow target.
                if (_monster.GetFollowTarget() != owner.gameObject) _monster.SetFollowTarget(owner.gameObject);
                if (modeChanged) _monster.ResetPatrolPoint();
                return;
            }
            // For other modes, clearing and re-setting the patrol point happens only on a mode
            // change or while a follow target still remains. Repeated calls in the same mode
            // therefore leave the patrol point alone.
            if (modeChanged || _monster.GetFollowTarget() != null)
            {
                _monster.SetFollowTarget(null);
                _monster.SetPatrolPoint();
            }
        }

        public void Protect(Humanoid companion, Player owner, CompanionMode mode)
        {
            if (_monster == null || companion == null || owner == null || Time.time < _nextProtect) return;
            // The timer advances before the distance and enemy checks, so a check that finds
            // nothing still waits 2 seconds.
            _nextProtect = Time.time + 2f;
            if (Vector3.Distance(owner.transform.position, companion.transform.position) > 18f) return;
            // The search is centred on the owner, with radius 18 in Guard and 12 otherwise; in
            // Follow an enemy 15 units from the owner is ignored.
            Character target = BaseAI.FindClosestEnemy(companion, owner.transform.position, mode == CompanionMode.Guard ? 18f : 12f);
            if (target == null || target.IsDead() || SetTargetMethod == null) return;
            try
            {
                _monster.Alert();
                SetTargetMethod.Invoke(_monster, new object[] { target });
            }
            catch (Exception ex)
            {
                if (!_targetErrorLogged && Plugin.Instance != null) Plugin.Instance.LogWarning("Guard behavior failed: " + ex.Message);
                // Set after the first failure even if no plugin was there to log, so at most one
                // warning is ever written per instance.
                _targetErrorLogged = true;
            }
        }
    }
}
