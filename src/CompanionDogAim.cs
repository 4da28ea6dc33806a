/*
 * Tests whether a camera ray hits a companion's body, and handles input gating. Each
 * HatiInteractionTarget registers itself in the static Loaded list for its whole lifetime, so
 * hover code can scan every live target. Its TryHit checks each visible skinned renderer's padded
 * bounds through HatiAimVolume and keeps the nearest hit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimAICompanion
{
    internal static class HatiInputContext
    {
        /// <summary>
        /// True when there is no free, living player, or when any listed game panel is open; each
        /// panel check tests its singleton first, so a missing panel counts as closed.
        /// </summary>
        internal static bool Unavailable(Player player)
        {
            return !player || player.IsDead() || player.IsTeleporting() || player.InCutscene() || (Menu.instance && Menu.IsVisible()) ||
                (InventoryGui.instance && InventoryGui.IsVisible()) || (Console.instance && Console.IsVisible()) ||
                (TextInput.instance && TextInput.instance.m_panel && TextInput.instance.m_panel.activeInHierarchy) ||
                (Chat.instance && Chat.instance.HasFocus()) ||
                (Minimap.instance && Minimap.IsOpen()) || (StoreGui.instance && StoreGui.IsVisible()) ||
                (TextViewer.instance && TextViewer.instance.IsVisible());
        }
    }

    internal sealed class HatiInputLease
    {
        private bool held;

        /// <summary>
        /// The held flag makes both calls idempotent: a second Acquire does not block again, and
        /// Release does nothing unless this lease holds the block.
        /// </summary>
        internal void Acquire()
        {
            if (held) return;
            GUIManager.BlockInput(true);
            held = true;
        }

        internal void Release()
        {
            if (!held) return;
            held = false;
            GUIManager.BlockInput(false);
        }
    }

    public sealed class HatiInteractionTarget : MonoBehaviour
    {
        internal static readonly List<HatiInteractionTarget> Loaded = new List<HatiInteractionTarget>();
        private SkinnedMeshRenderer[] skins;
        internal CompanionDog Dog;
        internal Character Wolf;

        private void Awake()
        {
            Dog = GetComponent<CompanionDog>();
            Wolf = GetComponent<Character>();
            skins = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            Loaded.Add(this);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        internal bool TryHit(Ray ray, Vector3 eye, float range, out float distance)
        {
            // Starting at 50, the aim volume's own cutoff, means a miss leaves distance at 50 and
            // only nearer hits replace it.
            distance = 50f;
            if (skins == null) return false;
            bool hit = false;
            for (int i = 0; i < skins.Length; i++)
            {
                SkinnedMeshRenderer skin = skins[i];
                if (!skin || !skin.enabled || !skin.gameObject.activeInHierarchy) continue;
                float candidate;
                if (HatiAimVolume.TryHit(skin.bounds, ray, eye, range, out candidate) && candidate < distance)
                {
                    distance = candidate;
                    hit = true;
                }
            }
            return hit;
        }
    }

    internal static class HatiAimVolume
    {
        internal static bool TryHit(Bounds bounds, Ray ray, Vector3 eye, float range, out float distance)
        {
            distance = 0f;
            // Bounds is a struct, so this pads only the local copy, by 0.075 on each side.
            bounds.Expand(0.15f);
            // The hit must lie ahead of the ray origin, less than 50 along the ray, and closer
            // than range to the player's eye rather than to the ray origin; a range of zero or
            // less always fails.
            return range > 0f && bounds.IntersectRay(ray, out distance) && distance >= 0f && distance < 50f &&
                Vector3.Distance(eye, ray.GetPoint(distance)) < range;
        }
    }
}
