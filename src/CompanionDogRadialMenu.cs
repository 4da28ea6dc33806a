/*
 * Shows an eight-sector command wheel for the local player's companion while the wheel key is
 * held, and sends the hovered sector's order when the key is released. Update opens the wheel on
 * key down and captures the aimed prey and stay point at that moment. Each frame it then
 * recomputes the layout and the hovered sector, and closes on Esc, open menus, the dialogue or a
 * changed player. An input lease is held from opening until Close. OnGUI draws a cached ring
 * texture, the sector labels and a help panel below them.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Hold-to-open radial menu. The selected sector is chosen while the key is
    /// held, then its command is executed on release for precise aiming.
    /// </summary>
    public sealed class CompanionDogRadialMenu : MonoBehaviour
    {
        private const int Sectors = 8, TextureSize = 384;
        private const float SectorDegrees = 45f;
        private static readonly string[] Labels = { "Взять", "Рядом", "Место", "Дом здесь",
            "Домой", "Отойди", "Искать", "Ловить рыбу" };
        /// <summary>
        /// Parallel to Labels: sector i sends order Orders[i]. Sector 0 sits at the top, and
        /// indices run clockwise in both the label placement and the ring texture.
        /// </summary>
        private static readonly int[] Orders = { 0, 2, 8, 3, 4, 5, 6, 11 };

        private Player _player;
        /// <summary>
        /// One ring texture per highlight state: index 0 for no selection, index s+1 for sector s.
        /// </summary>
        private readonly Texture2D[] _wheelTextures = new Texture2D[Sectors + 1];
        private readonly HatiInputLease _inputLease = new HatiInputLease();
        private int _selected = -1;
        private readonly HatiWheelSelection _selection = new HatiWheelSelection();
        private Character _aimedPrey;
        private Vector3? _aimedStayPoint;
        private bool _open;
        private GUIStyle _label, _selectedLabel, _centerLabel, _hint;
        private GUIStyle _description, _helpTitle;
        private Texture2D _helpBackground;
        private Vector2 _center;
        private float _radius;

        private void Execute(int sector)
        {
            if (_player == null || Plugin.Instance == null || sector < 0 || sector >= Orders.Length)
                return;
            Player owner = _player;
            // Order 8 (sector 2) needs the point found when the wheel opened; without it, the
            // current order is cancelled and a hint is shown instead.
            if (Orders[sector] == 8 && !_aimedStayPoint.HasValue)
            {
                Plugin.Instance.CancelDogOrder();
                HatiFeedback.Show(owner, "Для «Место» сначала наведи прицел на землю или пол.");
                return;
            }
            // The callback shows the result only if the captured player is still the local one
            // when it runs.
            Plugin.Instance.GiveDogOrder(owner, Orders[sector], _aimedPrey, message =>
            {
                if (owner != null && owner == Player.m_localPlayer)
                    HatiFeedback.Show(owner, message);
            }, _aimedStayPoint);
        }

        internal bool IsOpen { get { return _open; } }

        private void Update()
        {
            if (!_open)
            {
                if (Input.GetKeyDown(HatiControls.Wheel)) TryOpen();
                return;
            }
            if (Plugin.Instance == null || Plugin.Instance.IsDogDialogueOpen
                || _player == null || Player.m_localPlayer != _player
                || HatiInputContext.Unavailable(_player))
            {
                Close(false);
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape) || (Menu.instance != null && Menu.IsVisible())
                || (InventoryGui.instance != null && InventoryGui.IsVisible()))
            {
                Close(false);
                return;
            }
            UpdateLayout();
            UpdateSelection();
            // Releasing the key executes the order; _selected is copied first because Close resets
            // it to -1.
            if (!Input.GetKey(HatiControls.Wheel))
            {
                int selected = _selected;
                Close(false);
                if (selected >= 0) Execute(selected);
            }
        }

        private void TryOpen()
        {
            if (Plugin.Instance == null || Plugin.Instance.IsDogDialogueOpen
                || HatiInputContext.Unavailable(Player.m_localPlayer))
                return;
            // Prey and stay point are captured once at open, so the aim at the moment of pressing
            // the key decides the target.
            _player = Player.m_localPlayer;
            _aimedPrey = CompanionDog.FindAimedPrey(_player);
            _aimedStayPoint = HatiStayPoint.Find(_player);
            UpdateLayout();
            _selected = -1;
            _open = true;
            _inputLease.Acquire();
            Vector3 mouse = Input.mousePosition;
            // Input.mousePosition counts y from the bottom and GUI counts it from the top, so y is
            // flipped; the cursor position at open becomes the reference for later selection.
            _selection.Begin(mouse.x, Screen.height - mouse.y);
        }

        private void UpdateLayout()
        {
            // The radius is the smaller of 30% of the width and 44% of (height minus 210), clamped
            // to 72..180; 1920x1080 gives 180, and 800x600 gives min(240, 171.6) = 171.6.
            _radius = Mathf.Max(72f, Mathf.Min(180f,
                Mathf.Min(Screen.width * 0.30f, (Screen.height - 210f) * 0.44f)));
            _center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        }

        private void UpdateSelection()
        {
            Vector3 mouse = Input.mousePosition;
            _selected = _selection.Select(mouse.x, Screen.height - mouse.y,
                _center.x, _center.y, _radius);
        }

        private void Close(bool keepInputBlocked)
        {
            _open = false;
            _selected = -1;
            // Releasing the lease is skipped only when the caller asks to keep input blocked.
            if (!keepInputBlocked) _inputLease.Release();
        }

        private void OnGUI()
        {
            if (!_open) return;
            // Styles are built lazily here because GUI.skin can only be read inside OnGUI; the
            // description font size, which depends on screen height, is fixed at this first draw.
            if (_label == null) MakeStyles();
            int oldDepth = GUI.depth;
            // A low depth draws this GUI above other OnGUI layers.
            GUI.depth = -1000;
            float diameter = _radius * 2f;
            Rect area = new Rect(_center.x - _radius, _center.y - _radius, diameter, diameter);
            GUI.DrawTexture(area, GetWheelTexture(_selected));
            for (int i = 0; i < Sectors; i++)
            {
                float angle = i * SectorDegrees * Mathf.Deg2Rad;
                // Labels sit at 69% of the radius, with the angle measured clockwise from straight
                // up, which places them in the ring band outside the hub.
                Vector2 position = new Vector2(_center.x + Mathf.Sin(angle) * _radius * 0.69f,
                    _center.y - Mathf.Cos(angle) * _radius * 0.69f);
                GUI.Label(new Rect(position.x - 49f, position.y - 27f, 98f, 54f), Labels[i],
                    i == _selected ? _selectedLabel : _label);
            }
            GUI.Label(new Rect(_center.x - 56f, _center.y - 25f, 112f, 50f), "Отмена",
                _centerLabel);
            DrawExplanation();
            GUI.depth = oldDepth;
        }

        private void DrawExplanation()
        {
            float width = Mathf.Min(490f, Screen.width - 24f);
            string title = _selected < 0 ? "Выбери команду" : Labels[_selected];
            string description = _selected < 0
                ? "Наведи на сектор, чтобы прочитать, что сделает Хати. Для отмены верни курсор в центр или нажми Esc."
                : HatiCommandHelp.Description(Orders[_selected]);
            // Sectors 0 and 2 warn when the target they need was missing at open; otherwise the
            // line tells the player to hold or release the key.
            string execution = _selected == 2 && !_aimedStayPoint.HasValue
                ? "Точка не выбрана: закрой круг и наведи прицел на землю или пол."
                : (_selected == 0 && (_aimedPrey == null || _aimedPrey.IsDead())
                    ? "Цель не выбрана: закрой круг и наведи прицел на добычу."
                    : (_selected < 0 ? HatiControls.KeyName(HatiControls.Wheel) + " — удерживать"
                        : "Отпусти " + HatiControls.KeyName(HatiControls.Wheel) + " — выполнить"));
            float descriptionHeight = _description.CalcHeight(new GUIContent(description), width - 32f);
            float executionHeight = _hint.CalcHeight(new GUIContent(execution), width - 32f);
            // A fixed 54 px covers the title and gaps; for example, a 40 px description and a 20
            // px hint give a 114 px panel placed 16 px above the bottom edge.
            float height = 54f + descriptionHeight + executionHeight;
            float x = _center.x - width * 0.5f, y = Screen.height - height - 16f;
            Rect panel = new Rect(x, y, width, height);
            GUI.DrawTexture(panel, _helpBackground);
            GUI.Label(new Rect(x + 16f, y + 10f, width - 32f, 25f), title, _helpTitle);
            GUI.Label(new Rect(x + 16f, y + 39f, width - 32f, descriptionHeight),
                description, _description);
            GUI.Label(new Rect(x + 16f, y + 44f + descriptionHeight, width - 32f, executionHeight),
                execution, _hint);
        }

        private void MakeStyles()
        {
            _label = new GUIStyle(GUI.skin.label);
            _label.alignment = TextAnchor.MiddleCenter; _label.wordWrap = true;
            _label.fontSize = 16; _label.fontStyle = FontStyle.Bold;
            _label.normal.textColor = new Color(0.89f, 0.94f, 0.93f);
            _selectedLabel = new GUIStyle(_label);
            _selectedLabel.normal.textColor = Color.white;
            _centerLabel = new GUIStyle(_label); _centerLabel.fontSize = 17;
            _hint = new GUIStyle(_label);
            _hint.fontSize = 14; _hint.fontStyle = FontStyle.Normal;
            _hint.alignment = TextAnchor.UpperLeft;
            _hint.normal.textColor = new Color(0.79f, 0.86f, 0.84f);
            _description = new GUIStyle(_hint);
            _description.fontSize = Screen.height < 650 ? 14 : 16;
            _description.normal.textColor = Color.white;
            _helpTitle = new GUIStyle(_description);
            _helpTitle.fontStyle = FontStyle.Bold; _helpTitle.fontSize = 18;
            HatiTypography.Apply(_label, true);
            HatiTypography.Apply(_selectedLabel, true);
            HatiTypography.Apply(_centerLabel, true);
            HatiTypography.Apply(_hint, false);
            HatiTypography.Apply(_description, false);
            HatiTypography.Apply(_helpTitle, true);
            _helpBackground = new Texture2D(1, 1);
            _helpBackground.SetPixel(0, 0, new Color(0.08f, 0.10f, 0.12f, 0.98f));
            _helpBackground.Apply();
        }

        private Texture2D GetWheelTexture(int selected)
        {
            int key = selected + 1;
            if (_wheelTextures[key] != null) return _wheelTextures[key];
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            float center = TextureSize * 0.5f;
            for (int y = 0; y < TextureSize; y++)
                for (int x = 0; x < TextureSize; x++)
                {
                    float dx = x + 0.5f - center, dy = y + 0.5f - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    Color32 color = new Color32(0, 0, 0, 0);
                    // Distances are in texels of the 384 texture: under 58 is the hub, 58 to 185
                    // is the sector ring, and anything beyond is transparent; the whole texture is
                    // then scaled to the computed diameter.
                    if (distance < 58f) color = new Color32(18, 28, 34, 250);
                    else if (distance < 185f)
                    {
                        // Atan2(dx, dy) gives 0° at the top of the texture and grows clockwise,
                        // matching the label placement; adding 22.5° centres each 45° sector on
                        // its label, so sector 0 covers 337.5° to 22.5°.
                        float angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg;
                        if (angle < 0f) angle += 360f;
                        int sector = Mathf.FloorToInt((angle + 22.5f) / SectorDegrees) % Sectors;
                        float offset = Mathf.Repeat(angle + 22.5f, SectorDegrees);
                        // Offsets within 1.2° of a sector edge draw a dark divider; otherwise
                        // sectors alternate between two shades, and the selected sector is
                        // highlighted.
                        if (offset < 1.2f || offset > 43.8f) color = new Color32(12, 20, 25, 240);
                        else if (sector == selected) color = new Color32(45, 127, 108, 250);
                        else if ((sector & 1) == 0) color = new Color32(37, 53, 62, 244);
                        else color = new Color32(42, 59, 67, 244);
                    }
                    pixels[y * TextureSize + x] = color;
                }
            // Applying with makeNoLongerReadable set to true drops the CPU copy of the pixels
            // after upload.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            _wheelTextures[key] = texture; return texture;
        }

        /// <summary>
        /// Losing focus, being disabled or being destroyed while open all close the wheel, so the
        /// input lease is released; OnDestroy also frees the runtime textures, which Unity does not
        /// collect on its own.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus) { if (!hasFocus && _open) Close(false); }
        private void OnDisable() { if (_open) Close(false); }
        private void OnDestroy()
        {
            if (_open) Close(false);
            if (_helpBackground != null) Destroy(_helpBackground);
            for (int i = 0; i < _wheelTextures.Length; i++) if (_wheelTextures[i] != null) Destroy(_wheelTextures[i]);
        }
    }
}
