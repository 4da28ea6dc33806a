/*
 * Runs the companion wolf's on-screen panel: an IMGUI window with tabs for orders, conversation,
 * home, keys and info, a separate backpack view, the wolf's unprompted spoken lines, and key
 * rebinding. Update reads input each frame, finds the owned dog and its saved world record again
 * once a second while the panel is open, and closes the panel when the game state no longer allows
 * it. OnGUI then draws whatever _open, _backpackOpen and _tab select. Writes to the saved record
 * go through SavedDog and CanWriteSaved, which send a network request when the data or control is
 * not yet available. Unprompted lines and chat replies share one capped history and the _lastLine
 * repeat guard in Pick.
 */
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// All panel state is kept in instance fields. _open becomes true only in Open and OpenBackpack
    /// and false only in Close, and the input lease is taken and released alongside those changes.
    /// </summary>
    public sealed class CompanionDogDialogue : MonoBehaviour
    {
        /// <summary>
        /// One chat entry. Role is "user" for the player's question and "assistant" for the wolf's
        /// line. DrawConversation shows every role other than "user" under the wolf's name.
        /// </summary>
        [System.Serializable] private sealed class Message { public string role; public string content; }
        /// <summary>
        /// Filled by SayEvent and Respond and trimmed to the newest 40 entries after each add.
        /// Update clears it when the world instance or the player changes, so lines from one save
        /// never appear in another.
        /// </summary>
        private readonly List<Message> _history = new List<Message>();
        private string _status = "";
        /// <summary>
        /// Acquired when the panel opens and released in Close. OpenBackpack acquires it only when
        /// the panel was not already open, so a single Close always balances it.
        /// </summary>
        private readonly HatiInputLease _inputLease = new HatiInputLease();
        /// <summary>
        /// Ground point read by HatiStayPoint.Find at Open time. RemoteOrder refuses the stay order
        /// (action 8) while this is null, so the player has to aim before opening the panel.
        /// </summary>
        private Vector3? _aimedStayPoint;
        /// <summary>
        /// Target captured at Open for the take-target button. It is not refreshed while the panel
        /// stays open.
        /// </summary>
        private Character _aimedPrey;
        /// <summary>
        /// Time.time at which Update next finds the dog and refreshes the saved record. Open sets
        /// it to 0 so the refresh runs on the first open frame.
        /// </summary>
        private float _nextRemoteRefresh;
        /// <summary>
        /// The loaded dog instance, or null when its part of the world is not loaded. Most panel
        /// paths fall back to the saved ZDO when this is null.
        /// </summary>
        private CompanionDog _dog;
        /// <summary>
        /// Next unprompted-line time. Zero means not yet scheduled, and MaybeSpeak then picks a
        /// first delay.
        /// </summary>
        private float _nextIdleAt;
        /// <summary>
        /// End of the 4-second cooldown that SayEvent sets after every line it speaks.
        /// </summary>
        private float _nextEventAt;
        /// <summary>
        /// The last line Pick returned, used to avoid saying the same line twice in a row. It is
        /// reset together with the history.
        /// </summary>
        private string _lastLine;
        /// <summary>
        /// The ZDOMan instance and player ID the history belongs to. Update compares both every
        /// frame.
        /// </summary>
        private ZDOMan _historyWorld;
        private long _historyOwner;
        /// <summary>
        /// The status text shown last time. DrawStatus scrolls the status box back to the top only
        /// when the text changes.
        /// </summary>
        private string _statusText;
        private bool _open;
        /// <summary>
        /// When true, the backpack view replaces the tabbed layout. Update closes the panel if the
        /// dog is unloaded or more than 4 m away.
        /// </summary>
        private bool _backpackOpen;
        /// <summary>
        /// Two-step confirmation for removing the dog. Open, Close and both confirmation buttons
        /// clear it.
        /// </summary>
        private bool _confirmDismissDog;
        private Vector2 _scroll;
        private Vector2 _backpackScroll;
        private Vector2 _actionsScroll;
        private Vector2 _homeScroll;
        private Vector2 _helpScroll;
        private Vector2 _aboutScroll;
        private bool _aboutDetails;
        private Vector2 _statusScroll;
        /// <summary>
        /// 0 when not rebinding, 1 while waiting for the panel key, 2 while waiting for the
        /// order-wheel key, matching the DrawBindingRow calls. While it is nonzero, Update captures
        /// the next key pressed instead of doing its usual handling.
        /// </summary>
        private int _bindingAction;
        private bool _showCare;
        /// <summary>
        /// Index into the DrawTabs labels: 0 orders, 1 conversation, 2 home, 3 keys, 4 about. Open
        /// resets it to 0.
        /// </summary>
        private int _tab;
        private Rect _windowRect;
        /// <summary>
        /// False until OnGUI first places the window. The rect is also recomputed whenever the
        /// target size differs by more than 1 px, for example after a resolution change.
        /// </summary>
        private bool _windowPositioned;
        /// <summary>
        /// Built lazily by MakeStyles on the first OnGUI call. A null _window means the styles are
        /// not built yet.
        /// </summary>
        private GUIStyle _body, _title, _section, _muted, _button, _primaryButton, _tabStyle, _activeTabStyle, _window, _key;
        /// <summary>
        /// 1×1 textures from Solid, owned by this component and destroyed in OnDestroy.
        /// </summary>
        private Texture2D _background, _buttonBackground, _buttonHover, _activeBackground, _primaryBackground;
        internal bool IsOpen => _open;
        /// <summary>
        /// Order matters here: reset on a world or player change, close on an unavailable input
        /// context, refresh the remote state, speak, then handle key rebinding (which returns
        /// early), and only then handle the normal panel keys and close conditions.
        /// </summary>
        private void Update()
        {
            Player localPlayer = Player.m_localPlayer;
            // A missing player gives owner 0, which never triggers a reset by itself. Only a new
            // ZDOMan instance or a different nonzero player ID clears the history.
            long localOwner = localPlayer == null ? 0L : localPlayer.GetPlayerID();
            if (!ReferenceEquals(_historyWorld, ZDOMan.instance) || localOwner != 0L && _historyOwner != localOwner)
            {
                _history.Clear(); _historyWorld = ZDOMan.instance; _historyOwner = localOwner;
                // Zeroing both timers reschedules unprompted speech from scratch. The panel is
                // closed so it cannot show data from the previous world.
                _nextIdleAt = 0f; _nextEventAt = 0f; _lastLine = null; if (_open) Close();
            }
            // Returns before MaybeSpeak and the key handling, so nothing else runs on a frame when
            // the input context is unavailable.
            if (_open && HatiInputContext.Unavailable(localPlayer)) { Close(); return; }
            // Runs at most once a second and is skipped in the backpack view, which keeps the dog
            // given to it by OpenBackpack.
            if (_open && !_backpackOpen && localPlayer != null && Time.time >= _nextRemoteRefresh)
            {
                _nextRemoteRefresh = Time.time + 1f;
                _dog = Plugin.Instance.FindOwnedDog(localPlayer);
                ZDO freshSaved = SavedDog();
                // If the player's saved record is known, CanControl is called on it at each
                // refresh. If no record is known, a request for the dog's data is sent instead, so
                // the welcome view can turn into the real tabs once data arrives.
                if (freshSaved != null) CompanionDogOrders.CanControl(freshSaved, localPlayer);
                else CompanionDogNetwork.Request(localPlayer, null);
            }
            // Runs every frame whether or not the panel is open. MaybeSpeak itself returns early
            // while the panel is open.
            MaybeSpeak();
            // Rebinding takes priority over everything below. The early return means Escape
            // cancels the binding instead of closing the panel, and pressing the current panel key
            // is captured as a new binding instead of toggling the panel.
            if (_open && _bindingAction != 0)
            {
                // TrySet gets true when rebinding the panel key and false for the wheel. If TrySet
                // fails, binding mode stays active and its message is shown, so the player can
                // press another key.
                if (Input.GetKeyDown(KeyCode.Escape)) { _bindingAction = 0; _status = "Назначение отменено. Кнопки не изменены."; }
                else { KeyCode pressed = HatiControls.PressedKey(); if (pressed != KeyCode.None) { string message; if (HatiControls.TrySet(_bindingAction == 1, pressed, out message)) _bindingAction = 0; _status = message; } }
                // Even during rebinding, the panel closes on death, a missing player, or when the
                // game menu or inventory becomes visible.
                if (localPlayer == null || localPlayer.IsDead() || Menu.instance != null && Menu.IsVisible() || InventoryGui.instance != null && InventoryGui.IsVisible()) Close();
                return;
            }
            // Escape closes the panel, and the return stops the panel key check on the same frame
            // from reopening it.
            if (_open && Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            // The panel key toggles the panel. Open can still refuse, for example while the radial
            // menu is open.
            if (Input.GetKeyDown(HatiControls.Panel)) { if (_open) Close(); else Open(); }
            if (_open && (Menu.instance != null && Menu.IsVisible() || InventoryGui.instance != null && InventoryGui.IsVisible())) Close();
            // The backpack view closes when the dog is unloaded or more than 4 m away, the same
            // range OpenBackpack requires.
            if (_open && (localPlayer == null || localPlayer.IsDead() || _backpackOpen && (_dog == null || Vector3.Distance(localPlayer.transform.position, _dog.transform.position) > 4f))) Close();
        }

        /// <summary>
        /// Schedules and speaks unprompted lines. For example, the first call at time 10 sets the
        /// idle time to 45–70. Once that time passes, the next one is set 100–160 s later before
        /// any other checks, so a failed check (dog too far, player dead) waits a full interval.
        /// </summary>
        private void MaybeSpeak()
        {
            if (_nextIdleAt <= 0f) _nextIdleAt = Time.time + Random.Range(35f, 60f);
            // While the panel is open the scheduled time is not moved forward, so a line can fire
            // on the first frame after the panel closes.
            if (Time.time < _nextIdleAt || _open || Plugin.Instance == null) return;
            _nextIdleAt = Time.time + Random.Range(100f, 160f);
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene()) return;
            CompanionDog dog = Plugin.Instance.FindOwnedDog(player);
            // Only a living dog within 10 m speaks unprompted. SayEvent applies its own wider 20 m
            // limit.
            if (dog == null || dog.LifeState != DogLifeState.Alive || Vector3.Distance(player.transform.position, dog.transform.position) > 10f) return;
            // Unprompted lines play only at speech setting 0, the first option in the speech row
            // of DrawPreferences. Settings 1 and 2 suppress them here.
            if (HatiPreferences.Value(dog.GetZdo(), "aifriend.dog.speech", 0) != 0) return;
            Humanoid humanoid = dog.GetComponent<Humanoid>();
            if (humanoid == null) return;
            string[] lines;
            // The cases are checked in priority order: health below 40%, an enemy within 16 m of
            // the player, rain, night, then the dog's mode. Only the first match supplies lines.
            // Follow and any other mode use the general set.
            if (humanoid.GetHealthPercentage() < 0.4f) lines = new[] { "Лапы ноют. Побуду рядом, пока отдышусь.", "Мне бы передохнуть. Но я тебя не брошу.", "Эх, потрепали меня. Держусь за тобой." };
            else if (BaseAI.FindClosestEnemy(humanoid, player.transform.position, 16f) != null) lines = new[] { "Чую врага. Я рядом.", "Здесь неспокойно. Держись ближе.", "Я слежу за ним." };
            else if (EnvMan.instance != null && EnvMan.IsWet()) lines = new[] { "Шерсть промокла. Но запахи дождь не смыл.", "Дождь шумит, а я всё равно тебя слышу.", "Под дождём и следы читаются иначе." };
            else if (EnvMan.instance != null && EnvMan.IsNight()) lines = new[] { "Ночью мой нос полезнее твоих глаз.", "Темно, зато я рядом.", "Слушай лес. Ночью он говорит тише." };
            else if (dog.Mode == DogMode.Hunt) lines = new[] { "Нос по ветру. Жду твоего знака.", "Покажи цель — возьму след.", "На охоте лучше слушать лес." };
            else if (dog.Mode == DogMode.Gather) lines = new[] { "Гляжу, что можно подобрать.", "Нос занят делом. Если что найду — понесу.", "Здесь столько запахов, что глаза не нужны." };
            else if (dog.Mode == DogMode.Kennel || dog.Mode == DogMode.Home) lines = new[] { "Дом пахнет лучше любого леса.", "Я немного переведу дух.", "Хорошо знать, куда возвращаться." };
            else if (dog.Mode == DogMode.Guard || dog.Mode == DogMode.Stay) lines = new[] { "Я здесь. Жду твоего знака.", "Устроюсь поудобнее и послушаю лес.", "Слушаю, что творится вокруг." };
            else lines = new[] {
                    "Я рядом. Иду по твоему следу.", "У тебя меч. У меня зубы. Хорошо собрались.",
                    "Не торопись. Я всё равно тебя догоню.",
                    "Хорошая дорога та, по которой идём вместе.",
                    "Волка ноги кормят. А иногда — твой карман.",
                    "Солнце пока не трогаю. У нас ещё дела.",
                    "Не все тропы ведут домой. Хорошо, что я помню запах."
                };
            // SayEvent still applies its cooldown, distance and speech-setting checks, so a line
            // picked here may not be shown.
            SayEvent(dog, Pick(lines));
        }

        /// <summary>
        /// Picks a random line but never the same one twice in a row. For example, with three lines
        /// and _lastLine equal to lines[2], a roll of 2 moves to (2 + 1) % 3 = 0. A single-line
        /// array always returns that line.
        /// </summary>
        private string Pick(string[] lines)
        {
            int index = Random.Range(0, lines.Length);
            if (lines.Length > 1 && lines[index] == _lastLine) index = (index + 1) % lines.Length;
            _lastLine = lines[index];
            return _lastLine;
        }

        /// <summary>
        /// Shows a line as the dog's speech and records it in the history. Interactive lines
        /// (replies in Respond) skip every gate except ownership and an empty string.
        /// </summary>
        internal void SayEvent(CompanionDog dog, string speech, bool interactive = false)
        {
            Player player = Player.m_localPlayer;
            // Only dogs owned by the local player speak. Null or empty speech is dropped.
            if (dog == null || player == null || dog.OwnerId != player.GetPlayerID() || string.IsNullOrEmpty(speech)) return;
            // Non-interactive lines are dropped during the 4 s cooldown, at speech setting 2,
            // beyond 20 m, and while the player is dead, teleporting or in a cutscene.
            if (!interactive && (Time.time < _nextEventAt || HatiPreferences.Value(dog.GetZdo(), "aifriend.dog.speech", 0) == 2 ||
                Vector3.Distance(player.transform.position, dog.transform.position) > 20f ||
                player.IsDead() || player.IsTeleporting() || player.InCutscene())) return;
            // Set for interactive lines too, so a chat reply delays the next event line by 4 s.
            _nextEventAt = Time.time + 4f;
            Talker talker = dog.GetComponent<Talker>();
            // Uses the dog's Talker for a speech bubble when it has one. Otherwise it falls back
            // to a top-left HUD message prefixed with the dog's name.
            if (talker != null) talker.Say(Talker.Type.Normal, speech);
            else player.Message(MessageHud.MessageType.TopLeft, "Хати: " + speech);
            _history.Add(new Message { role = "assistant", content = speech });
            // Keeps the newest 40 entries. For example, at 42 entries, RemoveRange(0, 2) drops the
            // two oldest.
            if (_history.Count > 40) _history.RemoveRange(0, _history.Count - 40);
            // Setting a very large vertical offset makes the conversation view show its newest
            // entry.
            _scroll.y = float.MaxValue;
        }

        /// <summary>
        /// Returns the saved ZDO for the local player's dog. It prefers the loaded dog's ZDO, then
        /// the lifecycle component's tracked record, then the network's known record when there is
        /// no lifecycle component.
        /// </summary>
        private ZDO SavedDog()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || Plugin.Instance == null) return null;
            CompanionDogLifecycle lifecycle = Plugin.Instance.GetComponent<CompanionDogLifecycle>();
            ZDO zdo = _dog != null ? _dog.GetZdo() : lifecycle == null ? CompanionDogNetwork.KnownDog(localPlayer) : lifecycle.TrackedDog(localPlayer);
            // Whatever the source, the record is accepted only if its stored owner equals this
            // player's ID. Otherwise null is returned, which callers treat as "no dog yet".
            return zdo != null && zdo.GetLong("aifriend.dog.owner", 0L) == localPlayer.GetPlayerID() ? zdo : null;
        }

        /// <summary>
        /// Returns true only when a record exists and CanControl allows this player to write to it.
        /// Otherwise it sends a request for data or control and sets a "try again in a moment"
        /// status. Callers must not write when it returns false.
        /// </summary>
        private bool CanWriteSaved(out ZDO zdo)
        {
            zdo = SavedDog();
            if (zdo != null && CompanionDogOrders.CanControl(zdo, Player.m_localPlayer)) return true;
            CompanionDogNetwork.Request(Player.m_localPlayer, zdo);
            _status = "Получаем сведения и управление Хати. Повтори через пару секунд.";
            return false;
        }

        /// <summary>
        /// Stores the player's current position under the given key in the saved record. The home
        /// tab uses it for the kennel, home and unload-point keys.
        /// </summary>
        private void MarkPlace(string key)
        {
            if (!CanWriteSaved(out ZDO zdo)) return;
            // Player.m_localPlayer is non-null here because SavedDog, called through
            // CanWriteSaved, returns null without a player.
            zdo.Set(key, Player.m_localPlayer.transform.position);
            _status = "Хати запомнил это место.";
        }

        /// <summary>
        /// Sends an order through the plugin, and its reply replaces the status. The aimed stay
        /// point is passed with every action, not only with the stay order.
        /// </summary>
        private void RemoteOrder(int action)
        {
            // The stay order needs a point aimed at before the panel opened. Without one it is
            // refused with instructions and nothing is sent.
            if (action == 8 && !_aimedStayPoint.HasValue)
                _status = "Закрой панель, наведи прицел на землю или пол и снова открой её для команды «Место».";
            else
            {
                _status = "Передаём приказ Хати…";
                Plugin.Instance.GiveDogOrder(Player.m_localPlayer, action, null,
                    message => _status = message,
                    _aimedStayPoint);
            }
        }

        /// <summary>
        /// Opens the tabbed panel. It refuses when input is unavailable, the plugin is missing, or
        /// the radial menu is open. It captures the aimed point and prey at this moment, because
        /// the cursor is free while the panel is open.
        /// </summary>
        private void Open()
        {
            Player player = Player.m_localPlayer;
            if (HatiInputContext.Unavailable(player) || Plugin.Instance == null) return;
            CompanionDogRadialMenu radial = Plugin.Instance.GetComponent<CompanionDogRadialMenu>();
            if (radial != null && radial.IsOpen) return;
            _aimedStayPoint = HatiStayPoint.Find(player);
            _aimedPrey = CompanionDog.FindAimedPrey(player);
            _dog = Plugin.Instance.FindOwnedDog(player);
            // Zero forces Update to refresh on the next frame.
            _nextRemoteRefresh = 0f;
            // Asks for the dog's data right away when no owned record is known, so the welcome
            // view can update.
            if (SavedDog() == null) CompanionDogNetwork.Request(player, null);
            // Every open starts on the orders tab with the backpack view and dismissal
            // confirmation cleared.
            _open = true; _backpackOpen = false; _confirmDismissDog = false; _tab = 0;
            // A downed dog gets a hint naming the game's Use key, with "E" shown when no binding
            // name is available.
            _status = _dog != null && _dog.IsDowned
                ? "Хати ранен. Подойди с мясом или рыбой и нажми " + HatiControls.GameKey("$KEY_Use", "E") + ", чтобы поднять его."
                : "";
            _inputLease.Acquire();
        }

        /// <summary>
        /// Opens the backpack view for a dog that is alive, owned by the local player and within 4
        /// m. Otherwise it does nothing.
        /// </summary>
        public void OpenBackpack(CompanionDog dog)
        {
            Player player = Player.m_localPlayer;
            if (HatiInputContext.Unavailable(player) || dog == null || dog.LifeState != DogLifeState.Alive || dog.OwnerId != player.GetPlayerID() ||
                Vector3.Distance(player.transform.position, dog.transform.position) > 4f) return;
            _dog = dog;
            // The dog's record is passed to CanControl before the view opens. The "take all"
            // button stays disabled until this client owns the dog's net view.
            CompanionDogOrders.CanControl(dog.GetZdo(), player);
            _backpackOpen = true;
            _status = "";
            // If the panel is already open, the backpack replaces the current tab without taking a
            // second lease.
            if (!_open) { _open = true; _inputLease.Acquire(); }
        }

        /// <summary>
        /// Closes the panel and drops any pending rebind or dismissal confirmation. _backpackOpen
        /// and _tab are left as they are, and Open resets them.
        /// </summary>
        private void Close()
        {
            _open = false;
            _bindingAction = 0;
            _confirmDismissDog = false;
            _inputLease.Release();
        }

        /// <summary>
        /// Losing window focus closes the panel so the input lease is not held while the game is in
        /// the background.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus) { if (!hasFocus && _open) Close(); }

        private void OnDisable() { if (_open) Close(); }

        /// <summary>
        /// Closes first to release the lease, then frees the 1×1 textures made in MakeStyles.
        /// </summary>
        private void OnDestroy()
        {
            if (_open) Close();
            foreach (Texture2D texture in new[] { _background, _buttonBackground, _buttonHover, _activeBackground, _primaryBackground })
                if (texture != null) Destroy(texture);
        }

        /// <summary>
        /// Draws the window. For example, on a 1920×1080 screen the size is min(500, 1888) ×
        /// min(740, 1048) = 500×740, placed at x = 1920 − 500 − 16 = 1404 and y = (1080 − 740) / 2
        /// = 170.
        /// </summary>
        private void OnGUI()
        {
            if (!_open) return;
            // GUI.skin can only be read inside OnGUI, so the styles are built here on the first
            // draw rather than in Awake.
            if (_window == null) MakeStyles();
            float width = Mathf.Min(500f, Screen.width - 32f);
            float height = Mathf.Min(740f, Screen.height - 32f);
            // On very small screens, for example 200 px wide giving 168 < 180, the panel closes
            // instead of drawing a cramped window.
            if (width < 180f || height < 180f) { Close(); return; }
            if (!_windowPositioned || Mathf.Abs(_windowRect.width - width) > 1f || Mathf.Abs(_windowRect.height - height) > 1f)
            {
                _windowRect = new Rect(Screen.width - width - 16f, (Screen.height - height) / 2f, width, height);
                _windowPositioned = true;
            }
            // 204612 is the fixed window ID. GUI.Window returns the rect after any drag done in
            // DrawWindow.
            _windowRect = GUI.Window(204612, _windowRect, DrawWindow, "", _window);
            // Clamping keeps the whole window on screen after a drag.
            _windowRect.x = Mathf.Clamp(_windowRect.x, 0f, Screen.width - width);
            _windowRect.y = Mathf.Clamp(_windowRect.y, 0f, Screen.height - height);
        }

        /// <summary>
        /// Builds a 1×1 solid-colour texture used as a style background. Apply uploads the pixel so
        /// the texture can be drawn.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Later styles are copied from earlier ones (title, section and muted from body; primary
        /// and tab from button; key from section), so a base style must be fully set up before it
        /// is copied. HatiTypography.Apply gets true for headings and buttons and false for the
        /// window, body and muted text.
        /// </summary>
        private void MakeStyles()
        {
            _background = Solid(new Color(0.08f, 0.1f, 0.12f, 0.98f));
            _buttonBackground = Solid(new Color(0.17f, 0.2f, 0.22f));
            _buttonHover = Solid(new Color(0.23f, 0.28f, 0.29f));
            _activeBackground = Solid(new Color(0.32f, 0.28f, 0.18f));
            _primaryBackground = Solid(new Color(0.39f, 0.32f, 0.18f));
            _window = new GUIStyle(GUI.skin.window) { padding = new RectOffset(24, 24, 20, 20) };
            _window.normal.background = _background;
            _body = new GUIStyle(GUI.skin.label) { wordWrap = true, fontSize = 16, richText = true };
            _body.normal.textColor = Color.white;
            _title = new GUIStyle(_body) { fontSize = 26, fontStyle = FontStyle.Bold };
            _section = new GUIStyle(_body) { fontSize = 19, fontStyle = FontStyle.Bold };
            _muted = new GUIStyle(_body) { fontSize = 15 };
            _muted.normal.textColor = new Color(0.79f, 0.86f, 0.84f);
            _button = new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Normal, wordWrap = true, padding = new RectOffset(10, 10, 8, 8) };
            _button.normal.background = _buttonBackground;
            _button.hover.background = _buttonHover;
            _button.active.background = _activeBackground;
            // The focused state uses the hover background so a button with keyboard focus does not
            // fall back to the skin's default look.
            _button.focused.background = _buttonHover;
            _button.normal.textColor = Color.white;
            _button.hover.textColor = Color.white;
            _button.active.textColor = Color.white;
            _button.focused.textColor = Color.white;
            _primaryButton = new GUIStyle(_button);
            _primaryButton.normal.background = _primaryBackground;
            _tabStyle = new GUIStyle(_button) { fontSize = 15 };
            _activeTabStyle = new GUIStyle(_tabStyle);
            _activeTabStyle.normal.background = _activeBackground;
            _key = new GUIStyle(_section) { fontSize = 15 };
            _key.normal.textColor = new Color(0.92f, 0.82f, 0.58f);
            HatiTypography.Apply(_window, false);
            HatiTypography.Apply(_body, false);
            HatiTypography.Apply(_title, true);
            HatiTypography.Apply(_section, true);
            HatiTypography.Apply(_muted, false);
            HatiTypography.Apply(_button, true);
            HatiTypography.Apply(_primaryButton, true);
            HatiTypography.Apply(_tabStyle, true);
            HatiTypography.Apply(_activeTabStyle, true);
            HatiTypography.Apply(_key, true);
        }

        /// <summary>
        /// Chooses the view. The backpack replaces the tabs. The keys and about tabs work without a
        /// saved record, while orders, conversation and home show the welcome screen until SavedDog
        /// finds the player's dog.
        /// </summary>
        private void DrawWindow(int id)
        {
            GUILayout.BeginVertical();
            DrawHeader();
            GUILayout.Space(14f);
            if (_backpackOpen) DrawBackpack();
            else
            {
                DrawTabs();
                GUILayout.Space(14f);
                if (_tab == 3) DrawControls();
                else if (_tab == 4) DrawAbout();
                else if (SavedDog() == null) DrawWelcome();
                else if (_tab == 0) DrawActions();
                else if (_tab == 1) DrawConversation();
                else DrawHome();
            }
            GUILayout.EndVertical();
            // Only the top-left 230×55 strip, where the title sits, drags the window.
            GUI.DragWindow(new Rect(0f, 0f, 230f, 55f));
        }

        /// <summary>
        /// Draws the title, a close button and, outside the backpack view, a status line built from
        /// the saved mode plus live health when the dog is loaded.
        /// </summary>
        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(_backpackOpen ? "Карман Хати" : "Хати", _title);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Закрыть", _button, GUILayout.Width(90f), GUILayout.Height(36f))) Close();
            GUILayout.EndHorizontal();
            if (_backpackOpen) return;
            Humanoid humanoid = _dog == null ? null : _dog.GetComponent<Humanoid>();
            // Health appears only when the loaded dog has a Humanoid. The food tier is added as
            // "n/3" only when it is above 0.
            string health = humanoid == null ? "" : " · здоровье " + humanoid.GetHealth().ToString("0") + "/" + humanoid.GetMaxHealth().ToString("0") +
                (_dog.FoodTier > 0 ? " · еда " + _dog.FoodTier + "/3" : "");
            ZDO saved = SavedDog();
            // The mode comes from the saved record, so it still shows while the dog is unloaded,
            // and then a suffix says orders still work from afar.
            GUILayout.Label(saved == null ? "Твой волк-компаньон"
                : ModeLabel((DogMode)saved.GetInt("aifriend.dog.mode", 0)) + health + (_dog == null ? " · далеко, команды доступны" : ""), _muted);
        }

        /// <summary>
        /// Maps modes to short labels. Follow and any mode not listed get the default label.
        /// </summary>
        private static string ModeLabel(DogMode mode)
        {
            switch (mode)
            {
                case DogMode.Stay: return "Ждёт";
                case DogMode.Hunt: return "Охотится";
                case DogMode.Fish: return "Ловит рыбу";
                case DogMode.Gather: return "Ищет добычу";
                case DogMode.Kennel: return "У будки";
                case DogMode.Guard: return "Охраняет";
                case DogMode.Home: return "Идёт домой";
                case DogMode.Away: return "Отошёл";
                default: return "Рядом";
            }
        }

        /// <summary>
        /// Draws the five tab buttons. A click switches the tab and clears the status so it does
        /// not carry over.
        /// </summary>
        private void DrawTabs()
        {
            string[] tabs = { "Приказы", "Разговор", "Дом", "Клавиши", "О Хати" };
            GUILayout.BeginHorizontal();
            for (int i = 0; i < tabs.Length; i++)
                if (GUILayout.Button(tabs[i], _tab == i ? _activeTabStyle : _tabStyle, GUILayout.Height(42f))) { _tab = i; _status = ""; }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Draws either the short or the detailed info text inside one scroll view. Each branch
        /// must call EndScrollView and DrawStatus exactly once, which is why the short branch
        /// returns early.
        /// </summary>
        private void DrawAbout()
        {
            _aboutScroll = GUILayout.BeginScrollView(_aboutScroll, GUILayout.ExpandHeight(true));
            GUILayout.Label("Хати — спутник викинга", _section);
            GUILayout.Space(6f);
            GUILayout.Label("Большой белый волк, связавший свой путь с твоим. Защищает, берёт след и несёт добычу. Под луной его клыки становятся опаснее.", _body);
            ZDO saved = SavedDog();
            if (saved != null)
            {
                GUILayout.Space(8f);
                // The current state line appears only when a saved record exists.
                GUILayout.Label(HatiStatus.Describe(saved), _key);
            }
            GUILayout.Space(12f);
            // Switching between short and detailed text resets the scroll position to the top.
            if (GUILayout.Button(_aboutDetails ? "Краткая памятка" : "Точные бонусы и правила", _button, GUILayout.Height(44f)))
            {
                _aboutDetails = !_aboutDetails;
                _aboutScroll = Vector2.zero;
            }
            // The game's Use key, with "E" as the fallback, inserted into several texts below.
            string use = HatiControls.GameKey("$KEY_Use", "E");
            if (!_aboutDetails)
            {
                AboutSection("Дары волка", "<b>Здоровье, защита и запас сил верхом — ×2</b> от лучших замеченных показателей хозяина. Рекорды не исчезают после твоей смерти. Укус — <b>×1,5–2</b> от лучшего среднего урона оружия с учётом навыка хозяина: раненый Хати кусает сильнее, ночью — ещё ×2. Разброс каждого укуса ±10%. Предел укуса: 200 днём / 300 ночью; по боссам половина. Урон по дереву/камню не учитывается. Укусы вызывают кровотечение и лечат его. Крадётся тише тебя; холод, яд и горение не изнуряют, прямые атаки ранят. Рассеивает туман: радиус ×1,5 от светлячка, даже при тяжёлом ранении.");
                AboutSection("Твой след, твой приказ", "Защита — враги в 5 м и видимые существа, уже атакующие тебя или Хати; агрессия — враги и дичь поблизости; пассивность — без самостоятельных атак. <b>«Взять» атакует даже в пассивности.</b> «Место» — точка под прицелом; «Рядом» отменяет ожидание. Карман — <b>15 ячеек / 150 веса</b>. Собирает добычу, ягоды и грибы, ловит настоящую рыбу на глубине до 4 м; не рубит, не копает. Выгрузка — <b>на землю, не в сундук</b>.");
                AboutSection("Забота о спутнике", "Животная еда, яйца, кости и трофеи лечат до полного HP; максимум 3 порции за цикл. Наведи на Хати рядом и используй выбранный предмет. Редкие кости/головы не тратит сам. Покой и будка тоже лечат. Если упал — <b>до ближайшего рассвета</b> на спасение едой через клавишу взаимодействия. Не успел — вернётся домой следующим рассветом и догонит. Вызов не заменяет поднятие. Дом и будку нужно отметить; укрытие строишь сам.");
                AboutSection("Дорога зовёт", "Седло на верстаке: <b>10 оленьих шкур + 20 обрывков кожи + стак костей</b>; затем используй на Хати. Верхом ходьба, бег и плавание — ×2, прыжок зависит от хозяина. Вода не тратит его силы. Догоняет после отставания и твоего возрождения; за кораблём плывёт следом, без посадки и переноса на палубу. <b>В подземельях Хати размером с обычного волка, сражается рядом; верхом нельзя. Снаружи снова большой и ездовой, седло сохраняется. F6 → настройки: «Со мной / Ждать снаружи».</b> Три «Рядом» за 5 секунд — перенос к тебе; три «Отойди» — от тебя. Только на свободную сухую точку.");
                AboutSection("Первый зов", HatiControls.KeyName(HatiControls.Panel) + " → «Позвать Хати». " +
                    HatiControls.KeyName(HatiControls.Wheel) + " — удерживать для приказов; центр или Esc — отмена. " +
                    use + " рядом — карман, Shift + взаимодействие — сесть. Все назначения — в «Клавиши»; точные ограничения — выше, в подробностях.");
                GUILayout.EndScrollView();
                DrawStatus("Краткая памятка. Точные бонусы, лечение и ограничения — в подробностях.");
                return;
            }
            AboutSection("Дары волка", "<b>Здоровье и защита ×2</b> от лучших замеченных значений хозяина. Сила оружия и выносливость тоже запоминаются: смерть, снятая броня и закончившаяся еда не стирают рекорды. Снижение урона от этой защиты ограничено 65%.");
            AboutText("<b>Укус ×1,5–2</b> от лучшего замеченного среднего урона оружия с учётом навыка хозяина: чем меньше HP, тем сильнее. <b>Ночью укус ещё ×2.</b> Итоговый укус не выше 200 днём / 300 ночью, по боссам ×0,5 (до 100/150). Скрытый удар и оглушение не увеличивают эту кривую. Каждый укус получает разброс ±10% в пределах указанных ограничений. Среднее берётся из игрового диапазона урона по навыку. Старый рекорд урона пересчитан: возьми лучшее оружие в руки; здоровье и броня сохранены. Кровотечение: 3 тика через 2 с, всего 20% урона укуса (не более 12 HP); новый укус обновляет рану без складывания. Лечит Хати на базовые 2/3/5% его максимального HP при здоровье ≥70% / 40–70% / ниже 40%. Сила врага умножает лечение на отношение его максимального HP к максимальному HP Хати (предел ×0,5–2). Равный по максимальному HP враг даёт прежнее лечение, слабый — меньше, сильный — больше. Не превышает нанесённый урон или недостающий HP; кровотечение не лечит.");
            AboutText("Не страдает от обычных эффектов холода, замерзания, яда, сырости, горения, дыма, смолы и периодического урона духа/молнии. Прямые атаки всё ещё ранят; неизвестные эффекты других модов могут действовать. Крадётся тише хозяина. Под недосягаемым воздушным врагом пробует уклоняться по дуге на суше рядом с тобой; при снижении врага снова кусает. Уклонение не гарантирует отвлечения или избегания урона.");
            AboutText("Под именем Хати показано текущее занятие. Если идти прямо на него, в безопасной обстановке он ненадолго отойдёт в сторону, затем продолжит приказ; отмеченное место не меняется. При кормлении стоя он не отходит. Если проход закрыт с обеих сторон, Хати не телепортируется сквозь стены. Сбор сообщает, когда рядом нет доступных ягод и грибов.");
            AboutText("Хати автоматически рассеивает туман вокруг себя: радиус в покое в 1,5 раза больше штатного светлячка. На ходу аура смещается вперёд и расширяется до удвоенного базового радиуса, чтобы раньше рассеивать туман. Работает во всех режимах и верхом, пока Хати жив и активен; сохраняется при тяжёлом ранении и ожидании рассвета. Если выбран режим ожидания снаружи, скрывается вместе с Хати. Светлячок или топливо хозяину не нужны. Обычный светлячок не изменён.");
            AboutSection("Характер и приказы", "<b>Защита:</b> атакует видимых агрессивных существ в 5 м от тебя, включая диких волков. Если враг уже выбрал тебя или Хати целью, защищает и на расстоянии до 200 м; при HP ниже 20% остаётся только ближняя защита хозяина. <b>Агрессия:</b> сам нападает на врагов и дикую дичь поблизости. <b>Пассивность:</b> сам не начинает бой. Игроков и приручённых животных не выбирает в добычу.");
            AboutText("<b>«Взять» — прямой приказ</b> на цель под прицелом (до 200 м), даже в пассивности; погоня длится до 2 минут. «Место» ведёт к указанной земле или полу. В боевых режимах защищает место и возвращается после боя. Новая команда отменяет прежнюю охоту, самостоятельный сбор и выгрузку. Полный карман не отменяет «Место», «Домой» и «Отойди»; выгрузку можно попросить отдельно. «Рядом» отменяет ожидание. В походе при HP ниже 20% отступает, но близкая угроза хозяину важнее.");
            AboutSection("Забота и раны", "<b>Мясо или рыба:</b> 1 кусок — 10 HP/5 с, 2 — 20 HP/5 с, 3 — 30 HP/4 с. Первое лечение сразу, затем до полного HP; максимум 3 куска за цикл. Наводи на видимое тело Хати рядом: карман, посадка и кормление не требуют искать маленький коллайдер. Используй еду из своего инвентаря или панели быстрого доступа. Сундуки и двери под прицелом имеют приоритет; стены блокируют взаимодействие.");
            AboutText("Ест сырое/готовое мясо, рыбу, хвосты шеек, яйца, внутренности, мешки с кровью, гнилое мясо, сосиски и животные блюда; обломки костей, иссохшие/обугленные кости и трофеи существ — выбранным предметом. Наведи на своего Хати в 4 м и используй корм с панели быстрого доступа/инвентаря. Упавшего можно поднять тем же способом. Кнопка кормления и поднятие взаимодействием выбирают обычную еду, не кости/головы. Кормление — выбранным предметом; добычу сам не ест. 1 порция: +10 HP/5 с, 2: +20 HP/5 с, 3: +30 HP/4 с, до 100% HP; первый тик сразу. Бой не отменяет пищевой реген; сон ускоряет его по времени мира.");
            AboutText("Хати получает только прямой урон от врагов. Лава, кипящее море, падения, дым и периодический урон не отнимают HP. Защита не распространяется на всадника.");
            AboutText("Вне боя: после 20 с стояния +40 HP каждые 5 с; при движении +10 HP каждые 5 с. Бой и урон сбрасывают отсчёт. Лечение до полного HP. При тяжёлом ранении лежит: <b>до ближайшего рассвета</b> на спасение едой через " + use + ". Встаёт с 35% HP (не менее 10). Если не успеть, возвращается домой следующим рассветом с 50% HP (не менее 15), затем догоняет тебя.");
            AboutSection("Добыча и дом", "<b>Карман: 15 ячеек, 150 веса.</b> «Искать» подбирает лежащие вещи, кроме оружия и брони, и собирает ягоды/грибы. «Ловить рыбу» ищет настоящую рыбу до 30 м от хозяина на глубине до 1,5 м, ныряет и кладёт улов в карман. Рыбу на крючке не трогает. Полный карман приостанавливает сбор. После охоты собирает выпавшую добычу. Сам не рубит деревья, не добывает руду и не готовит.");
            AboutText("После первого вызова в «Дом» отметь дом, будку и место выгрузки. Место призыва не становится базой автоматически. Без отмеченного дома на рассвете ждёт тебя на суше. Отметка не строит укрытие. «Домой» ведёт в будку, иначе к дому. <b>Выгрузка оставляет вещи на земле, не в сундуке.</b> В защите/агрессии помогает приручённым животным под атакой: рядом с хозяином (20 м) или на базе. Преследование ограничено 40 м от Хати, хозяин важнее; в пассивности не вступает в бой. В безопасном месте садится и засыпает; «Рядом» зовёт обратно. Удаление Хати доступно с подтверждением и оставляет его вещи рядом.");
            AboutSection("В пути и верхом", "Седло на верстаке: <b>10 оленьих шкур + 20 обрывков кожи + полный стак костей.</b> Используй седло на Хати рядом. Верхом ходьба, бег и плавание — ×2 от соответствующей скорости хозяина; выносливость — ×2 от лучшего запаса, прыжок зависит от хозяина. В воде выносливость не тратится.");
            AboutText("Следуя за тобой, при отставании более 100 м или долгом застревании пытается догнать вне кадра. После твоего возрождения тоже догоняет. За кораблём плывёт следом, не садится и не переносится на палубу. Обычное догоняющее ТП ждёт, пока ты вернёшься на сушу. <b>В подземелье следует обычным волком, без верховой езды.</b> Здоровье, карман, седло и характеристики сохранены. Снаружи прежний размер и езда. В настройках можно выбрать ожидание снаружи — тогда скрыт и защищён. «Место» удерживает на точке; для выхода вместе дай «Рядом». В тесных коридорах держится в 2 м, вне боя после 8 секунд застревания пробует безопасный перенос рядом. «Место» запрещает догоняющее ТП после портала. На сервере иногда нужно дождаться управления и повторить действие. Три «Рядом» за 5 секунд — перенос к тебе; три «Отойди» — на 10–18 м от тебя с ожиданием. Нужна свободная сухая точка, на корабль не переносится.");
            AboutSection("Как позвать", HatiControls.KeyName(HatiControls.Panel) + " → «Позвать Хати» создаёт своего волка или зовёт существующего, не делая второго. Вызов не поднимает раненого и не отменяет ожидание рассвета. " +
                HatiControls.KeyName(HatiControls.Wheel) + " — удерживать, выбрать приказ и отпустить; центр или Esc — отмена. Назначения меняются в «Клавиши».");
            AboutText(use + " рядом — карман; Shift + " + use + " — сесть; " + HatiControls.GameKey("$KEY_Jump", "Space") + " — прыжок; " +
                HatiControls.GameKey("$KEY_Crouch", "Ctrl") + " — слезть. Кнопки панели и круга действуют издалека; кормление и карман требуют быть рядом (до 4 м).");
            GUILayout.EndScrollView();
            DrawStatus("Хати силён, но помощь волка не отменяет осторожности викинга.");
        }

        /// <summary>
        /// Draws a heading with its paragraph, spaced further apart than AboutText paragraphs.
        /// </summary>
        private void AboutSection(string title, string text)
        {
            GUILayout.Space(18f);
            GUILayout.Label(title, _section);
            GUILayout.Space(6f);
            GUILayout.Label(text, _body);
        }

        /// <summary>
        /// Draws a follow-on paragraph under the current heading.
        /// </summary>
        private void AboutText(string text)
        {
            GUILayout.Space(8f);
            GUILayout.Label(text, _body);
        }

        /// <summary>
        /// Asks the plugin to summon or create the dog. The callback runs later and must still
        /// match the same player object, player ID and ZDOMan instance, otherwise its message is
        /// ignored, for example after a world change.
        /// </summary>
        private void CallDog()
        {
            Player owner = Player.m_localPlayer;
            Plugin plugin = Plugin.Instance;
            if (owner == null || plugin == null) return;
            ZDOMan world = ZDOMan.instance;
            long ownerId = owner.GetPlayerID();
            _status = "Ищем твоего Хати…";
            plugin.RequestDog(owner, message =>
            {
                Player current = Player.m_localPlayer;
                if (current == null || current != owner || current.GetPlayerID() != ownerId || !ReferenceEquals(ZDOMan.instance, world)) return;
                _status = message;
                _dog = plugin.FindOwnedDog(current);
                // When the panel closed before the reply arrived, the message is shown through
                // HatiFeedback instead.
                if (!_open) HatiFeedback.Show(current, message);
            });
        }

        /// <summary>
        /// Draws the call button, disabled while a call is pending so repeated clicks cannot start
        /// a second request. GUI.enabled is restored afterwards so later controls are not disabled.
        /// </summary>
        private void DrawCallButton()
        {
            bool pending = Plugin.Instance != null && Plugin.Instance.IsDogCallPending;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && !pending;
            if (GUILayout.Button(pending ? "Ищем Хати…" : "Позвать Хати", _primaryButton, GUILayout.Height(46f))) CallDog();
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Shown on the data-dependent tabs while no saved record exists. It offers the call
        /// button, a short key summary and a jump to the keys tab.
        /// </summary>
        private void DrawWelcome()
        {
            _helpScroll = GUILayout.BeginScrollView(_helpScroll, GUILayout.ExpandHeight(true));
            GUILayout.Label("Эй, викинг! Вот тебе волк.", _section);
            GUILayout.Space(10f);
            GUILayout.Label("Позови Хати: он составит компанию, прикроет в бою и поможет на охоте.", _body);
            GUILayout.Space(20f);
            DrawCallButton();
            GUILayout.Space(8f);
            GUILayout.Label("При первом вызове появится твой волк. Если Хати уже есть в этом мире, позовём его — второго не создаём. На сервере сначала дождёмся ответа о существующем волке.", _muted);
            GUILayout.Space(24f);
            GUILayout.Label("С чего начать", _section);
            GUILayout.Space(8f);
            DrawControlRow(HatiControls.KeyName(HatiControls.Wheel), "Удерживай, веди мышью на приказ и отпусти. Центр — отмена.");
            DrawControlRow(HatiControls.GameKey("$KEY_Use", "E"), "Рядом с Хати — открыть его карман.");
            GUILayout.Space(12f);
            if (GUILayout.Button("Все кнопки и настройка", _button, GUILayout.Height(42f))) _tab = 3;
            GUILayout.EndScrollView();
            DrawStatus("Вызов доступен снаружи подземелья. Консоль не нужна.");
        }

        /// <summary>
        /// Lists the two rebindable keys and the game's own keys. It shares _helpScroll with the
        /// welcome view.
        /// </summary>
        private void DrawControls()
        {
            _helpScroll = GUILayout.BeginScrollView(_helpScroll, GUILayout.ExpandHeight(true));
            GUILayout.Label("Твои кнопки", _section);
            GUILayout.Space(8f);
            DrawBindingRow("Панель Хати", HatiControls.Panel, 1);
            DrawBindingRow("Круг приказов", HatiControls.Wheel, 2);
            GUILayout.Space(8f);
            GUILayout.Label(_bindingAction == 0
                ? "Нажми «Изменить», затем нужную клавишу или кнопку мыши. Для круга подойдёт обычная клавиша клавиатуры. Выбирай свободную: назначения самой игры не меняются."
                : "Нажми новую кнопку для " + (_bindingAction == 1 ? "панели." : "круга приказов.") + " Esc — отмена.", _muted);
            GUILayout.Space(8f);
            // The toggle is drawn every frame, but ShowHints is assigned only when the value
            // actually changes.
            bool hints = GUILayout.Toggle(HatiControls.ShowHints, " Подсказки кнопок сбоку экрана", _button, GUILayout.Height(42f));
            if (hints != HatiControls.ShowHints) HatiControls.ShowHints = hints;
            if (GUILayout.Button("Вернуть F6 и Мышь 4", _button, GUILayout.Height(38f)))
            {
                // Resets both bindings and ends any rebind in progress so Update stops waiting for
                // a key.
                HatiControls.Reset();
                _bindingAction = 0;
                _status = "Панель — F6. Круг — удерживать Мышь 4.";
            }
            GUILayout.Space(24f);
            GUILayout.Label("Как отдавать приказы", _section);
            GUILayout.Space(8f);
            DrawControlRow(HatiControls.KeyName(HatiControls.Wheel), "Зажми кнопку → наведи мышь на сектор → отпусти. Наведение показывает описание. Центр или Esc отменяет приказ.");
            DrawControlRow("Взять", "Сначала наведи прицел на добычу или врага, затем открой круг и выбери «Взять».");
            DrawControlRow("Место", "Сначала прицелься в землю или пол, затем открой круг и выбери «Место». Хати пойдёт к этой точке и останется там.");
            DrawControlRow(HatiControls.KeyName(HatiControls.Panel), "Панель доступна издалека. Здесь можно вызвать Хати, выбрать поведение, отметить дом и поговорить.");
            GUILayout.Space(24f);
            GUILayout.Label("Рядом с Хати", _section);
            GUILayout.Space(8f);
            string use = HatiControls.GameKey("$KEY_Use", "E");
            DrawControlRow(use, "Карман: 15 ячеек, 150 веса. Упавшего можно поднять, если в твоём инвентаре есть подходящая животная еда, яйцо, кость или трофей.");
            DrawControlRow("Еда с панели", "Положи подходящую животную еду, яйцо, кость или трофей в быстрый слот, наведи прицел на раненого Хати и используй слот. Не выбрасывай еду на землю.");
            DrawControlRow("Shift + " + use, "Сесть верхом. Сначала изготовь седло на верстаке и используй его с панели, глядя на Хати.");
            DrawControlRow(HatiControls.GameKey("$KEY_Jump", "Space"), "Прыжок во время езды.");
            DrawControlRow(HatiControls.GameKey("$KEY_Crouch", "Ctrl"), "Слезть с Хати.");
            GUILayout.Space(10f);
            GUILayout.Label("Клавиши взаимодействия, прыжка и приседания берутся из настроек Valheim. Кнопки панели и круга сохраняются на этом компьютере для всех миров.", _muted);
            GUILayout.EndScrollView();
            // While rebinding, the hint asks for a key. Otherwise it names the current panel key
            // as the way to close.
            DrawStatus(_bindingAction != 0 ? "Ждём кнопку. Esc — отмена." : "Esc или " + HatiControls.KeyName(HatiControls.Panel) + " — закрыть панель.");
        }

        /// <summary>
        /// Draws one binding row. Clicking "change" stores the action (1 panel, 2 wheel) in
        /// _bindingAction, and Update then captures the next key press.
        /// </summary>
        private void DrawBindingRow(string label, KeyCode key, int action)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, _body, GUILayout.Width(145f));
            GUILayout.Label(HatiControls.KeyName(key), _key, GUILayout.ExpandWidth(true));
            if (GUILayout.Button(_bindingAction == action ? "Ждём…" : "Изменить", _button, GUILayout.Width(95f), GUILayout.Height(38f)))
            {
                _bindingAction = action;
                _status = "Нажми нужную кнопку. Esc — отмена.";
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Draws a key and its description side by side. The key column is min(120, (window width −
        /// 48) × 0.3): a 500 px window gives 135.6, capped to 120, and a 300 px window gives 75.6.
        /// </summary>
        private void DrawControlRow(string key, string description)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(key, _key, GUILayout.Width(Mathf.Min(120f, (_windowRect.width - 48f) * 0.3f)));
            GUILayout.Label(description, _muted, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            GUILayout.Space(12f);
        }

        /// <summary>
        /// Shows the history, oldest first, and four fixed prompts that call Respond with choice
        /// 0–3.
        /// </summary>
        private void DrawConversation()
        {
            GUILayout.Label("Поговори с Хати", _section);
            GUILayout.Space(8f);
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.ExpandHeight(true));
            if (_history.Count == 0) GUILayout.Label("Хати иногда сам подаёт голос. Можно спросить его о дороге и о нём самом.", _muted);
            foreach (Message message in _history)
            {
                GUILayout.Label(message.role == "user" ? "ТЫ" : "ХАТИ", _muted);
                GUILayout.Label(message.content, _body);
                GUILayout.Space(12f);
            }
            GUILayout.EndScrollView();
            DrawStatus("Выбери реплику · " + HatiControls.KeyName(HatiControls.Panel) + " — закрыть");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Что вокруг?", _button, GUILayout.Height(45f))) Respond(0);
            if (GUILayout.Button("Как ты?", _button, GUILayout.Height(45f))) Respond(1);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("О чём думаешь?", _button, GUILayout.Height(45f))) Respond(2);
            if (GUILayout.Button("Молодец", _primaryButton, GUILayout.Height(45f))) Respond(3);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Answers a prompt. With no loaded dog it uses canned far-away replies written straight
        /// into the history. With a loaded living dog it chooses a reply from conditions and speaks
        /// it through SayEvent.
        /// </summary>
        private void Respond(int choice)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (_dog == null)
            {
                ZDO saved = SavedDog();
                if (saved == null) { _status = "Сначала дождись сведений о Хати."; return; }
                // A nonzero life value in the saved record replaces the reply with the dog's state
                // description, and nothing is added to the history.
                if (saved.GetInt("aifriend.dog.life", 0) != 0) { _status = HatiStatus.Describe(saved); return; }
                // The two arrays are indexed by choice 0–3, so they must stay the same length and
                // in the same order as the prompt buttons.
                string[] questions = { "Что вокруг?", "Как ты?", "О чём думаешь?", "Молодец." };
                string[] answers = { "Я далеко. Позови «Рядом», и снова пойдём вместе.", "Держусь. До встречи берегу лапы.", "О дороге домой. И о кусочке мяса.", "Хрр. Слышу тебя. Приятно." };
                _history.Add(new Message { role = "user", content = questions[choice] });
                _history.Add(new Message { role = "assistant", content = answers[choice] });
                // Trimmed to 40 entries here because these entries bypass SayEvent.
                if (_history.Count > 40) _history.RemoveRange(0, _history.Count - 40);
                _scroll.y = float.MaxValue;
                _status = "Хати отвечает в панели: его участок мира сейчас не загружен.";
                return;
            }
            // A loaded dog that is not alive gives no reply and no status change.
            if (_dog.LifeState != DogLifeState.Alive) return;
            Humanoid humanoid = _dog.GetComponent<Humanoid>();
            string question, answer;
            if (choice == 0)
            {
                question = "Что вокруг?";
                // The conditions mirror MaybeSpeak but with a 20 m enemy search: enemy, rain,
                // night, gather mode, then neutral lines.
                if (humanoid != null && BaseAI.FindClosestEnemy(humanoid, player.transform.position, 20f) != null)
                    answer = Pick(new[] { "Враг недалеко. Я его слышу.", "Пахнет дракой. Я настороже." });
                else if (EnvMan.instance != null && EnvMan.IsWet())
                    answer = Pick(new[] { "Дождь приглушает шаги. Я слушаю внимательнее.", "Мокрая земля хранит запахи. Пока рядом спокойно." });
                else if (EnvMan.instance != null && EnvMan.IsNight())
                    answer = Pick(new[] { "Ночь. Я поведу носом, а ты смотри под ноги.", "Темно, но я рядом и всё слышу." });
                else if (_dog.Mode == DogMode.Gather)
                    answer = Pick(new[] { "Пока ищу что-нибудь полезное.", "Следов много. Подбираю то, что нам пригодится." });
                else
                    answer = Pick(new[] { "Пока тихо. Но я слушаю.", "Ветер меняется. Идём осторожно.", "Ничего опасного рядом не чую." });
            }
            else if (choice == 1)
            {
                question = "Как ты?";
                // Below 50% health the reply says the dog is hurt. A missing Humanoid counts as
                // healthy.
                answer = humanoid != null && humanoid.GetHealthPercentage() < 0.5f
                    ? Pick(new[] { "Бывало и лучше. Чуть отдышусь.", "Болит, но я рядом." })
                    : Pick(new[] { "Цел, хвост на месте. Всё хорошо.", "Чувствую себя крепко. Спасибо, что спросил.", "Готов идти, куда скажешь." });
            }
            else if (choice == 2)
            {
                question = "О чём думаешь?";
                answer = Pick(new[] { "О том, что дорога лучше, когда идём вместе.", "Иногда думаю о доме. А потом слышу твои шаги.", "О том, что волку тоже нужен свой человек.", "О следующем привале. И, может, о кусочке мяса." });
            }
            else
            {
                question = "Молодец.";
                answer = Pick(new[] { "Знаю. Но от тебя это слышать приятно.", "Хрр. Для тебя стараюсь.", "Ну вот, теперь хвост сам виляет." });
            }
            // The question goes in directly. SayEvent with interactive set adds the answer and
            // speaks it despite the cooldown, distance and speech setting.
            _history.Add(new Message { role = "user", content = question });
            SayEvent(_dog, answer, true);
            _status = "";
        }

        /// <summary>
        /// Orders tab. It shows the saved state, movement and job orders, combat stance,
        /// preferences and an optional care section, all inside one scroll view.
        /// </summary>
        private void DrawActions()
        {
            _actionsScroll = GUILayout.BeginScrollView(_actionsScroll, GUILayout.ExpandHeight(true));
            GUILayout.Label(HatiStatus.Describe(SavedDog()), _muted);
            GUILayout.Space(10f);
            DrawCallButton();
            GUILayout.Label("Позовёт существующего Хати. Раненого не поднимает и ожидание рассвета не отменяет.", _muted);
            GUILayout.Space(12f);
            GUILayout.Label("Что делать сейчас", _section);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            // The GUIContent tooltips appear in the status box through DrawStatus while the
            // pointer hovers over a button.
            if (GUILayout.Button(new GUIContent("Рядом", HatiCommandHelp.Description(2)), _primaryButton, GUILayout.Height(48f))) SetMode(DogMode.Follow);
            if (GUILayout.Button(new GUIContent("Место", HatiCommandHelp.Description(8)), _button, GUILayout.Height(48f))) SetMode(DogMode.Stay);
            GUILayout.EndHorizontal();
            GUILayout.Label("Рядом — идёт за тобой. Место — идёт к точке под прицелом до открытия панели и ждёт там.", _muted);
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(new GUIContent("Охотиться вместе", "Ждёт твоего сигнала: атака или выстрел по дичи задаёт цель. Для точного приказа используй «Взять» в круге команд."), _button, GUILayout.Height(48f))) SetMode(DogMode.Hunt);
            if (GUILayout.Button(new GUIContent("Искать добычу", HatiCommandHelp.Description(6)), _button, GUILayout.Height(48f))) SetMode(DogMode.Gather);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            // Uses the prey captured at Open. A missing or dead target asks the player to aim and
            // reopen, otherwise order 0 is sent with that target.
            if (GUILayout.Button(new GUIContent("Взять цель под прицелом", HatiCommandHelp.Description(0)), _button, GUILayout.Height(42f)))
            {
                if (_aimedPrey == null || _aimedPrey.IsDead()) _status = "Закрой панель, наведи прицел на цель и открой её снова.";
                else Plugin.Instance.GiveDogOrder(Player.m_localPlayer, 0, _aimedPrey, message => _status = message, null);
            }
            if (GUILayout.Button(new GUIContent("Охота на рыб", HatiCommandHelp.Description(11)), _button, GUILayout.Height(42f))) SetMode(DogMode.Fish);
            GUILayout.Label("Охота — ждёт твоей атаки по дичи. Искать — подбирает вещи, собирает ягоды и грибы. Рыбалка — ловит настоящую рыбу на глубине до 4 м. Взять — атакует выбранную цель.", _muted);
            GUILayout.Space(18f);
            GUILayout.Label("Поведение в бою", _section);
            GUILayout.Space(8f);
            CompanionDogCombat combat = _dog == null ? null : _dog.GetComponent<CompanionDogCombat>();
            // The stance comes from the live combat component when the dog is loaded, otherwise
            // from the saved preference, which falls back to 1 when unset.
            DogCombatStance stance = combat == null ? (DogCombatStance)HatiPreferences.Value(SavedDog(), "aifriend.dog.combatStance", 1) : combat.Stance;
            GUILayout.BeginHorizontal();
            DrawStanceButton(combat, stance, DogCombatStance.Aggressive);
            DrawStanceButton(combat, stance, DogCombatStance.Defensive);
            DrawStanceButton(combat, stance, DogCombatStance.Passive);
            GUILayout.EndHorizontal();
            GUILayout.Label(HatiCommandHelp.StanceDescription(stance), _muted);
            GUILayout.Space(18f);
            DrawPreferences();
            GUILayout.Space(18f);
            // Collapsible section. Its state stays in _showCare across opens.
            _showCare = GUILayout.Toggle(_showCare, " Забота и верховая езда", _button, GUILayout.Height(42f));
            if (_showCare)
            {
                GUILayout.Label("Верховая езда", _section);
                HatiMount mount = _dog == null ? null : _dog.GetComponent<HatiMount>();
                GUILayout.Label(mount != null && mount.HasSaddle
                    ? "Седло надето. Пробел — прыжок, клавиша приседания — слезть."
                    : "Изготовь седло Хати на верстаке: 10 оленьих шкур, 20 обрывков кожи и стак костей. Используй его рядом с Хати.", _muted);
                // The click is ignored when the dog is not loaded or has no HatiMount.
                if (GUILayout.Button("Сесть на Хати", _button, GUILayout.Height(44f)) && mount != null)
                {
                    // A successful mount closes the panel so the rider regains control. A failure
                    // shows the mount's message.
                    if (mount.Ride(Player.m_localPlayer, out string rideMessage)) Close();
                    else _status = rideMessage;
                }
                GUILayout.Space(18f);
                GUILayout.Label("Забота", _section);
                GUILayout.Label("Вне боя: после 20 с стояния +40 HP каждые 5 с; при движении +10 HP каждые 5 с. Бой и урон сбрасывают отсчёт. Лечение до полного HP. Сон хозяина тоже даёт отдых, если рядом безопасно. Еда: 1 кусок — 10 HP/5 с, 2 — 20 HP/5 с, 3 — 30 HP/4 с. Первое лечение сразу; эффект до полного HP, максимум 3 куска.", _muted);
                GUILayout.Space(8f);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Покормить мясом или рыбой", _button, GUILayout.Height(48f)))
                {
                    // Feed gets a null item argument, and its message is shown whether it
                    // succeeded or not.
                    HatiCareActions.Feed(_dog, Player.m_localPlayer, null, out string feedMessage);
                    _status = feedMessage;
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
                if (GUILayout.Button("Погладить Хати", _button, GUILayout.Height(44f)))
                    _status = _dog != null && _dog.Pet(Player.m_localPlayer) ? "Хати доволен." : "Подойди к Хати ближе.";
            }
            GUILayout.EndScrollView();
            DrawStatus("Режим можно сменить в любой момент.");
        }

        /// <summary>
        /// Draws one stance button, highlighted when it matches the current stance. A click writes
        /// through the live combat component when present, otherwise straight to the saved record,
        /// and only after CanWriteSaved allows it.
        /// </summary>
        private void DrawStanceButton(CompanionDogCombat combat, DogCombatStance current, DogCombatStance next)
        {
            GUIContent content = new GUIContent(HatiCommandHelp.StanceName(next), HatiCommandHelp.StanceDescription(next));
            if (!GUILayout.Button(content, current == next ? _activeTabStyle : _tabStyle, GUILayout.Height(48f))) return;
            if (!CanWriteSaved(out ZDO zdo)) return;
            if (combat != null) combat.SetStance(Player.m_localPlayer, next);
            else zdo.Set("aifriend.dog.combatStance", (int)next);
            _status = "Поведение: " + HatiCommandHelp.StanceName(next) + ".";
        }

        /// <summary>
        /// Draws the dungeon, follow-distance and speech rows and the map toggle from the saved
        /// record. The fallbacks are 0, 1, 0 and 1 (shown) when a key is unset.
        /// </summary>
        private void DrawPreferences()
        {
            ZDO saved = SavedDog();
            GUILayout.Label("Подземелья", _section);
            DrawPreferenceRow(saved, "aifriend.dog.dungeons", 0,
                new[] { "Со мной", "Ждать снаружи" },
                new[] {
                    "Следуя за тобой, Хати входит обычным волком. Верхом нельзя; седло и вещи сохраняются. «Место» удерживает его на точке.",
                    "Ждёт снаружи скрытым и защищённым. Переключение не выгоняет уже вошедшего Хати: выйдите вместе. Для входа выбери «Со мной» и дай «Рядом»."
                });
            GUILayout.Space(16f);
            GUILayout.Label("Дистанция следования", _section);
            GUILayout.Space(8f);
            DrawPreferenceRow(saved, "aifriend.dog.followSpacing", 1,
                new[] { "Близко", "Обычно", "Свободно" },
                new[] {
                    "Останавливается примерно в 4 м от тебя.",
                    "Держится примерно в 7 м: оставляет место для движения и ударов.",
                    "Держится примерно в 10 м. При угрозе тебе приближается для помощи."
                });
            GUILayout.Space(16f);
            GUILayout.Label("Реплики", _section);
            GUILayout.Space(8f);
            DrawPreferenceRow(saved, "aifriend.dog.speech", 0,
                new[] { "Иногда", "По делу", "Тихо" },
                new[] {
                    "Наблюдения во время прогулки и ответы на события.",
                    "Говорит при событиях, без случайных реплик.",
                    "Молчит сам. В панели разговора по-прежнему отвечает."
                });
            GUILayout.Space(10f);
            bool shown = HatiPreferences.Value(saved, "aifriend.dog.map", 1) != 0;
            bool wanted = GUILayout.Toggle(shown, " Показывать Хати на моей карте", _button, GUILayout.Height(44f));
            // Saved only when the toggle changes, as 1 for shown and 0 for hidden.
            if (wanted != shown) SavePreference("aifriend.dog.map", wanted ? 1 : 0);
        }

        /// <summary>
        /// Draws a row of option buttons for one setting. The stored value is clamped into the
        /// row's range, so a stored 5 in a three-option row selects index 2 and shows its
        /// description.
        /// </summary>
        private void DrawPreferenceRow(ZDO zdo, string key, int fallback, string[] names, string[] descriptions)
        {
            int selected = Mathf.Clamp(HatiPreferences.Value(zdo, key, fallback), 0, names.Length - 1);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < names.Length; i++)
                if (GUILayout.Button(new GUIContent(names[i], descriptions[i]), selected == i ? _activeTabStyle : _tabStyle, GUILayout.Height(48f))) SavePreference(key, i);
            GUILayout.EndHorizontal();
            GUILayout.Label(descriptions[selected], _muted);
        }

        /// <summary>
        /// Writes one of four known preference keys and ignores any other key. The map and dungeon
        /// settings are clamped to 0–1 and the rest to 0–2.
        /// </summary>
        private void SavePreference(string key, int value)
        {
            if (key != "aifriend.dog.followSpacing" && key != "aifriend.dog.speech" && key != "aifriend.dog.map" && key != "aifriend.dog.dungeons") return;
            if (!CanWriteSaved(out ZDO zdo)) return;
            zdo.Set(key, Mathf.Clamp(value, 0, key == "aifriend.dog.map" || key == "aifriend.dog.dungeons" ? 1 : 2));
            _status = "Настройка сохранена для Хати в этом мире.";
        }

        /// <summary>
        /// Home tab. Marking places writes the player's position to the saved record, while kennel
        /// and unload actions go through orders or the loaded dog.
        /// </summary>
        private void DrawHome()
        {
            _homeScroll = GUILayout.BeginScrollView(_homeScroll, GUILayout.ExpandHeight(true));
            GUILayout.Label("Отдых", _section);
            GUILayout.Label("Отметь свободное место у будки или дома, куда поместится Хати. После 20 с стояния вне боя восстанавливает +40 HP каждые 5 с, как и вне дома.", _muted);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Отметить будку здесь", _button, GUILayout.Height(48f))) MarkPlace("aifriend.dog.kennel");
            // Action 10 is sent through RemoteOrder like the other orders.
            if (GUILayout.Button("Отправить в будку", _button, GUILayout.Height(48f))) RemoteOrder(10);
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            if (GUILayout.Button("Отметить дом для возвращения", _button, GUILayout.Height(44f))) MarkPlace("aifriend.dog.home");
            GUILayout.Space(22f);
            GUILayout.Label("Добыча", _section);
            GUILayout.Label("Добычу можно забрать через " + HatiControls.GameKey("$KEY_Use", "E") + " рядом с Хати или попросить оставить у базы.", _muted);
            GUILayout.Space(8f);
            if (GUILayout.Button("Отметить место у входа", _button, GUILayout.Height(48f))) MarkPlace("aifriend.dog.unloadPoint");
            GUILayout.Space(6f);
            // CanWriteSaved runs only when the button is clicked. If it fails, its status stays
            // and no unload request is made.
            if (GUILayout.Button("Отнести добычу домой", _primaryButton, GUILayout.Height(48f)) && CanWriteSaved(out _))
                _status = _dog != null && _dog.RequestUnload(Player.m_localPlayer) ? "Хати разгрузится, когда окажется возле базы."
                    : _dog == null ? "Позови Хати командой «Рядом», чтобы передать просьбу о выгрузке."
                    : "В кармане Хати пока нет добычи или он ранен.";
            Player player = Player.m_localPlayer;
            // The extra removal button appears only when the plugin finds another owned companion
            // for this player.
            if (player != null && Plugin.Instance != null && Plugin.Instance.FindOwned(player) != null)
            {
                GUILayout.Space(16f);
                if (GUILayout.Button("Убрать старого Бьёрна из этого мира", _button, GUILayout.Height(44f)))
                    Plugin.Instance.RequestDismissBjorn(player, message => _status = message);
            }
            GUILayout.Space(16f);
            GUILayout.Label("Если Хати больше не нужен", _section);
            // Removal needs two clicks, and the second click sends the request. The reply is shown
            // both in the panel status and through HatiFeedback, in case the panel has closed.
            if (!_confirmDismissDog)
            {
                if (GUILayout.Button("Удалить Хати из этого мира", _button, GUILayout.Height(44f))) _confirmDismissDog = true;
            }
            else
            {
                GUILayout.Label("Его вещи выпадут рядом. Позже можно вызвать нового Хати.", _muted);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Да, удалить", _button, GUILayout.Height(44f)))
                {
                    _confirmDismissDog = false;
                    Player owner = Player.m_localPlayer;
                    if (owner != null && Plugin.Instance != null)
                        Plugin.Instance.RequestDismissDog(owner, message => { _status = message; HatiFeedback.Show(owner, message); });
                }
                if (GUILayout.Button("Отмена", _button, GUILayout.Height(44f))) _confirmDismissDog = false;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            DrawStatus("Эти места сохраняются вместе с Хати в мире.");
        }

        /// <summary>
        /// Status box shared by all views. While rebinding, _status always wins. Otherwise a
        /// hovered tooltip wins, then a nonempty _status, then the view's hint. Its height fits the
        /// text within 44–96 px, so a one-line text gets 44 plus 8 for the scroll view.
        /// </summary>
        private void DrawStatus(string hint)
        {
            GUILayout.Space(10f);
            string text = _bindingAction != 0 ? _status
                : !string.IsNullOrEmpty(GUI.tooltip) ? GUI.tooltip
                : string.IsNullOrEmpty(_status) ? hint : _status;
            if (_statusText != text) { _statusScroll = Vector2.zero; _statusText = text; }
            // The width subtracts 72 from the window width to allow for the window padding and the
            // scroll view when measuring text height.
            float height = Mathf.Clamp(_muted.CalcHeight(new GUIContent(text), _windowRect.width - 72f), 44f, 96f);
            _statusScroll = GUILayout.BeginScrollView(_statusScroll, GUILayout.Height(height + 8f));
            GUILayout.Label(text, _muted);
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Backpack view. It shows the slots and weight used out of 15 and 150, lists the items by
        /// translated name, and offers "take all" only when this client can change the pack.
        /// </summary>
        private void DrawBackpack()
        {
            if (GUILayout.Button("Закрыть карман", _button, GUILayout.Height(42f))) Close();
            GUILayout.Space(14f);
            GUILayout.Label(_dog != null && _dog.Backpack != null
                ? "Добыча · " + _dog.Backpack.UsedSlots + "/15 ячеек · " + _dog.Backpack.Weight.ToString("0.#") + "/150 веса"
                : "Добыча Хати", _section);
            GUILayout.Space(8f);
            _backpackScroll = GUILayout.BeginScrollView(_backpackScroll, GUILayout.ExpandHeight(true));
            List<ItemDrop.ItemData> items = _dog == null || _dog.Backpack == null ? null : _dog.Backpack.Items.GetAllItems();
            // An unreadable pack gets its own message and no item list.
            if (_dog != null && _dog.Backpack != null && !_dog.Backpack.IsReadable)
                GUILayout.Label("Не удалось прочитать карман. Сохранённые данные не изменены. Проверь журнал BepInEx.", _body);
            else if (items == null || items.Count == 0)
                GUILayout.Label("Карман пуст. Хати складывает сюда найденные вещи.", _muted);
            else
            {
                foreach (ItemDrop.ItemData item in items)
                {
                    string name = item.m_shared == null ? "Предмет" : LocalizationManager.Instance.TryTranslate(item.m_shared.m_name);
                    // A name that is empty or still starts with '$' after translation falls back
                    // to the drop prefab's name, then to a generic label.
                    if (string.IsNullOrEmpty(name) || name[0] == '$') name = item.m_dropPrefab == null ? "Предмет" : item.m_dropPrefab.name;
                    GUILayout.Label(name + " × " + item.m_stack, _body);
                    GUILayout.Space(8f);
                }
            }
            GUILayout.EndScrollView();
            DrawStatus("Хати несёт до 150 единиц веса.");
            bool wasEnabled = GUI.enabled;
            ZNetView view = _dog == null ? null : _dog.GetComponent<ZNetView>();
            // "Take all" is enabled only when the dog's net view is valid and owned by this client
            // and its pack is readable. GUI.enabled is restored afterwards.
            GUI.enabled = wasEnabled && view != null && view.IsValid() && view.IsOwner() && _dog.Backpack != null && _dog.Backpack.IsReadable;
            if (GUILayout.Button("Забрать всё себе", _primaryButton, GUILayout.Height(48f)))
            {
                // TakeAll returns how many items moved. Zero means the pack was empty or the
                // player's inventory had no room.
                int moved = _dog == null || _dog.Backpack == null ? 0 : _dog.Backpack.TakeAll(Player.m_localPlayer);
                _status = moved > 0 ? "Предметы переложены тебе." : "Переложить нечего или твой инвентарь полон.";
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Turns a mode into an order number: Stay 8, Hunt 9, Fish 11, Gather 6, Home 4, and Follow
        /// or any other mode 2. The order then goes through RemoteOrder, so Stay still needs an
        /// aimed point.
        /// </summary>
        private void SetMode(DogMode mode)
        {
            int action = mode == DogMode.Stay ? 8
                : mode == DogMode.Hunt ? 9
                : mode == DogMode.Fish ? 11
                : mode == DogMode.Gather ? 6
                : mode == DogMode.Home ? 4
                : 2;
            RemoteOrder(action);
        }
    }
}
