/*
 * Sets a GUI style's font to the library's serif face, bold when asked, falling back to bold when
 * the regular face is missing; otherwise leaves the style unchanged.
 */
using UnityEngine;
using Jotunn.Managers;

namespace ValheimAICompanion
{
    internal static class HatiTypography
    {
        internal static void Apply(GUIStyle style, bool bold = false)
        {
            GUIManager manager = GUIManager.Instance;
            if (manager == null || style == null) return;
            Font font = bold ? manager.AveriaSerifBold : manager.AveriaSerif;
            if (font == null) font = manager.AveriaSerifBold;
            if (font != null) { style.font = font; style.fontStyle = FontStyle.Normal; }
        }
    }
}
