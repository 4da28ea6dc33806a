/*
 * Console command "companion" that takes one subcommand and forwards it to the plugin. It passes
 * context.AddString so results print in the console. The status subcommand reads the dog's ZDO
 * from a loaded dog, or otherwise from the lifecycle tracker, and prints its mode, a description,
 * stamina and backpack use.
 */
using System;
using Jotunn.Entities;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class CompanionCommand : ConsoleCommand
    {
        public override string Name { get { return "companion"; } }
        public override string Help { get { return "companion dog | dogfollow | dogstay | dismissdog | status | dismissbjorn"; } }

        public override void Run(string[] args, Terminal context)
        {
            if (context == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) { context.AddString("Enter a world first."); return; }
            // Anything other than exactly one argument prints the help line.
            if (args.Length != 1) { context.AddString(Help); return; }
            // Lower-cased with the invariant culture, so subcommands match regardless of case.
            string sub = args[0].ToLowerInvariant();
            if (sub == "dog") { Plugin.Instance.RequestDog(player, context.AddString); return; }
            if (sub == "dismissdog") { Plugin.Instance.RequestDismissDog(player, context.AddString); return; }
            if (sub == "dismissbjorn") { Plugin.Instance.RequestDismissBjorn(player, context.AddString); return; }
            // Both orders go through GiveDogOrder with differing numeric codes and a null third
            // argument.
            if (sub == "dogfollow" || sub == "dogstay") { Plugin.Instance.GiveDogOrder(player, sub == "dogfollow" ? 2 : 8, null, context.AddString); return; }
            if (sub == "status")
            {
                CompanionDog dog = Plugin.Instance.FindOwnedDog(player);
                CompanionDogLifecycle lifecycle = Plugin.Instance.GetComponent<CompanionDogLifecycle>();
                // Prefers the loaded dog's ZDO and falls back to the tracked one; null when
                // neither exists, which the lines below handle.
                ZDO zdo = dog != null ? dog.GetZdo() : lifecycle == null ? null : lifecycle.TrackedDog(player);
                context.AddString("Хати " + Plugin.ModVersion + ": " + (zdo == null ? "пока не найден" : ((DogMode)zdo.GetInt("aifriend.dog.mode", 0)).ToString()));
                context.AddString(HatiStatus.Describe(zdo));
                if (zdo != null)
                    context.AddString("Выносливость Хати: максимум " + (zdo.GetFloat("aifriend.dog.ownerPeakStamina", 50f) * 2f).ToString("0.#") + ".");
                if (dog != null && dog.Backpack != null)
                    context.AddString("Карман: " + dog.Backpack.UsedSlots + "/15, вес " + dog.Backpack.Weight.ToString("0.#") + "/150.");
                return;
            }
            // Unrecognised subcommands fall through to the help line.
            context.AddString(Help);
        }
    }
}
