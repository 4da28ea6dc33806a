/*
 * Draws a bottom-of-screen bar listing riding controls while the local player sits in a saddle of
 * their own living companion. OnGUI returns early when the player is dead or detached, the HUD is
 * hidden, or any menu, inventory, console, text input, map, dog dialogue or this object's radial
 * menu is open. The label is re-localized at most once per second, so changed key bindings show
 * up.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class HatiRideHint : MonoBehaviour
    {
        private readonly GUIContent controls = new GUIContent();
        private CompanionDogRadialMenu radial;
        /// <summary>
        /// Created lazily inside OnGUI because GUI.skin can only be read there.
        /// </summary>
        private GUIStyle textStyle;
        private float nextTextRefresh;
        private void Awake() { radial = GetComponent<CompanionDogRadialMenu>(); }
        private void OnGUI()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.IsAttached() || Hud.instance == null
                || Hud.IsUserHidden() || (Hud.instance.m_rootObject != null && !Hud.instance.m_rootObject.activeInHierarchy)
                || (Menu.instance != null && Menu.IsVisible()) || (InventoryGui.instance != null && InventoryGui.IsVisible())
                || (Console.instance != null && Console.IsVisible()) || (TextInput.instance != null && TextInput.IsVisible())
                || (Minimap.instance != null && Minimap.IsOpen()) || (Plugin.Instance != null && Plugin.Instance.IsDogDialogueOpen)
                || (radial != null && radial.IsOpen)) return;
            Sadle saddle = player.GetDoodadController() as Sadle;
            HatiMount mount = saddle == null ? null : saddle.GetComponentInParent<HatiMount>();
            CompanionDog dog = mount == null ? null : mount.GetComponent<CompanionDog>();
            // The saddle's parent must carry both the mount and the companion components, and the
            // companion's owner id must equal the local player's.
            if (mount == null || dog == null || dog.LifeState != DogLifeState.Alive
                || dog.OwnerId != player.GetPlayerID() || !saddle.isActiveAndEnabled) return;
            if (textStyle == null)
            {
                textStyle = new GUIStyle(GUI.skin.label) {
                    alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
                textStyle.normal.textColor = new Color(0.95f, 0.98f, 0.97f);
                textStyle.padding = new RectOffset(0, 0, 0, 0);
            }
            HatiTypography.Apply(textStyle, true);
            if (Time.unscaledTime >= nextTextRefresh || string.IsNullOrEmpty(controls.text)) { nextTextRefresh = Time.unscaledTime + 1f;
                controls.text = Localization.instance.Localize(
                    "Shift + $KEY_Use — посадка   ·   $KEY_Jump — прыжок   ·   $KEY_Crouch — слезть");
            }
            // Font size follows screen height: 1080 pixels gives 18, and anything below 840 clamps
            // to 14.
            textStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 60f), 14, 18);
            float width = Mathf.Min(820f, Screen.width - 32f);
            // Width is at most 820 with 16 pixels of margin per side; screens narrower than 96
            // pixels draw nothing.
            if (width < 64f) return;
            float height = textStyle.CalcHeight(controls, width - 32f) + 20f;
            Rect rect = new Rect((Screen.width - width) * 0.5f, Screen.height - height - 16f, width, height);
            // The tint is restored so later GUI drawing is not darkened.
            Color previous = GUI.color;
            GUI.color = new Color(0.08f, 0.10f, 0.12f, 0.92f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = previous;
            GUI.Label(new Rect(rect.x + 16f, rect.y + 10f, width - 32f, height - 20f), controls, textStyle);
        }
    }
}
