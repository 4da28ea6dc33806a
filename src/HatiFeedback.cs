/*
 * Turns a message into one short top-left line. Show drops blank text and calls for anyone but the
 * local player, and passes the rest through Compact.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>Short top-left messages shown to the local player.</summary>
    internal static class HatiFeedback
    {
        internal static string Compact(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "";
            string line = message.Replace('\r', ' ').Replace('\n', ' ').Trim();
            int sentence = line.IndexOf(". ", StringComparison.Ordinal);
            // Keeps only the first sentence, so "Found it. Coming back" becomes "Found it.".
            if (sentence >= 0) line = line.Substring(0, sentence + 1);
            if (line.Length <= 100) return line;
            // Searches backwards from index 96 for a space. If one lies past index 40 the cut is
            // made there, else at 97, so the result stays at most 98 characters including the
            // ellipsis.
            int space = line.LastIndexOf(' ', 96, 97);
            return line.Substring(0, space > 40 ? space : 97).TrimEnd() + "…";
        }

        internal static void Show(Player player, string message)
        {
            if (player == null || player != Player.m_localPlayer || string.IsNullOrWhiteSpace(message)) return;
            player.Message(MessageHud.MessageType.TopLeft, Compact(message));
        }
    }
}
