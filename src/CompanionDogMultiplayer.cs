/*
 * Gives each player authority over their own companion dog's networked ZDO and turns menu actions
 * into dog commands. A client asks the server for ownership through a routed RPC. The server works
 * out the sender's player ID from that peer's character ZDO, then finds the dog by the client's
 * hint, by an earlier lease or by a prefab scan spread over frames, and sets the ZDO owner and
 * replies. Leases are applied again after every ZDOMan.ReleaseNearbyZDOS call, so the dog's owner
 * is set back to its leaseholder. CompanionDogOrders runs each command as a revisioned coroutine
 * that either calls the loaded dog or, once authority is held, writes mode fields into the
 * unloaded dog's ZDO.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimAICompanion
{
    /// <summary>
    /// Runs after ReleaseNearbyZDOS, which may hand ZDO owners elsewhere, so leased dogs are set
    /// back to their leaseholder in the same call.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
    static class HatiAuthorityLeasePatch
    {
        static void Postfix()
        {
            CompanionDogNetwork.MaintainLeases();
        }
    }

    /// <summary>
    /// Single instance reached through static entry points. Client-side fields cache the server's
    /// answer, and server-side collections track granted leases, request throttles and running
    /// scans.
    /// </summary>
    public sealed class CompanionDogNetwork : MonoBehaviour
    {
        /// <summary>
        /// Both peers register and invoke these exact names, so a peer using different names never
        /// sees the other's calls.
        /// </summary>
        const string RequestRpc = "AIFriend_HatiAuthorityRequest_v2";
        const string ReplyRpc = "AIFriend_HatiAuthorityReply_v2";
        /// <summary>
        /// Set in Awake; every static entry point returns early while this is null.
        /// </summary>
        static CompanionDogNetwork instance;
        /// <summary>
        /// Router and world seen on the last EnsureSession call; a mismatch with the current
        /// instances marks a new session.
        /// </summary>
        ZRoutedRpc router;
        ZDOMan world;
        /// <summary>
        /// Client throttle: Request sends nothing until this realtime, which is set 2 s ahead on
        /// each send.
        /// </summary>
        float nextRequest;
        /// <summary>
        /// The cached lookup fields below describe only this player ID; readers compare it with the
        /// asking player first.
        /// </summary>
        long knownOwner;
        ZDOID knownDog;
        bool lookupReceived;
        bool lookupHasDog;
        /// <summary>
        /// After the server reports no dog, dog-less requests are held back until this time, 60 s
        /// later.
        /// </summary>
        float nextMissingProbe;

        /// <summary>
        /// Server record of which player ID, and which dog ZDO, a peer UID was granted.
        /// </summary>
        sealed class Lease { public long Owner; public ZDOID Dog; }
        /// <summary>
        /// Keyed by the requesting peer's UID, not by player ID.
        /// </summary>
        readonly Dictionary<long, Lease> leases = new Dictionary<long, Lease>();
        /// <summary>
        /// Per-sender server throttle: one accepted request per 1.5 s.
        /// </summary>
        readonly Dictionary<long, float> nextServerRequest = new Dictionary<long, float>();
        /// <summary>
        /// Senders with a FindAndGrant scan running; their further requests are dropped until it
        /// ends.
        /// </summary>
        readonly HashSet<long> searching = new HashSet<long>();
        /// <summary>
        /// Reused scratch list, because leases cannot be changed while MaintainLeases is
        /// enumerating it.
        /// </summary>
        readonly List<long> expired = new List<long>();

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
        /// <summary>
        /// Checked every frame so a session change resets state even when no request arrives.
        /// </summary>
        void Update() { EnsureSession(); }

        void EnsureSession()
        {
            // A different ZDOMan means a new world, and every lease, throttle and cached answer
            // belonged to the old one.
            if (world != ZDOMan.instance)
            {
                // Stops FindAndGrant scans over the old world; searching is cleared just below to
                // match.
                StopAllCoroutines();
                world = ZDOMan.instance;
                leases.Clear();
                nextServerRequest.Clear();
                searching.Clear();
                knownOwner = 0;
                knownDog = default(ZDOID);
                nextRequest = 0f;
                lookupReceived = false;
                lookupHasDog = false;
                nextMissingProbe = 0f;
            }
            // Registers only when the router instance changes, so the same router never gets the
            // handlers twice.
            if (router == ZRoutedRpc.instance) return;
            router = ZRoutedRpc.instance;
            if (router != null)
            {
                router.Register<ZDOID>(RequestRpc, ReceiveRequest);
                router.Register<long, ZDOID, bool>(ReplyRpc, ReceiveReply);
            }
        }

        /// <summary>
        /// Clears the received flag and both timers so the next Request goes out at once, even
        /// inside a recent missing-dog window; knownOwner and knownDog stay until a new answer
        /// replaces them.
        /// </summary>
        internal static void BeginLookup(Player owner)
        {
            if (instance == null || owner == null) return;
            instance.EnsureSession();
            instance.lookupReceived = false;
            instance.nextMissingProbe = 0f;
            instance.nextRequest = 0f;
        }

        /// <summary>
        /// True only after a grant or reply for this exact player ID has been recorded.
        /// </summary>
        internal static bool LookupReceived(Player owner)
        {
            return instance != null && owner != null && instance.knownOwner == owner.GetPlayerID() && instance.lookupReceived;
        }

        internal static bool LookupHasDog(Player owner)
        {
            return LookupReceived(owner) && instance.lookupHasDog;
        }

        /// <summary>
        /// Looks the cached ID up again and re-checks it, because the ZDO may since have been
        /// removed or given to another owner.
        /// </summary>
        internal static ZDO KnownDog(Player owner)
        {
            if (instance == null || owner == null) return null;
            instance.EnsureSession();
            if (instance.world == null || instance.knownOwner != owner.GetPlayerID()) return null;
            ZDO zdo = instance.world.GetZDO(instance.knownDog);
            return Matches(zdo, owner.GetPlayerID()) ? zdo : null;
        }

        /// <summary>
        /// Owner 0 is rejected, which is the value AuthenticatedOwner returns for a sender it
        /// cannot identify.
        /// </summary>
        static bool Matches(ZDO dog, long owner)
        {
            return dog != null && owner != 0L &&
                dog.GetPrefab() == "AIFriend_Hati".GetStableHashCode() &&
                dog.GetLong("aifriend.dog.owner", 0L) == owner;
        }

        /// <summary>
        /// Client-side entry point: asks the server for authority over the given dog, or over
        /// whatever dog the server can find when dog is null.
        /// </summary>
        internal static void Request(Player owner, ZDO dog)
        {
            if (instance == null || owner == null || owner != Player.m_localPlayer || ZNet.instance == null) return;
            instance.EnsureSession();
            if (instance.world == null || instance.router == null || Time.realtimeSinceStartup < instance.nextRequest) return;
            // Example: a "no dog" reply at t=100 sets the probe to 160, so dog-less requests
            // before then are skipped unless BeginLookup clears it.
            if (dog == null && instance.knownOwner == owner.GetPlayerID() && instance.lookupReceived && !instance.lookupHasDog &&
                Time.realtimeSinceStartup < instance.nextMissingProbe) return;
            // The throttle is set before sending, so it also limits the host's direct call below.
            instance.nextRequest = Time.realtimeSinceStartup + 2f;
            // With no dog known the request carries no usable hint, and the server falls back to
            // the lease or a scan.
            ZDOID id = dog != null ? dog.m_uid : default(ZDOID);
            // The host answers its own request at once with its own UID instead of going through
            // an RPC.
            if (ZNet.instance.IsServer()) instance.ReceiveRequest(ZNet.GetUID(), id);
            else
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null) instance.router.InvokeRoutedRPC(server.m_uid, RequestRpc, id);
            }
        }

        /// <summary>
        /// Host-only path used by CanControl: grants the dog to the host's own UID and reports
        /// whether the host now owns the ZDO.
        /// </summary>
        internal static bool ClaimLocal(ZDO dog, Player owner)
        {
            if (instance == null || ZNet.instance == null || !ZNet.instance.IsServer() ||
                owner != Player.m_localPlayer || !Matches(dog, owner.GetPlayerID())) return false;
            instance.EnsureSession();
            instance.Grant(ZNet.GetUID(), owner.GetPlayerID(), dog);
            return dog.IsOwner();
        }

        /// <summary>
        /// Maps a peer UID to a player ID from the server's own data, never from the RPC payload; 0
        /// means the request is refused.
        /// </summary>
        long AuthenticatedOwner(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || world == null) return 0L;
            // The host's own UID stands for the local player.
            if (sender == ZNet.GetUID()) return Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return 0L;
            // The peer's character ZDO carries the player ID that the dog's owner field is
            // compared with.
            ZDO player = world.GetZDO(peer.m_characterID);
            return player == null ? 0L : player.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>
        /// Tries cheap sources before a scan: the client's hint, then the sender's existing lease,
        /// and only then a frame-spread search.
        /// </summary>
        void ReceiveRequest(long sender, ZDOID hint)
        {
            long owner = AuthenticatedOwner(sender);
            if (owner == 0L || searching.Contains(sender)) return;
            float allowed;
            if (nextServerRequest.TryGetValue(sender, out allowed) && Time.realtimeSinceStartup < allowed) return;
            // Stamped before any lookup, so requests that fail still count against the 1.5 s
            // limit.
            nextServerRequest[sender] = Time.realtimeSinceStartup + 1.5f;
            ZDO dog = world.GetZDO(hint);
            // The hint comes from the client, but Matches only accepts it if it is a Hati whose
            // owner field is this sender's player ID.
            if (Matches(dog, owner)) { Grant(sender, owner, dog); return; }
            Lease lease;
            if (leases.TryGetValue(sender, out lease))
            {
                dog = world.GetZDO(lease.Dog);
                if (Matches(dog, owner)) { Grant(sender, owner, dog); return; }
            }
            // Marked before the coroutine starts, so requests arriving during the scan are
            // ignored.
            searching.Add(sender);
            StartCoroutine(FindAndGrant(sender, owner, world));
        }

        /// <summary>
        /// Records the lease, moves ZDO ownership to the sender if needed, and tells the sender the
        /// result.
        /// </summary>
        void Grant(long sender, long owner, ZDO dog)
        {
            leases[sender] = new Lease { Owner = owner, Dog = dog.m_uid };
            // Ownership is changed and broadcast only when it differs, so repeated grants cause no
            // extra sync.
            if (dog.GetOwner() != sender)
            {
                dog.SetOwner(sender);
                world.ForceSendZDO(dog.m_uid);
            }
            // The host caches the result directly; a remote sender gets the ZDO pushed to it and a
            // reply RPC.
            if (sender == ZNet.GetUID())
            {
                knownOwner = owner;
                knownDog = dog.m_uid;
                lookupReceived = true;
                lookupHasDog = true;
            }
            else
            {
                world.ForceSendZDO(sender, dog.m_uid);
                router.InvokeRoutedRPC(sender, ReplyRpc, owner, dog.m_uid, true);
            }
        }

        /// <summary>
        /// Client side of the handshake: stores the server's answer in the cached lookup fields.
        /// </summary>
        void ReceiveReply(long sender, long owner, ZDOID id, bool exists)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || world == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            Player player = Player.m_localPlayer;
            // Accepted only from the current server peer and only for the local player's ID;
            // anything else is dropped.
            if (server == null || server.m_uid != sender || player == null || player.GetPlayerID() != owner) return;
            knownOwner = owner;
            knownDog = id;
            lookupReceived = true;
            lookupHasDog = exists;
            // Asks for the dog's ZDO data so KnownDog can resolve the ID afterwards.
            if (exists) world.RequestZDO(id);
            else nextMissingProbe = Time.realtimeSinceStartup + 60f;
        }

        /// <summary>
        /// Server pass over every lease: drops stale ones and puts drifted ownership back.
        /// </summary>
        internal static void MaintainLeases()
        {
            CompanionDogNetwork network = instance;
            // A world mismatch means EnsureSession has not yet reset for the new session, so the
            // leases point into the old world.
            if (network == null || ZNet.instance == null || !ZNet.instance.IsServer() || network.world != ZDOMan.instance) return;
            network.expired.Clear();
            foreach (KeyValuePair<long, Lease> pair in network.leases)
            {
                ZDO dog = network.world.GetZDO(pair.Value.Dog);
                // A lease expires when its peer no longer maps to the same player ID (gone or
                // changed character) or the dog no longer matches that player.
                if (network.AuthenticatedOwner(pair.Key) != pair.Value.Owner ||
                    !Matches(dog, pair.Value.Owner)) { network.expired.Add(pair.Key); continue; }
                if (dog.GetOwner() != pair.Key)
                {
                    dog.SetOwner(pair.Key);
                    network.world.ForceSendZDO(dog.m_uid);
                }
            }
            // The throttle entry is dropped too, so a returning peer can request at once.
            foreach (long client in network.expired) { network.leases.Remove(client); network.nextServerRequest.Remove(client); }
        }

        /// <summary>
        /// Scans all Hati ZDOs over several frames; the iterative call advances cursor and returns
        /// true once the scan is complete.
        /// </summary>
        IEnumerator FindAndGrant(long sender, long owner, ZDOMan expectedWorld)
        {
            List<ZDO> result = new List<ZDO>();
            int cursor = 0;
            while (!expectedWorld.GetAllZDOsWithPrefabIterative("AIFriend_Hati", result, ref cursor))
            {
                yield return null;
                // Between frames the scan stops if the session changed or the sender no longer
                // maps to the same player, and releases the searching mark.
                if (world != expectedWorld || AuthenticatedOwner(sender) != owner) { searching.Remove(sender); yield break; }
            }
            // Cleared before the final check so no exit path leaves the sender blocked from new
            // requests.
            searching.Remove(sender);
            if (world != expectedWorld || AuthenticatedOwner(sender) != owner) yield break;
            // The first matching dog is granted; any later matches are ignored.
            foreach (ZDO dog in result)
            {
                if (!Matches(dog, owner)) continue;
                Grant(sender, owner, dog);
                yield break;
            }
            // No dog found: the host caches a negative answer with the 60 s probe delay, and a
            // remote sender gets a reply with exists false.
            if (sender == ZNet.GetUID())
            {
                knownOwner = owner;
                knownDog = default(ZDOID);
                lookupReceived = true;
                lookupHasDog = false;
                nextMissingProbe = Time.realtimeSinceStartup + 60f;
            }
            else router.InvokeRoutedRPC(sender, ReplyRpc, owner, default(ZDOID), false);
        }
    }

    /// <summary>
    /// Turns menu actions into dog commands, running each one as a coroutine that a newer command
    /// or a state change cancels.
    /// </summary>
    public sealed class CompanionDogOrders : MonoBehaviour
    {
        /// <summary>
        /// Raised on every issue or cancel; a Deliver run compares it with the value it captured
        /// and stops when they differ.
        /// </summary>
        int _revision;
        /// <summary>
        /// Interior state at the last issue; Current fails if the owner has gone in or out since.
        /// </summary>
        bool _issuedInside;
        /// <summary>
        /// Only actions 2 and 5 keep its state; every other path resets it.
        /// </summary>
        readonly HatiRapidOrders rapid = new HatiRapidOrders();

        /// <summary>
        /// Bumping the revision makes each running Deliver stop at its next Current check.
        /// </summary>
        internal void CancelPending() { _revision++; rapid.Reset(); }

        /// <summary>
        /// True only when the local player is already the ZDO owner, or is the host and claims it
        /// now; a client sends an authority request and gets false, so callers must poll.
        /// </summary>
        internal static bool CanControl(ZDO zdo, Player owner)
        {
            if (zdo == null || owner == null || ZNet.instance == null ||
                zdo.GetLong("aifriend.dog.owner", 0L) != owner.GetPlayerID()) return false;
            if (zdo.IsOwner()) return true;
            if (ZNet.instance.IsServer()) return CompanionDogNetwork.ClaimLocal(zdo, owner);
            CompanionDogNetwork.Request(owner, zdo);
            return false;
        }

        /// <summary>
        /// Validates the command, records the revision, resolves any target point and starts
        /// Deliver with the current ZDOMan.
        /// </summary>
        internal void Issue(Player owner, int action, Character prey, System.Action<string> report, Vector3? point = null)
        {
            if (owner == null || owner != Player.m_localPlayer || ZDOMan.instance == null || ZNet.instance == null)
            {
                CancelPending(); return;
            }
            // Taken before the checks below, so even a rejected command cancels an earlier pending
            // one.
            int revision = ++_revision;
            _issuedInside = owner.InInterior();
            if (action != 2 && action != 5) rapid.Reset();
            if (owner.IsDead() || owner.IsTeleporting() || owner.InCutscene())
            {
                rapid.Reset(); report("Дай Хати команду после возрождения или перехода."); return;
            }
            // Actions 3, 4, 6, 10 and 11 are refused indoors; combat, follow and stay still work.
            if (owner.InInterior() && (action == 3 || action == 4 || action == 6 || action == 10 || action == 11))
            {
                rapid.Reset(); report("Дом, сбор и рыбалка доступны снаружи. Здесь доступны бой, «Рядом» и «Место»."); return;
            }
            CompanionDog loaded = Plugin.Instance.FindOwnedDog(owner);
            var loadedMount = loaded == null ? null : loaded.GetComponent<HatiMount>();
            if (loadedMount != null && loadedMount.IsRidden) { rapid.Reset(); report("Сначала слезь с Хати клавишей приседания."); return; }
            if (action == 7) { rapid.Reset(); report("Хати плывёт за кораблём. Посадка на палубу отключена."); return; }
            if (action == 8)
            {
                // A point passed by the caller wins; otherwise the aimed stay point is looked up.
                point = point ?? HatiStayPoint.Find(owner);
                if (!point.HasValue) { report("Наведи прицел на доступную точку земли или пола, затем выбери «Место»."); return; }
            }
            // Register may return a different action; when it returns 12 or 13 the recall point is
            // resolved below.
            action = rapid.Register(owner.GetPlayerID(), ZDOMan.instance, action, Time.realtimeSinceStartup);
            if (action == 12 || action == 13)
            {
                point = HatiQuickRecall.Find(owner, action == 13);
                if (!point.HasValue) { report("Для тройного свиста нужна свободная сухая точка рядом. На корабль и в подземелье Хати не переносится."); return; }
            }
            StartCoroutine(Deliver(owner, ZDOMan.instance, action, prey, report, revision, point));
        }

        /// <summary>
        /// A Deliver run stays valid only while it is the latest revision, the same local player
        /// and world exist, and the owner is alive, not teleporting, not in a cutscene and in the
        /// same interior state.
        /// </summary>
        bool Current(Player owner, ZDOMan world, int revision)
        {
            return revision == _revision && owner != null && Player.m_localPlayer == owner && ZDOMan.instance == world &&
                ZNet.instance != null && !owner.IsDead() && !owner.IsTeleporting() &&
                !owner.InCutscene() && owner.InInterior() == _issuedInside;
        }

        /// <summary>
        /// Runs the command on the loaded dog component and reports success or the matching failure
        /// text; unlisted actions keep the default failure message.
        /// </summary>
        static void ExecuteLoaded(Player owner, CompanionDog dog, int action, Character prey, System.Action<string> report, Vector3? point)
        {
            if (dog.LifeState != DogLifeState.Alive) { report("Хати сейчас не может выполнить команду."); return; }
            bool accepted = false;
            string message = "Хати не смог выполнить просьбу.";
            switch (action)
            {
                case 0: accepted = dog.TakeAimedPrey(owner, prey); message = accepted ? "Хати берёт цель!" : "Наведи прицел на добычу или врага в пределах 200 м."; break;
                case 12:
                case 13:
                    // The recall point is found again here, so it reflects the owner's position
                    // when the command runs.
                    point = HatiQuickRecall.Find(owner, action == 13);
                    accepted = point.HasValue && dog.SetMode(owner, action == 12 ? DogMode.Follow : DogMode.Away);
                    if (accepted)
                    {
                        dog.CancelCombat();
                        // Only the away variant stores where the dog should wait.
                        if (action == 13) dog.GetZdo().Set("aifriend.dog.awayPoint", point.Value);
                        dog.TeleportNearOwner(point.Value);
                    }
                    message = accepted ? action == 12 ? "Тройной свист: Хати рядом." : "Тройной свист: Хати отошёл и ждёт." : message;
                    break;
                case 2: accepted = dog.SetMode(owner, DogMode.Follow); message = accepted ? "Хати идёт к тебе." : message; break;
                case 3: accepted = dog.SetHome(owner); message = accepted ? "Хати запомнил дом здесь." : message; break;
                case 4: accepted = dog.SetMode(owner, DogMode.Home); message = accepted ? "Хати отправился домой." : "Дом ещё не отмечен. Встань у базы и выбери «Дом здесь»."; break;
                case 5: accepted = dog.SetMode(owner, DogMode.Away); message = accepted ? "Хати отойдёт и будет ждать." : message; break;
                case 6: accepted = dog.SetMode(owner, DogMode.Gather); message = accepted ? "Хати ищет ресурсы." : message; break;
                case 7: message = "Хати плывёт за кораблём. Посадка на палубу отключена."; break;
                case 8: accepted = point.HasValue && dog.StayAt(owner, point.Value); message = accepted ? "Хати идёт к месту и будет ждать." : message; break;
                case 9: accepted = dog.SetMode(owner, DogMode.Hunt); message = accepted ? "Хати ждёт твоего сигнала на дичь." : message; break;
                case 11: accepted = dog.SetMode(owner, DogMode.Fish); message = accepted ? "Хати ищет рыбу на мелководье." : message; break;
                case 10: accepted = dog.SetMode(owner, DogMode.Kennel); message = accepted ? "Хати идёт к будке." : "Сначала отметь будку."; break;
            }
            report(message);
            // On failure the dog's personality also speaks, with a specific hint for actions 0, 4
            // and 10.
            if (!accepted)
            {
                var personality = dog.GetComponent<HatiPersonality>();
                if (personality != null)
                    personality.Explain(action == 0 ? "Кого взять? Покажи цель прицелом." :
                        action == 4 ? "Где наш дом? Отметь его у базы, и я найду дорогу." :
                        action == 10 ? "Будку пока не знаю. Покажи, где моё место." : message, true);
            }
        }

        /// <summary>
        /// Delivers a command when the dog may be unloaded: finds its ZDO, waits for authority,
        /// then calls the loaded dog or writes mode fields into the ZDO.
        /// </summary>
        IEnumerator Deliver(Player owner, ZDOMan world, int action, Character prey, System.Action<string> report, int revision, Vector3? point)
        {
            if (!Current(owner, world, revision)) yield break;
            CompanionDog loaded = Plugin.Instance.FindOwnedDog(owner);
            // Fast path: the dog is loaded and already controllable.
            if (loaded != null && CanControl(loaded.GetZdo(), owner)) { ExecuteLoaded(owner, loaded, action, prey, report, point); yield break; }
            List<ZDO> dogs = new List<ZDO>();
            int cursor = 0;
            // Frame-spread scan; every frame re-checks Current so a superseded command stops.
            while (!world.GetAllZDOsWithPrefabIterative("AIFriend_Hati", dogs, ref cursor))
            {
                yield return null;
                if (!Current(owner, world, revision)) yield break;
            }
            if (!Current(owner, world, revision)) yield break;
            ZDO dog = null;
            // The scan already filters by prefab; the first ZDO whose owner field is this player
            // is taken.
            foreach (ZDO candidate in dogs)
                if (candidate != null && candidate.GetLong("aifriend.dog.owner", 0L) == owner.GetPlayerID())
                { dog = candidate; break; }
            // Example: 12 s of 0.25 s waits is 48 checks, but Request's 2 s throttle limits this
            // to about 6 actual sends.
            float giveUp = Time.realtimeSinceStartup + 12f;
            while (Current(owner, world, revision) && (dog == null || !CanControl(dog, owner)) &&
                Time.realtimeSinceStartup < giveUp)
            {
                CompanionDogNetwork.Request(owner, dog);
                yield return new WaitForSeconds(0.25f);
                // A dog confirmed by the server replaces the one found by the local scan.
                dog = CompanionDogNetwork.KnownDog(owner) ?? dog;
            }
            if (!Current(owner, world, revision)) yield break;
            if (dog == null || !CanControl(dog, owner))
            {
                // Only the host can tell for sure that no dog exists; a client that still has no
                // control is told the host did not confirm it.
                report(dog == null && ZNet.instance.IsServer()
                    ? "Хати ещё не вызван. Открой панель Хати и нажми «Позвать Хати»."
                    : "Хост не подтвердил управление Хати. Проверь одинаковую новую версию мода у игрока и хоста.");
                yield break;
            }
            // A nonzero life value stops the command while the dog is unloaded.
            if (dog.GetInt("aifriend.dog.life", 0) != 0)
            {
                report("Хати ранен или ждёт рассвета и сейчас не может выполнить команду."); yield break;
            }
            // The dog may have loaded during the wait; if so the component handles the command.
            loaded = Plugin.Instance.FindOwnedDog(owner);
            if (loaded != null) { ExecuteLoaded(owner, loaded, action, prey, report, point); yield break; }
            // Setting home needs no mode change, only the owner's current position.
            if (action == 3)
            {
                dog.Set("aifriend.dog.home", owner.transform.position); report("Хати запомнил дом здесь."); yield break;
            }
            DogMode mode;
            switch (action)
            {
                case 0:
                    if (prey == null || prey.IsDead()) { report("Сначала наведи прицел на добычу или врага."); yield break; }
                    mode = DogMode.Follow; break;
                case 12:
                case 13:
                    point = HatiQuickRecall.Find(owner, action == 13);
                    if (!point.HasValue) { report("Нет свободной сухой точки для тройного свиста."); yield break; }
                    mode = action == 12 ? DogMode.Follow : DogMode.Away;
                    dog.SetPosition(point.Value);
                    if (action == 13) dog.Set("aifriend.dog.awayPoint", point.Value);
                    break;
                case 2: mode = DogMode.Follow; break;
                case 4:
                    // Vector3.zero means unset; a set kennel takes priority over home.
                    if (dog.GetVec3("aifriend.dog.kennel", Vector3.zero) == Vector3.zero &&
                        dog.GetVec3("aifriend.dog.home", Vector3.zero) == Vector3.zero)
                    { report("Дом ещё не отмечен. Встань у базы и выбери «Дом здесь»."); yield break; }
                    mode = dog.GetVec3("aifriend.dog.kennel", Vector3.zero) != Vector3.zero ? DogMode.Kennel : DogMode.Home; break;
                case 5: mode = DogMode.Away; break;
                case 6: mode = DogMode.Gather; break;
                case 7: mode = DogMode.Follow; break;
                case 8: mode = DogMode.Stay; break;
                case 9: mode = DogMode.Hunt; break;
                case 11: mode = DogMode.Fish; break;
                case 10:
                    if (dog.GetVec3("aifriend.dog.kennel", Vector3.zero) == Vector3.zero) { report("Сначала отметь будку."); yield break; }
                    mode = DogMode.Kennel; break;
                default: yield break;
            }
            // Without a recall point, Away waits 10 m behind the owner's facing direction.
            if (mode == DogMode.Away && action != 13)
                dog.Set("aifriend.dog.awayPoint", owner.transform.position - owner.transform.forward * 10f);
            // Clears the hunt timer, then writes the new mode.
            dog.Set("aifriend.dog.huntUntil", 0L);
            dog.Set("aifriend.dog.mode", (int)mode);
            // The patrol flag is on only for Stay, with the patrol point equal to the stay point.
            dog.Set(ZDOVars.s_patrol, mode == DogMode.Stay);
            if (mode == DogMode.Stay) { dog.Set("aifriend.dog.stayPoint", point.Value); dog.Set(ZDOVars.s_patrolPoint, point.Value); }
            // Example: network time 1000.5 s gives 1000500 ms plus 6000, so catchupAt is 1006500;
            // recall and non-following modes store 0.
            bool catchup = action != 12 && action != 13 &&
                (mode == DogMode.Follow || mode == DogMode.Gather || mode == DogMode.Hunt || mode == DogMode.Fish);
            dog.Set("aifriend.dog.catchupAt", catchup ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 6000L : 0L);
            report(action == 12 ? "Тройной свист: Хати перенесён к тебе." :
                action == 13 ? "Тройной свист: Хати перенесён подальше и ждёт." :
                mode == DogMode.Stay ? "Хати пойдёт к указанному месту и останется там." :
                mode == DogMode.Home ? "Хати получил команду идти домой." :
                mode == DogMode.Kennel ? "Хати получил команду идти к будке." :
                mode == DogMode.Away ? "Хати получил команду отойти." : "Хати услышал. Он вернётся к тебе на суше.");
            // Only actions 0 and 7 need the dog close by, so they keep waiting for it to load near
            // the owner.
            if (action != 0 && action != 7) yield break;
            // Deadline in network milliseconds: 120000 ms is two minutes from now.
            long deadline = (long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 120000L;
            while (Current(owner, world, revision) && !owner.IsDead() && ZNet.instance != null &&
                (long)(ZNet.instance.GetTimeSeconds() * 1000.0) < deadline)
            {
                // A different object for the same ID, or none, means the dog's ZDO was removed or
                // replaced, so the wait stops.
                if (world.GetZDO(dog.m_uid) != dog || dog.GetInt("aifriend.dog.life", 0) != 0) yield break;
                if (action == 0 && (prey == null || prey.IsDead()))
                { report("Добыча уже пропала. Хати возвращается к тебе."); yield break; }
                loaded = Plugin.Instance.FindOwnedDog(owner);
                // Compares squared distance with 900 (30 m squared), avoiding a square root.
                if (loaded != null && (loaded.transform.position - owner.transform.position).sqrMagnitude < 30f * 30f)
                { ExecuteLoaded(owner, loaded, action, prey, report, point); yield break; }
                yield return new WaitForSeconds(1f);
            }
            // The timeout is reported only if this command is still the current one.
            if (Current(owner, world, revision)) report("Хати не успел добраться для этой команды. Позови его на берегу.");
        }
    }

    /// <summary>
    /// Tells the dog lifecycle when the local player dies.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class HatiOwnerDeathPatch
    {
        [HarmonyPrefix]
        static void Prefix(Player __instance, out bool __state)
        {
            // Recorded before OnDeath runs, so the postfix uses the local-player check as it stood
            // on entry.
            __state = __instance == Player.m_localPlayer;
        }

        [HarmonyPostfix]
        static void Postfix(Player __instance, bool __state)
        {
            // Continues only for the local player who is actually dead after OnDeath.
            if (!__state || !__instance.IsDead() || Plugin.Instance == null) return;
            var lifecycle = Plugin.Instance.GetComponent<CompanionDogLifecycle>();
            if (lifecycle != null) lifecycle.OwnerDied(__instance.GetPlayerID(), ZDOMan.instance);
        }
    }
}
