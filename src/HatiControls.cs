/*
 * Key bindings and an on-screen hint for Hati. HatiControls binds the panel key, the
 * hold-for-orders wheel key and the hint toggle under the Controls section of the BepInEx config.
 * It also validates keys, keeps the two bindings distinct and formats key names; before Initialize
 * runs, the getters fall back to F6, Mouse3 and shown hints. HatiControlHint reads those getters
 * while drawing a small dark box. The box sits under the small minimap when that map is visible,
 * and near the top right otherwise. It is hidden while hints are off, input is unavailable, Hati's
 * dialogue or radial menu is open, or the HUD is hidden.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiControlHint : MonoBehaviour
    {
        /// <summary>
        /// Reused label content whose text is rebuilt at most every half second.
        /// </summary>
        private readonly GUIContent text = new GUIContent();
        /// <summary>
        /// Scratch buffer for the minimap rect's four world corners, reused on each call.
        /// </summary>
        private readonly Vector3[] mapCorners = new Vector3[4];
        private GUIStyle style;
        private float nextRefresh;

        private void OnGUI()
        {
            Player player = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            var wheel = plugin == null ? null : plugin.GetComponent<CompanionDogRadialMenu>();
            if (!HatiControls.ShowHints || HatiInputContext.Unavailable(player) || plugin == null ||
                plugin.IsDogDialogueOpen || (wheel != null && wheel.IsOpen) ||
                Hud.instance == null || Hud.IsUserHidden() ||
                Hud.instance.m_rootObject != null && !Hud.instance.m_rootObject.activeInHierarchy) return;

            // The style is built once, on the first draw, because GUI.skin is only usable inside
            // OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.label);
                style.fontSize = 14;
                style.wordWrap = true;
                style.normal.textColor = new Color(0.94f, 0.92f, 0.84f);
                style.padding = new RectOffset(0, 0, 0, 0);
            }
            HatiTypography.Apply(style, true);

            // Unscaled time keeps advancing while the game is paused, so a key change still shows
            // within 0.5 s.
            if (Time.unscaledTime >= nextRefresh || string.IsNullOrEmpty(text.text))
            {
                nextRefresh = Time.unscaledTime + 0.5f;
                text.text = HatiControls.KeyName(HatiControls.Panel) +
                    " — панель Хати\n" + HatiControls.KeyName(HatiControls.Wheel) +
                    " — удерживать: приказы";
            }

            // Width is 278 px, or less on narrow screens, and never wider than the minimap. Below
            // 80 px the hint is skipped.
            float width = Mathf.Min(278f, Screen.width - 32f);
            Rect mapBounds;
            bool nearMap = TryMapBounds(out mapBounds);
            if (nearMap) width = Mathf.Min(width, mapBounds.width);
            if (width < 80f) return;

            // Height is the wrapped text height at the inner width plus 10 px of padding above and
            // below.
            float height = style.CalcHeight(text, width - 24f) + 20f;
            float right = nearMap ? mapBounds.xMax : Screen.width - 16f;
            float top = nearMap ? mapBounds.yMax + 10f : 44f;
            // The right edge follows the map, or sits 16 px from the screen edge, and x and y are
            // clamped to keep 16 px margins. On a 1920 px screen without a map, x = 1904 − 278 =
            // 1626 and y = 44.
            var rect = new Rect(Mathf.Clamp(right - width, 16f, Screen.width - width - 16f),
                Mathf.Clamp(top, 16f, Mathf.Max(16f, Screen.height - height - 16f)), width, height);
            // The tint is restored after the backdrop so the label and later IMGUI drawing use the
            // previous colour.
            Color previous = GUI.color;
            GUI.color = new Color(0.08f, 0.10f, 0.11f, 0.88f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(new Rect(rect.x + 12f, rect.y + 10f, width - 24f, height - 20f), text,
                style);
        }

        /// <summary>
        /// Projects the small minimap's world corners into an IMGUI screen rectangle. Returns false
        /// when the map is hidden or the projected area is under 80 × 20 px.
        /// </summary>
        private bool TryMapBounds(out Rect bounds)
        {
            bounds = new Rect();
            Minimap map = Minimap.instance;
            if (map == null || map.m_smallRoot == null || !map.m_smallRoot.activeInHierarchy)
                return false;
            RectTransform rect = map.m_mapImageSmall != null
                ? map.m_mapImageSmall.rectTransform
                : map.m_smallRoot.GetComponent<RectTransform>();
            if (rect == null) return false;
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // WorldToScreenPoint takes a null camera for overlay canvases; other render modes need
            // the canvas's world camera.
            Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera : null;
            rect.GetWorldCorners(mapCorners);

            float left = float.PositiveInfinity;
            float right = float.NegativeInfinity;
            float top = float.PositiveInfinity;
            float bottom = float.NegativeInfinity;
            for (int i = 0; i < mapCorners.Length; i++)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, mapCorners[i]);
                left = Mathf.Min(left, point.x);
                right = Mathf.Max(right, point.x);
                // Screen-space y grows upward; IMGUI needs the point flipped once.
                float guiY = Screen.height - point.y;
                top = Mathf.Min(top, guiY);
                bottom = Mathf.Max(bottom, guiY);
            }
            if (right - left < 80f || bottom - top < 20f) return false;
            bounds = Rect.MinMaxRect(left, top, right, bottom);
            return true;
        }
    }

    internal static class HatiControls
    {
        private static ConfigEntry<KeyCode> panel, wheel;
        private static ConfigEntry<bool> hints;
        /// <summary>
        /// Every KeyCode value, cached once for PressedKey's scan.
        /// </summary>
        private static readonly KeyCode[] keys = (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

        internal static void Initialize(ConfigFile config)
        {
            panel = config.Bind("Controls", "PanelKey", KeyCode.F6,
                "Открыть панель Хати. Можно изменить в панели → Клавиши.");
            wheel = config.Bind("Controls", "WheelKey", KeyCode.Mouse3,
                "Удерживать для круга приказов Хати. Mouse3 — четвёртая кнопка мыши. Можно выбрать клавишу клавиатуры.");
            hints = config.Bind("Controls", "ShowScreenHints", true,
                "Показывать сбоку экрана назначенные кнопки Хати.");
        }

        /// <summary>
        /// A missing or unsupported config value falls back to F6.
        /// </summary>
        internal static KeyCode Panel => panel != null && Supported(panel.Value) ? panel.Value : KeyCode.F6;
        internal static KeyCode Wheel
        {
            get
            {
                // If the wheel key equals the panel key, the wheel takes Mouse3, or F6 when the
                // panel already uses Mouse3. With both set to F6, the wheel becomes Mouse3.
                KeyCode key = wheel != null && Supported(wheel.Value) ? wheel.Value : KeyCode.Mouse3;
                return key != Panel ? key : (Panel == KeyCode.Mouse3 ? KeyCode.F6 : KeyCode.Mouse3);
            }
        }
        /// <summary>
        /// Reads as true before Initialize, and setting it is ignored until then.
        /// </summary>
        internal static bool ShowHints { get { return hints == null || hints.Value; } set { if (hints != null) hints.Value = value; } }

        internal static bool Supported(KeyCode key)
        {
            // Escape closes Valheim's UI and the left mouse button is excluded.
            return key > KeyCode.None && key <= KeyCode.Mouse6 && key != KeyCode.Escape &&
                key != KeyCode.Mouse0 && System.Enum.IsDefined(typeof(KeyCode), key);
        }

        internal static bool TrySet(bool forPanel, KeyCode key, out string message)
        {
            if (!Supported(key)) { message = "Выбери клавишу или кнопку мыши, кроме Esc и левой кнопки мыши."; return false; }
            // The check uses the other action's effective getter value, not its raw config entry.
            if (key == (forPanel ? Wheel : Panel))
            {
                message = "Эта кнопка уже назначена другому действию Хати. Выбери другую.";
                return false;
            }
            var entry = forPanel ? panel : wheel;
            if (entry == null) { message = "Настройки ещё не готовы. Открой панель снова."; return false; }
            // The getters see the new value on their next read, and the hint within half a second.
            entry.Value = key;
            message = "Сохранено: " + KeyName(key) + (forPanel ? " открывает панель." : " — удерживать для приказов.");
            return true;
        }

        /// <summary>
        /// GetKeyDown is true only on the press frame, so this returns the first supported key
        /// pressed this frame in enum order, or None.
        /// </summary>
        internal static KeyCode PressedKey()
        {
            for (int i = 0; i < keys.Length; i++)
                if (Supported(keys[i]) && Input.GetKeyDown(keys[i])) return keys[i];
            return KeyCode.None;
        }

        /// <summary>
        /// An entry not yet bound is left untouched.
        /// </summary>
        internal static void Reset()
        {
            if (panel != null) panel.Value = KeyCode.F6;
            if (wheel != null) wheel.Value = KeyCode.Mouse3;
        }

        internal static string KeyName(KeyCode key)
        {
            // Mouse buttons are numbered from 1, so Mouse3 shows with 4. Number-row keys lose the
            // Alpha prefix, so Alpha5 becomes 5.
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) return "Мышь " + (((int)key - (int)KeyCode.Mouse0) + 1);
            string native = key.ToString();
            return native.StartsWith("Alpha", System.StringComparison.Ordinal) ? native.Substring(5) : native;
        }

        /// <summary>
        /// Uses the fallback when localization is missing, empty, or still contains an unresolved
        /// $KEY_ token.
        /// </summary>
        internal static string GameKey(string token, string fallback)
        {
            string localized = Localization.instance == null ? null : Localization.instance.Localize(token);
            return string.IsNullOrEmpty(localized) || localized.Contains("$KEY_") ? fallback : localized;
        }
    }
}
