/*
 * Implements admin-only invisibility decided on the server, and rate-limited chicken egg drops for
 * quarantined players. For invisibility, a client asks the server, which checks the sender and
 * maps the sender's peer to its character ZDOID. The server then bumps a revision and sends every
 * peer a checked snapshot of hidden characters, and each client applies it by switching off
 * renderers, lights and audio and keeping their old values to restore later. Harmony hooks also
 * clear hover text, the enemy HUD, map markers and public positions for hidden characters. For
 * eggs, a quarantined client asks the server, which checks the account and its body, takes a slot
 * in a per-account timestamp list saved to disk, and then drops the egg, giving the slot back if
 * the drop fails.
 */
using AdminManager.UI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;

namespace AdminManager
{
    [BepInPlugin(PluginGuid, "Admin Manager", PluginVersion)]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Server-side counter, incremented on every change to m_invisiblePeers and written first
        /// in each snapshot so clients can drop older ones.
        /// </summary>
        private int m_invisibleRevision;
        /// <summary>
        /// Unscaled time of the next server revalidation and rebroadcast; UpdateInvisibility moves
        /// it one second ahead each run.
        /// </summary>
        private float m_nextInvisibleSync;
        /// <summary>
        /// True only while invisibility has forced the local public reference position off;
        /// m_previousPublicPosition then holds the value to put back.
        /// </summary>
        private bool m_restorePublicPosition;
        private bool m_previousPublicPosition;
        /// <summary>
        /// Most timestamps an account may hold inside ChickenEggWindow; the quota parser also
        /// rejects any line with more than this many.
        /// </summary>
        private const int ChickenEggLimit = 3;
        /// <summary>
        /// Set only after the quota file was read or found absent; while false, TryDropChickenEgg
        /// refuses drops and SaveEggQuotas throws.
        /// </summary>
        private bool m_chickenEggStorageReady;
        /// <summary>
        /// Client-side throttle so RequestChickenEgg sends at most one request per second.
        /// </summary>
        private float m_nextChickenEggRequest;
        private const int ClientHandshakeProtocol = 1;
        private ConfigEntry<bool> m_requireMatchingClient;
        private MethodInfo m_nativePeerInfo;
        private float m_feedbackUntil;
        private bool m_feedbackError;
        private float m_nextRosterScan;
        private float m_nextRosterSave;
        private float m_nextRosterRequest;
        private long m_offlineSelection;
        private long m_teleportSelection;
        private Vector2 m_rosterScroll;
        private int m_nextTeleport;
        private float m_nextWorldSave;
        private float m_nextFreezeAudit;
        private int m_nextItemOperation;
        private InventoryEntry m_selectedInventoryItem;
        private bool m_itemConfirm;
        private bool m_itemDelete;
        private bool m_itemActionPending;
        private float m_itemClientDeadline;
        private int m_nextInventoryRequest;
        private long m_inventoryTarget;
        private int m_inventoryClientRequest;
        private InventorySnapshot m_inventoryPreview;
        private float m_inventoryReceived;
        private int m_inventoryColumnPage;
        private GUIStyle m_playerControlStyle;
        private GUIStyle m_playerCardLabel;
        public const string PluginGuid = "adminmanager";
        public const string PluginVersion = "1.0.2";
        internal static BepInEx.Logging.ManualLogSource Log;
        private bool m_show;
        private ConfigEntry<KeyboardShortcut> m_toggleKey;
        private int m_tab;
        private int m_selectedPlayerInstanceId;
        private RenderTexture m_previewRT;
        private Camera m_previewCamera;
        private GameObject m_previewCameraGO;
        private int m_previewPlayerInstanceId;
        private float m_previewYaw;
        private const float PreviewTargetHeight = 1.1f;
        private Harmony m_harmony;
        private FallbackSpriteFactory m_sprites;
        private Dictionary<string, Texture2D> m_icons;
        private Dictionary<string, string> m_iconPieceMap;
        private Dictionary<string, string> m_iconStatusMap;
        private Dictionary<string, string> m_uiSpriteMap;
        private Dictionary<string, string> m_uiOverlayMap;
        private bool m_uiIconsLoaded;
        private int m_uiIconAttempts;
        private Dictionary<string, string> m_iconItemMap;
        private bool m_gameIconsLoaded;
        private GUIStyle m_windowStyle;
        private GUIStyle m_buttonStyle;
        private GUIStyle m_cardStyle;
        private GUIStyle m_centerLabel;
        private GUIStyle m_headerStyle;
        private GUIStyle m_tabActive;
        private GUIStyle m_tabIdle;
        private GUIStyle m_sectionStyle;
        private GUIStyle m_listPanelStyle;
        private GUIStyle m_dividerStyle;
        private Vector2 m_scroll;
        private int m_scrollTab;
        private bool m_rpcRegistered;
        private ZRoutedRpc m_registeredRpc;
        private float m_nextPermRequest;
        private static int m_bansVersion;
        private bool m_bansRequested;
        private static bool m_permsLoaded;
        private int m_permPlayerInstanceId;
        private bool m_permsRequested;
        /// <summary>
        /// Static handle through which the static RPC handlers and Harmony hooks reach this
        /// instance's state; each of them checks it for null first.
        /// </summary>
        private static Plugin m_instance;
        private bool m_localQuarantined;
        private float m_nextQuarantineSync;
        private float m_nextQuarantineVisual;
        private float m_nextQuarantineVisualWarning;
        private int m_quarantineRevision;
        private float m_nextResourceAudit;
        private float m_nextWorldRefresh;
        private float m_nextWorldCatalogScan;
        private float m_worldApplyDeadline;
        private bool m_worldStale;
        private bool m_worldConfirm;
        private bool m_worldApplyPending;
        private bool m_worldSavePending;
        private MethodInfo m_addWorldKey;
        private MethodInfo m_removeWorldKey;
        private MethodInfo m_sendWorldKeys;

        // ── Invisibility ───────────────────────────────────────────────────
        // Admin-only opaque identity hiding. The server decides every state
        // change from the authenticated peer socket. Target characters are
        // transported by ZDOID, never by AccountId, so duplicate Steam profile
        // names cannot make a client hide the wrong player.
        private static bool InvisibleCharacter(Character player)
        {
            // A null character fails the type test and returns false, which lets the hooks pass
            // Player.m_localPlayer before a character exists.
            return player is Player && m_instance != null &&
                m_instance.m_invisibleCharacters.Contains(player.GetZDOID());
        }

        /// <summary>
        /// Each tuple holds the type to patch, the method name and the handler name;
        /// InitializeInvisibility applies all four with true, and the one hover handler covers both
        /// GetHoverName and GetHoverText.
        /// </summary>
        private static IEnumerable<Tuple<Type, string, string>> InvisiblePatchTargets()
        {
            yield return Tuple.Create(typeof(EnemyHud), "TestShow", "InvisibleHudPrefix");
            yield return Tuple.Create(typeof(Player), "GetHoverName", "InvisibleHoverPrefix");
            yield return Tuple.Create(typeof(Player), "GetHoverText", "InvisibleHoverPrefix");
            yield return Tuple.Create(typeof(ZNet), "SetPublicReferencePosition", "InvisiblePublicPositionPrefix");
        }

        private void InitializeInvisibility()
        {
            foreach (var target in InvisiblePatchTargets())
                PatchMethod(target.Item1, target.Item2, target.Item3, true);
            // The two list hooks are registered with false, unlike the prefix targets above, and
            // change the game's results after it builds them.
            PatchMethod(typeof(ZNet), "GetOtherPublicPlayers", "InvisibleMapPostfix", false);
            PatchMethod(typeof(ZNet), "UpdatePlayerList", "InvisiblePlayerListPostfix", false);

            // The command only checks that it got no extra arguments; the admin and quarantine
            // checks happen in RequestInvisibility and again on the server.
            new Terminal.ConsoleCommand("aminvisible", "Admin Manager: toggle player invisibility (admin only).",
                args =>
                {
                    if (args.Length != 1) { args.Context.AddString("Usage: aminvisible"); return; }
                    if (m_instance != null) m_instance.RequestInvisibility();
                });
        }

        private void RegisterInvisibility()
        {
            // The names here must match the strings used with InvokeRoutedRPC, and
            // ZRoutedRpc.instance must already exist when this runs.
            ZRoutedRpc.instance.Register<bool>("AdminManager_InvisibleRequest", RPC_InvisibleRequest);
            ZRoutedRpc.instance.Register<ZPackage>("AdminManager_InvisibleState", RPC_InvisibleState);
        }

        /// <summary>
        /// The local checks only produce early feedback, because the server repeats them. The
        /// toggle flips what this client currently sees: if the local character is in
        /// m_invisibleCharacters it asks to become visible.
        /// </summary>
        private void RequestInvisibility()
        {
            if (!IsLocalAdmin() || LocalQuarantined)
            {
                Feedback("Invisibility is admin-only.", true);
                return;
            }
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                Feedback("Load a character first.", true);
                return;
            }
            bool enabled = !InvisibleCharacter(Player.m_localPlayer);
            // On a host the handler is called directly, with the host's own peer id as sender,
            // instead of routing an RPC to itself.
            if (ZNet.instance.IsServer())
                RPC_InvisibleRequest(ServerPeerId(), enabled);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_InvisibleRequest", enabled);
        }

        private static void RPC_InvisibleRequest(long sender, bool enabled)
        {
            // Quarantined senders are dropped without a reply before the admin check, and
            // non-admins get an error reply.
            if (m_instance == null || ZNet.instance == null || !ZNet.instance.IsServer() || DenyQuarantined(sender)) return;
            if (!IsAdminSender(sender))
            {
                Reply(sender, "Invisibility is admin-only.", true);
                return;
            }
            ZDOID id = m_instance.InvisiblePeerCharacter(sender);
            if (id.IsNone())
            {
                Reply(sender, "Your character is not ready.", true);
                return;
            }
            // At most 128 peers can be hidden, which matches the count limit in
            // ReadInvisibleCharacters; a peer already in the table may re-enable without counting
            // against the cap.
            if (enabled && !m_instance.m_invisiblePeers.ContainsKey(sender) &&
                m_instance.m_invisiblePeers.Count >= 128)
            {
                Reply(sender, "Invisibility capacity reached.", true);
                return;
            }
            // Keyed by peer, so each peer has one entry and re-enabling stores its current
            // character.
            if (enabled) m_instance.m_invisiblePeers[sender] = id;
            else m_instance.m_invisiblePeers.Remove(sender);
            // The revision rises even when a peer that was not hidden disables, so every accepted
            // request leads to a broadcast.
            m_instance.m_invisibleRevision++;
            m_instance.BroadcastInvisibility();
            Reply(sender, enabled ? "Invisible to players: body, equipment, nameplate and map marker hidden." : "Visible to players again.", false);
            Log.LogInfo("Admin invisibility: peer=" + sender + " enabled=" + enabled);
        }

        private ZDOID InvisiblePeerCharacter(long peer)
        {
            // The host is not in its own peer list, so its character comes from
            // LocalPlayerCharacterID; an unknown peer yields ZDOID.None.
            if (peer == ServerPeerId()) return ZNet.instance.LocalPlayerCharacterID;
            var connection = ZNet.instance.GetPeer(peer);
            return connection != null ? connection.m_characterID : ZDOID.None;
        }

        private void BroadcastInvisibility()
        {
            // The set is rebuilt from the peer values, so two peers holding the same ZDOID
            // collapse into one entry.
            m_invisibleCharacters.Clear();
            m_invisibleCharacters.UnionWith(m_invisiblePeers.Values);
            var packet = new ZPackage();
            // Packet layout is revision, count, then each ZDOID, which is the order
            // ReadInvisibleCharacters reads back.
            packet.Write(m_invisibleRevision);
            packet.Write(m_invisibleCharacters.Count);
            foreach (ZDOID id in m_invisibleCharacters) packet.Write(id);
            // Each connected peer gets the snapshot; the server applies it to itself through
            // UpdateInvisibleVisuals below.
            foreach (var peer in ZNet.instance.GetPeers())
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "AdminManager_InvisibleState", packet);
            UpdateInvisibleVisuals();
        }

        private static HashSet<ZDOID> ReadInvisibleCharacters(ZPackage packet, out int revision)
        {
            // Throws on a null or over-4096-byte packet, a negative revision or count, more than
            // 128 ids, a None or duplicate id, or leftover bytes. For example, revision 5 with two
            // ids must be exactly two ints and two ZDOIDs.
            if (packet == null || packet.Size() > 4096)
                throw new ArgumentException("Invalid invisibility snapshot.");
            revision = packet.ReadInt();
            int count = packet.ReadInt();
            if (revision < 0 || count < 0 || count > 128)
                throw new ArgumentException("Invalid invisibility count/revision.");
            var characters = new HashSet<ZDOID>();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = packet.ReadZDOID();
                if (id.IsNone() || !characters.Add(id))
                    throw new ArgumentException("Invalid invisibility character.");
            }
            if (packet.GetPos() != packet.Size()) throw new ArgumentException("Trailing invisibility data.");
            return characters;
        }

        private static void RPC_InvisibleState(long sender, ZPackage packet)
        {
            // Only clients accept snapshots, and only from the server; the host keeps its own
            // state in BroadcastInvisibility.
            if (m_instance == null || ZNet.instance == null || ZNet.instance.IsServer() || !IsServerMessage(sender)) return;
            try
            {
                int revision;
                HashSet<ZDOID> characters = ReadInvisibleCharacters(packet, out revision);
                // An equal revision is accepted, so the server's once-a-second rebroadcast
                // reapplies visuals to players who spawned since. After a reset the stored
                // revision is -1, so revision 0 passes.
                if (revision < m_instance.m_receivedInvisibleRevision) return;
                m_instance.m_receivedInvisibleRevision = revision;
                m_instance.m_invisibleCharacters.Clear();
                m_instance.m_invisibleCharacters.UnionWith(characters);
                m_instance.UpdateInvisibleVisuals();
            }
            catch (Exception ex)
            {
                // The state is replaced only after a full parse, so a rejected snapshot leaves the
                // previous set and visuals as they were.
                Log.LogWarning("Invalid invisibility state: " + ex.Message);
            }
        }

        private void UpdateInvisibility(bool server)
        {
            // This runs on the server only, once a second.
            if (!server || Time.unscaledTime < m_nextInvisibleSync) return;
            m_nextInvisibleSync = Time.unscaledTime + 1f;
            // An entry is dropped when its peer is no longer an admin or now holds a different
            // character. A disconnect gives ZDOID.None and a respawn gives a new id, and neither
            // matches the stored value.
            foreach (var item in m_invisiblePeers.ToArray())
                if (!IsAdminSender(item.Key) || item.Value != InvisiblePeerCharacter(item.Key))
                    { m_invisiblePeers.Remove(item.Key); m_invisibleRevision++; }
            // The broadcast goes out every second even when nothing changed, which refreshes late
            // joiners.
            BroadcastInvisibility();
        }

        private void UpdateInvisibleVisuals()
        {
            // The first pass restores players that are gone, no longer hidden or now quarantined;
            // quarantine takes precedence over invisibility.
            foreach (var item in m_invisibleVisuals.ToArray())
                if (item.Value.Player == null || !m_invisibleCharacters.Contains(item.Key) || QuarantinedCharacter(item.Value.Player))
                    RestoreInvisibleVisual(item.Key);

            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || !InvisibleCharacter(player) || QuarantinedCharacter(player)) continue;
                ZDOID id = player.GetZDOID();
                InvisibleVisual visual;
                if (!m_invisibleVisuals.TryGetValue(id, out visual))
                {
                    visual = new InvisibleVisual { Player = player };
                    m_invisibleVisuals[id] = visual;
                }
                foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
                {
                    // The original value is stored only the first time a component is seen, so
                    // repeated passes never record an already-hidden state. Components added
                    // later, such as new equipment, are caught on a later pass, and the true
                    // argument includes inactive children.
                    if (!visual.Renderers.ContainsKey(renderer)) visual.Renderers[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }
                foreach (var light in player.GetComponentsInChildren<Light>(true))
                {
                    if (!visual.Lights.ContainsKey(light)) visual.Lights[light] = light.enabled;
                    light.enabled = false;
                }
                foreach (var sound in player.GetComponentsInChildren<AudioSource>(true))
                {
                    if (!visual.Sounds.ContainsKey(sound)) visual.Sounds[sound] = sound.volume;
                    sound.volume = 0f;
                }
            }

            if (ZNet.instance == null) return;
            if (InvisibleCharacter(Player.m_localPlayer))
            {
                // The public-position flag is saved once, on the first hidden pass, and restored
                // when the local player becomes visible again.
                if (!m_restorePublicPosition)
                {
                    m_previousPublicPosition = ZNet.instance.IsReferencePositionPublic();
                    m_restorePublicPosition = true;
                }
                ZNet.instance.SetPublicReferencePosition(false);
            }
            else RestoreInvisiblePublicPosition();
        }

        private void RestoreInvisibleVisual(ZDOID id)
        {
            InvisibleVisual visual;
            if (!m_invisibleVisuals.TryGetValue(id, out visual)) return;
            foreach (var item in visual.Renderers)
                if (item.Key != null) item.Key.forceRenderingOff = item.Value;
            foreach (var item in visual.Lights)
                if (item.Key != null) item.Key.enabled = item.Value;
            foreach (var item in visual.Sounds)
                if (item.Key != null) item.Key.volume = item.Value;
            m_invisibleVisuals.Remove(id);
        }

        private void RestoreInvisiblePublicPosition()
        {
            if (!m_restorePublicPosition) return;
            m_restorePublicPosition = false;
            if (ZNet.instance != null) ZNet.instance.SetPublicReferencePosition(m_previousPublicPosition);
        }

        /// <summary>
        /// Clears both the server table and the client view, restores every hidden visual, and sets
        /// the received revision to -1 so the next snapshot from revision 0 is accepted.
        /// </summary>
        private void ResetInvisibility()
        {
            m_invisiblePeers.Clear();
            m_invisibleCharacters.Clear();
            foreach (ZDOID id in m_invisibleVisuals.Keys.ToArray()) RestoreInvisibleVisual(id);
            RestoreInvisiblePublicPosition();
            m_invisibleRevision = 0;
            // -1 sits below any revision the reader allows, since it rejects negative values.
            m_receivedInvisibleRevision = -1;
            m_nextInvisibleSync = 0f;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original method and uses __result, so no
        /// enemy HUD is shown for a hidden character.
        /// </summary>
        private static bool InvisibleHudPrefix(Character c, ref bool __result)
        {
            if (!InvisibleCharacter(c)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Returns an empty hover name and text for hidden players; everyone else goes through the
        /// original.
        /// </summary>
        private static bool InvisibleHoverPrefix(Player __instance, ref string __result)
        {
            if (!InvisibleCharacter(__instance)) return true;
            __result = "";
            return false;
        }

        /// <summary>
        /// Rewrites the argument, so any call made while the local player is hidden publishes
        /// nothing, including the game's own toggle. RestoreInvisiblePublicPosition runs only once
        /// the player is visible again, so its call passes through unchanged.
        /// </summary>
        private static void InvisiblePublicPositionPrefix(ref bool pub)
        {
            if (InvisibleCharacter(Player.m_localPlayer)) pub = false;
        }

        /// <summary>
        /// Removes hidden characters from the list of other public players that feeds the map.
        /// </summary>
        private static void InvisibleMapPostfix(List<ZNet.PlayerInfo> playerList)
        {
            if (m_instance != null)
                playerList.RemoveAll(p => m_instance.m_invisibleCharacters.Contains(p.m_characterID));
        }

        private static void InvisiblePlayerListPostfix(ZNet __instance)
        {
            // Runs on the server after the player list is rebuilt: hidden entries get no public
            // flag and a zero position, and each changed entry is written back into the list.
            if (m_instance == null || !__instance.IsServer()) return;
            List<ZNet.PlayerInfo> list = __instance.GetPlayerList();
            for (int i = 0; i < list.Count; i++)
            {
                ZNet.PlayerInfo info = list[i];
                if (!m_instance.m_invisibleCharacters.Contains(info.m_characterID)) continue;
                info.m_publicPosition = false;
                info.m_position = Vector3.zero;
                list[i] = info;
            }
        }

        // ── Chicken egg quarantine drops ───────────────────────────────────
        private static void PruneChickenEggTimes(List<long> times, long now)
        {
            // Keeps only timestamps newer than now minus ChickenEggWindow; a timestamp exactly at
            // the boundary is dropped.
            times.RemoveAll(time => time <= now - ChickenEggWindow);
        }

        private static bool ReserveChickenEgg(List<long> times, long now)
        {
            // Rejects tick values outside DateTime's range. With a limit of 3 and three live
            // timestamps this returns false; once the oldest ages out, pruning leaves two and the
            // new time is appended.
            if (now <= 0 || now > DateTime.MaxValue.Ticks) return false;
            PruneChickenEggTimes(times, now);
            if (times.Count >= ChickenEggLimit) return false;
            times.Add(now);
            return true;
        }

        private static string SerializeChickenEggTimes(Dictionary<string, List<long>> accounts, long now)
        {
            var lines = new List<string>();
            // Sorting keys ordinally gives the same file for the same data. Each line is the
            // encoded account, a bar, then comma-separated ticks. Lists are pruned in place, and
            // accounts left empty are not written.
            foreach (var entry in accounts.OrderBy(entry => entry.Key, StringComparer.Ordinal))
            {
                // One invalid account throws and aborts the whole save, so SaveEggQuotas writes
                // nothing.
                if (!ValidQuarantineAccount(entry.Key))
                    throw new FormatException("Invalid egg quota account.");
                PruneChickenEggTimes(entry.Value, now);
                if (entry.Value.Count == 0) continue;
                lines.Add(Encode(entry.Key) + "|" + string.Join(",",
                    entry.Value.Select(time => time.ToString(CultureInfo.InvariantCulture)).ToArray()));
            }
            return string.Join("\n", lines.ToArray());
        }

        private static Dictionary<string, List<long>> ParseChickenEggTimes(string data, long now)
        {
            // Any bad line rejects the whole file: text over 2,097,152 characters, a wrong field
            // count, a duplicate or invalid account, more than 4096 accounts, or more than
            // ChickenEggLimit times.
            if (data == null || data.Length > 2097152)
                throw new FormatException("Egg quota file is too large.");
            var accounts = new Dictionary<string, List<long>>(StringComparer.Ordinal);
            foreach (string line in data.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] parts = line.Trim().Split('|');
                if (parts.Length != 2) throw new FormatException("Invalid egg quota entry.");
                string account = Decode(parts[0]);
                if (!ValidQuarantineAccount(account) || accounts.ContainsKey(account) || accounts.Count >= 4096)
                    throw new FormatException("Invalid egg quota account.");
                var times = new List<long>();
                foreach (string rawTime in parts[1].Split(','))
                {
                    long time;
                    // NumberStyles.None rejects signs, spaces and separators; an empty time field
                    // also fails, and serialization never writes one.
                    if (!long.TryParse(rawTime, NumberStyles.None, CultureInfo.InvariantCulture, out time) ||
                        time <= 0 || time > DateTime.MaxValue.Ticks || times.Count >= ChickenEggLimit)
                        throw new FormatException("Invalid egg quota timestamp.");
                    times.Add(time);
                }
                PruneChickenEggTimes(times, now);
                accounts.Add(account, times);
            }
            return accounts;
        }

        private void LoadEggQuotas()
        {
            // Storage becomes ready only if this load completes; a null path or any error leaves
            // drops disabled until the next load. A missing file counts as an empty quota.
            m_chickenEggStorageReady = false;
            m_chickenEggTimes.Clear();
            try
            {
                string path = DataPath("quarantine_eggs");
                if (path == null) return;
                if (File.Exists(path))
                    foreach (var entry in ParseChickenEggTimes(File.ReadAllText(path), DateTime.UtcNow.Ticks))
                        m_chickenEggTimes.Add(entry.Key, entry.Value);
                m_chickenEggStorageReady = true;
            }
            catch (Exception ex)
            {
                Log.LogError("Egg drops disabled: could not read the world's egg quota file. " + ex.Message);
            }
        }

        private void SaveEggQuotas(long now)
        {
            string path = DataPath("quarantine_eggs");
            if (!m_chickenEggStorageReady || path == null)
                throw new InvalidOperationException("Egg quota storage is unavailable.");
            // The text is written to a temporary file first, then File.Replace swaps it in and
            // keeps the old file as .bak; the first save has no target, so it uses a move.
            string temp = path + ".tmp";
            File.WriteAllText(temp, SerializeChickenEggTimes(m_chickenEggTimes, now));
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }

        private void RegisterChickenEggs()
        {
            ZRoutedRpc.instance.Register("AdminManager_ChickenEgg", RPC_ChickenEgg);
            ZRoutedRpc.instance.Register<string>("AdminManager_ChickenEggResult", RPC_ChickenEggResult);
        }

        private void RequestChickenEgg()
        {
            // Only a client that sees itself as quarantined sends requests, at most once per
            // second; the server decides everything else.
            if (!LocalQuarantined || ZNet.instance == null || ZRoutedRpc.instance == null || Time.unscaledTime < m_nextChickenEggRequest) return;
            m_nextChickenEggRequest = Time.unscaledTime + 1f;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_ChickenEgg");
        }

        private static void RPC_ChickenEgg(long sender)
        {
            // The server acts only once permissions are loaded and the sender is quarantined.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null ||
                !m_permsLoaded || !m_instance.PeerQuarantined(sender)) return;
            m_instance.TryDropChickenEgg(sender);
        }

        private void EggResult(long peer, string message)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "AdminManager_ChickenEggResult", message);
        }

        private static void RPC_ChickenEggResult(long sender, string message)
        {
            // Messages are shown only when they come from the server, are non-empty and at most
            // 256 characters, and the local player is quarantined.
            if (!IsServerMessage(sender) || !LocalQuarantined || Player.m_localPlayer == null ||
                string.IsNullOrEmpty(message) || message.Length > 256) return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        private void TryDropChickenEgg(long sender)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // The quota key is the socket host name, which must also be in the quarantine account
            // set.
            string account = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : null;
            if (!ValidQuarantineAccount(account) || !m_quarantineAccounts.Contains(account)) return;

            float allowed;
            if (m_chickenEggAttempts.TryGetValue(account, out allowed) && Time.unscaledTime < allowed) return;
            // The one-second attempt throttle is set before the remaining checks, so refused
            // attempts also count toward it.
            m_chickenEggAttempts[account] = Time.unscaledTime + 1f;
            if (!m_chickenEggStorageReady)
            {
                EggResult(sender, "Egg drops are unavailable; the server could not load their quota.");
                return;
            }

            // The body must be a Player prefab owned by the requesting peer. The dead check
            // applies only when the character instance is found on the server.
            ZDO bodyZdo = !peer.m_characterID.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
            var bodyPrefab = bodyZdo != null && ZNetScene.instance != null ?
                ZNetScene.instance.GetPrefab(bodyZdo.GetPrefab()) : null;
            if (bodyZdo == null || bodyPrefab == null || bodyPrefab.GetComponent<Player>() == null ||
                bodyZdo.GetOwner() != sender)
                return;
            Player inventoryCharacter = FindInventoryCharacter(peer.m_characterID);
            if (inventoryCharacter != null && inventoryCharacter.IsDead()) return;

            // Subtracting the facing direction places the egg 0.65 units behind the body and 0.5
            // units up.
            Vector3 position = bodyZdo.GetPosition() - bodyZdo.GetRotation() * Vector3.forward * 0.65f +
                Vector3.up * 0.5f;
            if (!FinitePosition(position)) return;

            GameObject eggPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("ChickenEgg") : null;
            ItemDrop prefabDrop = eggPrefab != null ? eggPrefab.GetComponent<ItemDrop>() : null;
            if (prefabDrop == null || prefabDrop.m_itemData == null)
            {
                EggResult(sender, "Chicken eggs are unavailable in this session.");
                return;
            }

            long now = DateTime.UtcNow.Ticks;
            List<long> times;
            if (!m_chickenEggTimes.TryGetValue(account, out times))
            {
                // The table is capped at 4096 accounts, matching the parser's limit. When it is
                // full, expired accounts are pruned, and if it is still full the request is
                // ignored without a reply.
                if (m_chickenEggTimes.Count >= 4096)
                {
                    foreach (string stale in m_chickenEggTimes.Keys.ToArray())
                    {
                        PruneChickenEggTimes(m_chickenEggTimes[stale], now);
                        if (m_chickenEggTimes[stale].Count == 0) m_chickenEggTimes.Remove(stale);
                    }
                    if (m_chickenEggTimes.Count >= 4096) return;
                }
                times = new List<long>();
                m_chickenEggTimes.Add(account, times);
            }

            if (!ReserveChickenEgg(times, now))
            {
                // Wait time is the oldest timestamp plus the window, minus now, in ticks, divided
                // by 10,000,000 ticks per second, rounded up and clamped to 1 to 600. For example,
                // 125.3 seconds left becomes 126, shown as "2m 6s".
                int seconds = (int)Math.Min(600, Math.Max(1, Math.Ceiling((times.Min() + ChickenEggWindow - now) / 10000000.0)));
                EggResult(sender, "Egg limit reached (3 per 10 minutes). Next egg in " + (seconds / 60) + "m " + (seconds % 60) + "s.");
                return;
            }

            ItemDrop drop = null;
            try
            {
                // The reservation is saved before the egg exists, so a save failure leads to the
                // rollback below and no item is dropped.
                SaveEggQuotas(now);
                ItemDrop.ItemData data = prefabDrop.m_itemData.Clone();
                data.m_dropPrefab = eggPrefab;
                data.m_stack = 1;
                data.m_equipped = false;
                drop = ItemDrop.DropItem(data, 1, position, Quaternion.identity);
                ZNetView dropView = drop != null ? drop.GetComponent<ZNetView>() : null;
                if (dropView == null || !dropView.IsValid()) throw new InvalidOperationException("Egg pickup was not created.");
                EggResult(sender, "Cluck! Egg laid (" + times.Count + "/3 in the last 10 minutes).");
            }
            catch (Exception ex)
            {
                // A drop already on the network is destroyed through ZNetScene, and otherwise the
                // local object is destroyed.
                if (drop != null)
                {
                    ZNetView dropView = drop.GetComponent<ZNetView>();
                    if (dropView != null && dropView.IsValid()) ZNetScene.instance.Destroy(drop.gameObject);
                    else Destroy(drop.gameObject);
                }
                // Removes the timestamp ReserveChickenEgg appended, which is the last element, and
                // tries to save the rolled-back quota.
                times.RemoveAt(times.Count - 1);
                try { SaveEggQuotas(now); }
                catch (Exception saveEx) { Log.LogWarning("Egg quota rollback could not be saved: " + saveEx.Message); }
                Log.LogWarning("Chicken egg drop failed: " + ex.Message);
                EggResult(sender, "Could not lay an egg; try again later.");
            }
        }

        private void ResetChickenEggs()
        {
            m_chickenEggTimes.Clear();
            m_chickenEggAttempts.Clear();
            m_chickenEggStorageReady = false;
            m_nextChickenEggRequest = 0f;
        }
    }
}
