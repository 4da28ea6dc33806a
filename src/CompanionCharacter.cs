/*
 * Unity component on a companion that keeps its owner id and mode in the networked ZDO. Each
 * second, on the client that owns both the network view and the companion, it syncs equipment and
 * runs the ship-passenger step. When the companion is not aboard, it also applies the mode and
 * protection through CompanionAI. Initialize must run first: it stores the owner id that SetMode
 * and Update check before changing anything. _appliedMode remembers the last mode pushed to the
 * AI, so a mode written to the ZDO elsewhere is detected as a change. It also speaks through
 * Talker when hit by the owner or when the owner is badly hurt.
 */
using UnityEngine;

namespace ValheimAICompanion
{
    public sealed class CompanionCharacter : MonoBehaviour
    {
        /// <summary>
        /// -1 matches no mode, so the first Update after spawning treats the mode as changed.
        /// </summary>
        private int _appliedMode = -1;
        internal const string OwnerKey = "aifriend.owner";
        private const string ModeKey = "aifriend.mode";
        private ZNetView _view;
        private Humanoid _humanoid;
        private CompanionAI _ai;
        private CompanionEquipment _equipment;
        private CompanionShipPassenger _shipPassenger;
        private float _nextUpdate;
        private bool _warnedLowHealth;
        private float _lastOwnerHit = -1000f;
        /// <summary>
        /// True for 180 seconds after the last recorded owner hit; the initial -1000 keeps it false
        /// at start.
        /// </summary>
        public bool WasHitByOwnerRecently { get { return Time.time - _lastOwnerHit < 180f; } }
        public bool IsAboard { get { return _shipPassenger != null && _shipPassenger.IsAboard; } }

        internal void OnOwnerHit()
        {
            // Hits within 15 seconds of the last recorded one are dropped without refreshing the
            // timestamp. Hits at 0, 10 and 20 seconds therefore record only 0 and 20.
            if (Time.time - _lastOwnerHit < 15f) return;
            _lastOwnerHit = Time.time;
            Talker talker = GetComponent<Talker>();
            if (talker != null) talker.Say(Talker.Type.Normal, "Эй, осторожнее. Я рядом с тобой.");
        }

        /// <summary>
        /// Both read 0 when the ZDO is unavailable or the key is unset, so Mode falls back to the
        /// enum value 0.
        /// </summary>
        public long OwnerId { get { ZDO zdo = GetZdo(); return zdo == null ? 0L : zdo.GetLong(OwnerKey, 0L); } }
        public CompanionMode Mode { get { ZDO zdo = GetZdo(); return (CompanionMode)(zdo == null ? 0 : zdo.GetInt(ModeKey, 0)); } }

        private void Awake()
        {
            _view = GetComponent<ZNetView>(); _humanoid = GetComponent<Humanoid>();
            _equipment = new CompanionEquipment(_humanoid);
            MonsterAI monster = GetComponent<MonsterAI>();
            if (monster != null)
            {
                _ai = new CompanionAI(monster);
                // The AI and ship passenger exist only with a MonsterAI; without it _ai stays null
                // and Initialize, SetMode and Update bail out.
                _shipPassenger = new CompanionShipPassenger(_humanoid, monster, false);
            }
            NpcTalk original = GetComponent<NpcTalk>(); if (original != null) original.enabled = false;
        }

        public bool Initialize(Player owner)
        {
            // Requires ownership of the network view, so only the owning client writes these ZDO
            // keys.
            ZDO zdo = GetZdo(); if (owner == null || zdo == null || _view == null || !_view.IsOwner() || _humanoid == null || _ai == null) return false;
            // The owner id is stored before SetMode, because SetMode refuses unless OwnerId
            // matches the caller.
            zdo.Set(OwnerKey, owner.GetPlayerID()); _humanoid.SetTamed(true); _equipment.Synchronize(owner, true); return SetMode(CompanionMode.Follow, owner);
        }
        public bool SetMode(CompanionMode mode, Player owner)
        {
            ZDO zdo = GetZdo();
            if (owner == null || zdo == null || _view == null || !_view.IsOwner() || OwnerId != owner.GetPlayerID() || _ai == null) return false;
            zdo.Set(ModeKey, (int)mode);
            // While aboard, the mode is stored but not applied. _appliedMode still updates, so the
            // mode counts as unchanged on later updates.
            if (_shipPassenger == null || !_shipPassenger.IsAboard) _ai.Apply(mode, owner, true);
            _appliedMode = (int)mode; return true;
        }

        private void Update()
        {
            // Throttles the whole routine to once per second.
            if (Time.time < _nextUpdate) return; _nextUpdate = Time.time + 1f;
            ZDO zdo = GetZdo(); if (zdo == null || _view == null || !_view.IsOwner() || _ai == null) return;
            Player owner = Player.m_localPlayer; if (owner == null || owner.GetPlayerID() != OwnerId) return;
            CompanionMode mode = Mode; bool modeChanged = _appliedMode != (int)mode;
            _equipment.Synchronize(owner, false);
            // Update reports whether the companion is aboard; if so, follow and protection
            // steering are skipped.
            bool onBoard = _shipPassenger != null && _shipPassenger.Update(owner, mode);
            if (!onBoard)
            {
                _ai.Apply(mode, owner, modeChanged);
                _ai.Protect(_humanoid, owner, mode);
            }
            // The warning re-arms only above 70% health and fires once below 30% within 18 units.
            // For example, 25% warns, 50% stays silent without re-arming, and 80% re-arms.
            if (owner.GetHealthPercentage() > 0.7f) _warnedLowHealth = false;
            else if (!_warnedLowHealth && owner.GetHealthPercentage() < 0.3f && Vector3.Distance(owner.transform.position, transform.position) < 18f)
            {
                Talker talker = GetComponent<Talker>(); if (talker != null) talker.Say(Talker.Type.Normal, "Ты ранен. Держись ближе, я прикрою.");
                _warnedLowHealth = true;
            }
            _appliedMode = (int)mode;
        }

        private void FixedUpdate()
        {
            if (_shipPassenger != null) _shipPassenger.FixedUpdate();
        }

        private void OnDisable() { if (_shipPassenger != null) _shipPassenger.Release(null, false); }
        /// <summary>
        /// Re-fetches the view lazily and returns null for an invalid view, which every caller
        /// treats as nothing to do.
        /// </summary>
        private ZDO GetZdo() { if (_view == null) _view = GetComponent<ZNetView>(); return _view != null && _view.IsValid() ? _view.GetZDO() : null; }
    }
}
