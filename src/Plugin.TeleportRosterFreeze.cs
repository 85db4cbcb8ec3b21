/*
 * Admin features that run through server-side RPC handlers: teleporting one online player to
 * another, keeping a persisted roster of known players, banning offline players, and freezing
 * characters. Teleport and freeze use the same three-step round trip. The server validates a
 * request and records a pending entry. The client that owns the character applies the change and
 * reports back. The server matches the reply to the entry and tells the requesting admin. The
 * roster lives in m_knownPlayers. The server saves it to disk with host addresses and sends it to
 * admin clients with the hosts blanked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AdminManager {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// When bring is true the target is moved to the actor; otherwise the actor is moved to the
        /// target. Checks run in order: quarantine, server role, admin rights, valid ids, both
        /// characters located, neither profile frozen. Any failure replies to the sender and stops.
        /// </summary>
        private static void RPC_Teleport(long sender, long target, bool bring) {
            if (DenyQuarantined(sender)) return;
            try {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_instance) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied: only admins can teleport players.", true); return; }
            long actor = PlayerIdOfPeer(sender);
            // A zero actor means the sender's peer has no resolved player id; targeting yourself
            // is also refused.
            if (target == actor || target == 0 || actor == 0) { Reply(sender, "Select another online player.", true); return; }
            Vector3 actorPosition; Quaternion actorRotation; Vector3 targetPosition; Quaternion targetRotation;
            if (!TryPlayerLocation(actor, out actorPosition, out actorRotation) ||
                !TryPlayerLocation(target, out targetPosition, out targetRotation)) {
                Reply(sender, "Both players must be online with their characters loaded.", true); return;
            }
            if (m_instance.ServerProfileFrozen(actor) || m_instance.ServerProfileFrozen(target)) {
                Reply(sender, "Unfreeze the player before teleporting.", true); return;
            }
            long movedPlayer = bring ? target : actor;
            Vector3 destination = bring ? actorPosition : targetPosition;
            Quaternion facing = bring ? actorRotation : targetRotation;
            // The destination is offset in the anchor player's local frame: 2 m to their right and
            // 1 m up. With an identity rotation, an anchor at (10,0,5) gives a destination of
            // (12,1,5).
            destination += facing * new Vector3(2f, 1f, 0f);
            string description = bring ? "Bring player" : "Teleport to player";
            // If the player being moved is this server's own local character, it teleports
            // directly without an RPC, and a false return from TeleportTo is reported as failure.
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == movedPlayer) {
                bool localStarted = Player.m_localPlayer.TeleportTo(destination, facing, true);
            Reply(sender, localStarted ? description + " started." : "Teleport unavailable while already teleporting or attached.", !localStarted);
                return;
            }
            long peer = 0;
            // Finds the connection of the moved player by matching player ids; the first match
            // wins.
            foreach (ZNetPeer candidate in ZNet.instance.GetPeers()) if (PeerPlayerId(candidate) == movedPlayer) { peer = candidate.m_uid; break; }
            if (peer == 0) { Reply(sender, "The player disconnected.", true); return; }
            // Only one teleport may be pending per peer. Another request is refused until the
            // result arrives or UpdateFeatures expires the entry.
            if (m_instance.m_pendingTeleports.Values.Any(pending => pending.Peer == peer)) { Reply(sender, "A teleport is already pending for this player.", true); return; }
            // The id is echoed back by the client so RPC_TeleportResult can find this entry.
            int id = ++m_instance.m_nextTeleport;
            // The entry expires after 20 s of unscaled time, so the game's time scale does not
            // stretch the wait.
            m_instance.m_pendingTeleports[id] = new PendingTeleport { Requester = sender, Peer = peer, Description = description, Expires = Time.unscaledTime + 20f };
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "AdminManager_TeleportApply", id, destination, facing);
            Reply(sender, description + " sent; waiting for the player's client.", false);
            } catch (Exception error) {
                Log.LogWarning("Teleport request failed: " + error);
                Reply(sender, "Teleport failed; check the server log.", true);
            }
        }
        /// <summary>
        /// Runs on the moved player's client and accepts only messages from the server. It always
        /// sends a result with the same id, even when TeleportTo throws (accepted stays false), so
        /// the server can clear its pending entry right away instead of waiting for expiry.
        /// </summary>
        private static void RPC_TeleportApply(long sender, int id, Vector3 pos, Quaternion rot) {
            if (!IsServerMessage(sender)) return;
            bool accepted = false;
            try { accepted = Player.m_localPlayer && Player.m_localPlayer.TeleportTo(pos, rot, true); }
            catch (Exception error) { Log.LogWarning("Teleport failed: " + error); }
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_TeleportResult", id, accepted);
            Feedback(accepted ? "Admin teleport started." : "Admin teleport could not start.", !accepted);
        }
        /// <summary>
        /// The reply must match a pending id and come from the peer recorded for it, so another
        /// peer cannot complete someone else's request. Ids that are unknown or already expired are
        /// ignored silently.
        /// </summary>
        private static void RPC_TeleportResult(long sender, int id, bool accepted) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_instance) return;
            PendingTeleport pending;
            if (!m_instance.m_pendingTeleports.TryGetValue(id, out pending) || pending.Peer != sender) return;
            m_instance.m_pendingTeleports.Remove(id);
            Reply(pending.Requester, accepted ? pending.Description + " started." : "The player's client could not start the teleport.", !accepted);
        }

        /// <summary>
        /// Runs every frame. On the server it does roster scans every 5 s, roster saves every 60 s
        /// and teleport expiry. On a client with the window open, an admin re-requests the roster
        /// every 10 s.
        /// </summary>
        private void UpdateFeatures(bool server) {
            UpdateResources(server); UpdateWorldSettings(server); UpdateQuarantine(server); UpdateInvisibility(server); UpdateModeration();
            if (server) {
                // Until permissions are loaded the server skips roster and teleport bookkeeping;
                // SaveRoster also refuses to write before then, so an early save cannot overwrite
                // the file with a partial roster.
                if (!m_permsLoaded) return;
                UpdateInventoryRequests();
                if (Time.unscaledTime >= m_nextRosterScan) { m_nextRosterScan = Time.unscaledTime + 5f; RememberOnlinePlayers(); }
                if (Time.unscaledTime >= m_nextRosterSave) { m_nextRosterSave = Time.unscaledTime + 60f; SaveRoster(); }
                // The keys are copied first because entries are removed while iterating, which
                // would invalidate a live dictionary enumerator.
                foreach (int id in new List<int>(m_pendingTeleports.Keys)) {
                    PendingTeleport pending = m_pendingTeleports[id];
                    if (Time.unscaledTime >= pending.Expires) { m_pendingTeleports.Remove(id); Reply(pending.Requester, "No teleport response; check that the player has the same mod version.", true); }
                }
            } else if (m_show && IsLocalAdmin() && Time.unscaledTime >= m_nextRosterRequest) {
                m_nextRosterRequest = Time.unscaledTime + 10f;
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_GetRoster");
            }
        }
        /// <summary>
        /// Inserts or updates a roster entry. It saves at once only when the entry is new or its
        /// name or host changed; a LastSeen-only update waits for the 60 s periodic save.
        /// </summary>
        private void Remember(long id, string name, string host) {
            if (id == 0) return;
            // For a new id, TryGetValue leaves known null and changed starts true.
            bool changed = !m_knownPlayers.TryGetValue(id, out KnownPlayer known);
            if (known == null) { known = new KnownPlayer { Id = id }; m_knownPlayers[id] = known; }
            if (!string.IsNullOrWhiteSpace(name)) { changed |= known.Name != name; known.Name = name; }
            else if (string.IsNullOrWhiteSpace(known.Name)) known.Name = "Player " + id;
            changed |= !string.IsNullOrEmpty(host) && known.Host != host;
            // An empty host never overwrites a recorded one, so the offline ban can still use the
            // last known address.
            if (!string.IsNullOrEmpty(host)) known.Host = host;
            known.LastSeen = DateTime.UtcNow.Ticks;
            if (changed) SaveRoster();
        }

        private void RememberOnlinePlayers() {
            // The server's own local character has no socket, so it is recorded with an empty host
            // and keeps any host it already has.
            if (Player.m_localPlayer) Remember(Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName(), "");
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) Remember(PeerPlayerId(peer), peer.m_playerName, peer.m_socket != null ? peer.m_socket.GetHostName() : "");
        }

        /// <summary>
        /// Names and hosts are Base64-encoded so a '|' or newline inside them cannot break the row
        /// format. Encode maps null to an empty string.
        /// </summary>
        private static string Encode(string value) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? "")); }
        private static string Decode(string value) { return Encoding.UTF8.GetString(Convert.FromBase64String(value)); }
        /// <summary>
        /// Each row is id|name|host|lastSeenTicks|online. With privateData (disk) the host is
        /// included and online is always "0". Without it (sent to admin clients) the host is
        /// blanked and the online flag is computed live.
        /// </summary>
        private string SerializeRoster(bool privateData) {
            List<string> rows = new List<string>();
            foreach (KnownPlayer p in m_knownPlayers.Values)
                rows.Add(p.Id.ToString(CultureInfo.InvariantCulture) + "|" + Encode(p.Name) + "|" + Encode(privateData ? p.Host : "") + "|" + p.LastSeen.ToString(CultureInfo.InvariantCulture) + "|" + (!privateData && IsOnline(p.Id) ? "1" : "0"));
            return string.Join("\n", rows.ToArray());
        }
        /// <summary>
        /// Rows with 4 or 5 fields are accepted, and online is read only when the fifth field
        /// exists. A row is skipped if its id is missing or zero, its ticks fall outside the
        /// DateTime range (DrawOfflineTab builds a DateTime from them), or it has bad Base64
        /// (FormatException). The live roster is replaced only after the whole text is parsed.
        /// Empty input yields one single-field row, which is skipped, so the roster ends up empty.
        /// </summary>
        private void ParseRoster(string data) {
            Dictionary<long, KnownPlayer> parsed = new Dictionary<long, KnownPlayer>();
            foreach (string row in data.Split('\n')) {
                string[] f = row.Split('|');
                if (f.Length != 4 && f.Length != 5 || !long.TryParse(f[0], out long id) || id == 0 || !long.TryParse(f[3], out long last) || last < DateTime.MinValue.Ticks || last > DateTime.MaxValue.Ticks) continue;
                try { parsed[id] = new KnownPlayer { Id = id, Name = Decode(f[1]), Host = Decode(f[2]), LastSeen = last, Online = f.Length == 5 && f[4] == "1" }; } catch (FormatException) { }
            }
            m_knownPlayers.Clear();
            foreach (KeyValuePair<long, KnownPlayer> kv in parsed) m_knownPlayers[kv.Key] = kv.Value;
        }
        /// <summary>
        /// After loading the file, every id in the permission table or the admin list that the file
        /// lacks gets a placeholder entry. These ids then appear in the offline tab, with LastSeen
        /// 0 shown as "not recorded yet".
        /// </summary>
        private void LoadRoster() {
            m_knownPlayers.Clear();
            try { string p = DataPath("players"); if (p != null && File.Exists(p)) ParseRoster(File.ReadAllText(p)); }
            catch (Exception e) { Log.LogWarning("Load player history failed: " + e); }
            foreach (long id in new HashSet<long>(m_permPlayers.Keys).Concat(m_admins)) {
                if (id != 0 && !m_knownPlayers.ContainsKey(id))
                    m_knownPlayers[id] = new KnownPlayer { Id = id, Name = "Player " + id, Host = "", LastSeen = 0 };
            }
        }
        /// <summary>
        /// The roster is written to a .tmp file and then swapped in with File.Replace, which keeps
        /// the old file as .bak. An interrupted write therefore leaves the previous roster intact.
        /// The first save uses File.Move because Replace needs an existing destination.
        /// </summary>
        private void SaveRoster() {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_permsLoaded) return;
            try {
                string p = DataPath("players"); if (p == null) return;
                string tmp = p + ".tmp";
                File.WriteAllText(tmp, SerializeRoster(true));
                if (File.Exists(p)) File.Replace(tmp, p, p + ".bak"); else File.Move(tmp, p);
            } catch (Exception e) { Log.LogWarning("Save player history failed: " + e); }
        }
        /// <summary>
        /// Admin-only; the reply carries the public form of the roster, with hosts blanked.
        /// </summary>
        private static void RPC_GetRoster(long sender) {
            if (DenyQuarantined(sender)) return;
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_instance || !IsAdminSender(sender)) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AdminManager_Roster", m_instance.SerializeRoster(false));
        }
        /// <summary>
        /// Clients replace their cached roster with the server's copy, accepting it only from the
        /// server.
        /// </summary>
        private static void RPC_Roster(long sender, string data) { if (IsServerMessage(sender) && m_instance) m_instance.ParseRoster(data); }

        /// <summary>
        /// A character loaded nearby counts as online. On clients the result otherwise comes from
        /// the Online flag in the server's last roster. On the server it is checked against the
        /// connected peers.
        /// </summary>
        private bool IsOnline(long id) {
            if (FindPlayerById(id)) return true;
            if (!ZNet.instance) return false;
            if (!ZNet.instance.IsServer()) return m_knownPlayers.TryGetValue(id, out KnownPlayer cached) && cached.Online;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (PeerPlayerId(peer) == id) return true;
            return false;
        }
        /// <summary>
        /// Immediate-mode GUI, rebuilt every frame. It lists known players who are not online,
        /// sorted by name ignoring case. A non-empty search matches a name substring ignoring case,
        /// or a substring of the numeric id.
        /// </summary>
        private void DrawOfflineTab() {
            GUILayout.Label("Previously connected players", m_centerLabel);
            GUILayout.Label("Manage saved permissions and admin access while players are offline.", m_centerLabel);
            m_rosterSearch = GUILayout.TextField(m_rosterSearch, GUILayout.Height(28f));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The column is 520 px wide, or the window width minus 64 when the window is narrower.
            GUILayout.BeginVertical(GUILayout.Width(Math.Min(520f, m_window.width - 64f)));
            m_rosterScroll = GUILayout.BeginScrollView(m_rosterScroll, GUILayout.Height(160f));
            List<KnownPlayer> rows = new List<KnownPlayer>(m_knownPlayers.Values);
            rows.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            int visible = 0;
            foreach (KnownPlayer p in rows) {
                if (IsOnline(p.Id)) continue;
                if (!string.IsNullOrEmpty(m_rosterSearch) &&
                    (p.Name ?? "").IndexOf(m_rosterSearch, StringComparison.OrdinalIgnoreCase) < 0 &&
                    !p.Id.ToString().Contains(m_rosterSearch)) continue;
                visible++;
                if (GUILayout.Button(p.Name, p.Id == m_offlineSelection ? m_tabActive : m_buttonStyle, GUILayout.Height(30f)))
                    m_offlineSelection = p.Id;
            }
            if (visible == 0) GUILayout.Label("No offline players recorded yet.");
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(12f);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(Math.Min(520f, m_window.width - 64f)));
            // The selection is rechecked because a selected player may have come online since it
            // was picked; their details are then hidden.
            if (m_knownPlayers.TryGetValue(m_offlineSelection, out KnownPlayer selected) && !IsOnline(selected.Id)) {
                GUILayout.Label(selected.Name, m_centerLabel);
                GUILayout.Label("Player ID: " + selected.Id, m_centerLabel);
                GUILayout.Label("Inventory unavailable while offline.", m_centerLabel);
                // LastSeen 0 marks a placeholder from LoadRoster that was never seen connected.
                GUILayout.Label("Last seen: " + (selected.LastSeen > 0 ? new DateTime(selected.LastSeen, DateTimeKind.Utc).ToLocalTime().ToString("g") : "not recorded yet"), m_centerLabel);
                if (GUILayout.Button(IsModAdmin(selected.Id) ? "Remove mod Admin" : "Grant mod Admin", m_buttonStyle, GUILayout.Height(30f))) ToggleAdmin(selected.Id);
                DrawQuarantineProfileTools(selected.Id, false);
                if (GUILayout.Button("Ban this player", m_buttonStyle, GUILayout.Height(30f))) SendFeature("AdminManager_OfflineBan", selected.Id);
            } else GUILayout.Label("Select an offline player.", m_centerLabel);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // The permission grid is drawn after the centered column, at full width, under the
            // same selection check.
            if (m_knownPlayers.TryGetValue(m_offlineSelection, out selected) && !IsOnline(selected.Id)) DrawPermGrid(selected.Id);
        }
        /// <summary>
        /// The ban address comes from the server's own roster, which holds hosts, not from the
        /// client. The server's own player, players without a recorded host, and players who are
        /// online are refused.
        /// </summary>
        private static void RPC_OfflineBan(long sender, long id) {
            if (DenyQuarantined(sender)) return;
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_instance) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied.", true); return; }
            if (id == HostPlayerId() || !m_instance.m_knownPlayers.TryGetValue(id, out KnownPlayer target) || string.IsNullOrEmpty(target.Host)) {
                Reply(sender, "No saved account address is available for this player.", true); return;
            }
            if (m_instance.IsOnline(id)) { Reply(sender, "Player is online; use the Players tab.", true); return; }
            // The display name is recorded against the address before banning. The name map is
            // then saved and the requester's ban list refreshed.
            try { m_banNames[target.Host] = target.Name; ZNet.instance.Ban(target.Host); SaveBanNames(); SendBansTo(sender); Reply(sender, "Banned " + target.Name + " using their last recorded account.", false); }
            catch (Exception e) { Log.LogWarning("Offline ban failed: " + e); Reply(sender, "Ban failed; check the server log.", true); }
        }

        /// <summary>
        /// These are the four freeze RPCs. Request and player-request are handled by the server,
        /// apply by the owning client, and result by the server again.
        /// </summary>
        private void RegisterFreeze() {
            ZRoutedRpc.instance.Register<ZDOID, bool>("AdminManager_FreezeRequest", RPC_FreezeRequest);
            ZRoutedRpc.instance.Register<long, bool>("AdminManager_FreezePlayerRequest", RPC_FreezePlayerRequest);
            ZRoutedRpc.instance.Register<ZDOID, bool>("AdminManager_FreezeApply", RPC_FreezeApply);
            ZRoutedRpc.instance.Register<ZDOID, bool, bool>("AdminManager_FreezeResult", RPC_FreezeResult);
        }
        /// <summary>
        /// The postfixes force the Player, Character and PlayerController input methods to return
        /// false for frozen characters. The prefix on Humanoid.StartAttack(Character, bool) skips
        /// the original and returns false.
        /// </summary>
        private void ApplyFreezePatches() {
            PatchMethod(typeof(Player), "FixedUpdate", "FreezeFixedPostfix", false);
            PatchMethod(typeof(Player), "TakeInput", "FreezeInputPostfix", false);
            PatchMethod(typeof(Character), "TakeInput", "FreezeCharacterInputPostfix", false);
            PatchMethod(typeof(PlayerController), "TakeInput", "FreezeControllerInputPostfix", false);
            var start = AccessTools.Method(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) });
            m_harmony.Patch(start, prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), "FreezeAttackPrefix")));
        }
        /// <summary>
        /// Only freezes held by this process in m_ownedFreezes count. These are keyed by the
        /// character's ZDOID and exist only on the client that owns the character.
        /// </summary>
        private static bool FrozenCharacter(Player player) { return player && m_instance != null && m_instance.m_ownedFreezes.ContainsKey(player.GetZDOID()); }
        private static void FreezeInputPostfix(Player __instance, ref bool __result) { if (FrozenCharacter(__instance)) __result = false; }
        private static void FreezeCharacterInputPostfix(Character __instance, ref bool __result) {
            if (__instance is Player player && FrozenCharacter(player)) __result = false;
        }
        /// <summary>
        /// Calls with look set are left unchanged, so only non-look input is blocked for a frozen
        /// character.
        /// </summary>
        private static void FreezeControllerInputPostfix(PlayerController __instance, bool look, ref bool __result) {
            if (!look && FrozenCharacter(__instance.GetComponent<Player>())) __result = false;
        }
        /// <summary>
        /// Returning false from a Harmony prefix skips StartAttack, and __result false reports that
        /// no attack started.
        /// </summary>
        private static bool FreezeAttackPrefix(Humanoid __instance, ref bool __result) {
            if (__instance is Player player && FrozenCharacter(player)) { __result = false; return false; }
            return true;
        }
        /// <summary>
        /// Every physics step re-applies FreezeAll, zeroes velocity on non-kinematic bodies, and
        /// writes back the pose captured at freeze time. If this process no longer owns the
        /// character's network view, the freeze is dropped and the original constraints are
        /// restored.
        /// </summary>
        private static void FreezeFixedPostfix(Player __instance) {
            if (m_instance == null || !m_instance.m_ownedFreezes.TryGetValue(__instance.GetZDOID(), out OwnedFreeze freeze)) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) { m_instance.RemoveOwnedFreeze(__instance.GetZDOID()); return; }
            if (freeze.Body) {
                freeze.Body.constraints = RigidbodyConstraints.FreezeAll;
                if (!freeze.Body.isKinematic) { freeze.Body.linearVelocity = Vector3.zero; freeze.Body.angularVelocity = Vector3.zero; }
                freeze.Body.position = freeze.Position; freeze.Body.rotation = freeze.Rotation;
            }
            __instance.transform.SetPositionAndRotation(freeze.Position, freeze.Rotation);
        }
        /// <summary>
        /// Only the owner of the character's network view can freeze it; the call returns false
        /// when it is not the owner or no Rigidbody is found. It captures the body's original
        /// constraints and the current pose. Freezing an already-frozen character returns true and
        /// keeps the first captured pose. Unfreezing always returns true.
        /// </summary>
        private bool SetOwnedFreeze(ZDOID character, bool frozen) {
            if (!frozen) { RemoveOwnedFreeze(character); return true; }
            if (m_ownedFreezes.ContainsKey(character)) return true;
            Player player = FindInventoryCharacter(character);
            ZNetView view = player ? player.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (!body) return false;
            m_ownedFreezes[character] = new OwnedFreeze { Player = player, Body = body, Constraints = body.constraints, Position = player.transform.position, Rotation = player.transform.rotation };
            body.constraints = RigidbodyConstraints.FreezeAll;
            if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            if (player == Player.m_localPlayer) Feedback("An admin froze your character.", true);
            return true;
        }
        /// <summary>
        /// Restores the constraints saved by SetOwnedFreeze. It does nothing when the character is
        /// not frozen here.
        /// </summary>
        private void RemoveOwnedFreeze(ZDOID character) {
            OwnedFreeze freeze;
            if (!m_ownedFreezes.TryGetValue(character, out freeze)) return;
            if (freeze.Body) freeze.Body.constraints = freeze.Constraints;
            m_ownedFreezes.Remove(character);
            if (freeze.Player == Player.m_localPlayer) Feedback("Your character is unfrozen.", false);
        }
        /// <summary>
        /// The server's own local character cannot be frozen. The target must be loaded locally, or
        /// its ZDO prefab must carry a Player component. The owner of its ZDO must be the server
        /// itself or a connected peer.
        /// </summary>
        private static void RPC_FreezeRequest(long sender, ZDOID character, bool frozen) {
            if (DenyQuarantined(sender)) return;
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_instance) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied: freeze is admin-only.", true); return; }
            if (Player.m_localPlayer && character == Player.m_localPlayer.GetZDOID()) { Reply(sender, "The host is protected from freeze.", true); return; }
            ZDO zdo = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
            Player player = FindInventoryCharacter(character);
            GameObject prefab = zdo != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (zdo == null || (!player && (!prefab || !prefab.GetComponent<Player>()))) { Reply(sender, "Character is not available.", true); return; }
            long owner = zdo.GetOwner();
            if (owner != ServerPeerId() && ZNet.instance.GetPeer(owner) == null) { Reply(sender, "Character owner disconnected.", true); return; }
            // The request replaces any earlier one for the same character, so only the latest
            // request's owner and frozen flag can match a reply.
            m_instance.m_serverFreezes[character] = new FreezeRequest { Owner = owner, Requester = sender, Frozen = frozen, Expires = Time.unscaledTime + 20f };
            Log.LogInfo("Admin freeze: actor=" + sender + " character=" + character + " frozen=" + frozen);
            m_instance.DispatchFreeze(character, owner, frozen);
        }
        private void DispatchFreeze(ZDOID character, long owner, bool frozen) {
            // When the server owns the character, it applies the freeze locally. It then calls the
            // result handler directly with its own peer id as sender, so the owner check there
            // passes.
            if (owner == ServerPeerId()) RPC_FreezeResult(owner, character, frozen, SetOwnedFreeze(character, frozen));
            else ZRoutedRpc.instance.InvokeRoutedRPC(owner, "AdminManager_FreezeApply", character, frozen);
        }
        /// <summary>
        /// Runs on the owning client and always reports back, including failure when ownership has
        /// moved.
        /// </summary>
        private static void RPC_FreezeApply(long sender, ZDOID character, bool frozen) {
            if (!IsServerMessage(sender) || !m_instance) return;
            bool success = m_instance.SetOwnedFreeze(character, frozen);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_FreezeResult", character, frozen, success);
        }
        /// <summary>
        /// A result counts only if it comes from the recorded owner and its frozen flag matches, so
        /// a late reply to an earlier opposite request is ignored. A successful freeze stays
        /// recorded as Confirmed; an unfreeze or a failure removes the entry.
        /// </summary>
        private static void RPC_FreezeResult(long sender, ZDOID character, bool frozen, bool success) {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !m_instance || !m_instance.m_serverFreezes.TryGetValue(character, out FreezeRequest request) || request.Owner != sender || request.Frozen != frozen) return;
            if (!success || !frozen) m_instance.m_serverFreezes.Remove(character);
            else request.Confirmed = true;
            Reply(request.Requester, success ? (frozen ? "Player frozen." : "Player unfrozen.") : "Freeze action unavailable; check that the owner has the same mod version.", !success);
        }
        /// <summary>
        /// On a listen server the request handler is called in-process, using the server's own peer
        /// id as sender.
        /// </summary>
        private void SendFreeze(Player player, bool frozen) {
            if (!ZNet.instance || !player) return;
            Feedback(frozen ? "Requesting freeze..." : "Requesting unfreeze...", false);
            if (ZNet.instance.IsServer()) RPC_FreezeRequest(ServerPeerId(), player.GetZDOID(), frozen);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_FreezeRequest", player.GetZDOID(), frozen);
        }
        /// <summary>
        /// Resolves a player id to the connected peer's character id and forwards it to
        /// RPC_FreezeRequest. Profile 0 never matches.
        /// </summary>
        private static void RPC_FreezePlayerRequest(long sender, long profile, bool frozen) {
            if (DenyQuarantined(sender)) return;
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied: freeze is admin-only.", true); return; }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) {
                if (profile != 0 && PeerPlayerId(peer) == profile) { RPC_FreezeRequest(sender, peer.m_characterID, frozen); return; }
            }
            Reply(sender, "Player is no longer connected.", true);
        }
        /// <summary>
        /// others is false for the host's own profile and is passed to both the Freeze and Unfreeze
        /// actions. The group width is at least 200 px.
        /// </summary>
        private void DrawDistantFreezeTools(long profile) {
            bool others = profile != HostPlayerId();
            DrawActionGroup("Freeze", Math.Max(200f, m_window.width - 100f),
                new PlayerPanelAction("Freeze", () => SendFreezeProfile(profile, true), others, false, "freeze"),
                new PlayerPanelAction("Unfreeze", () => SendFreezeProfile(profile, false), others, false, "unfreeze"));
            DrawQuarantineProfileTools(profile, true);
        }
    }
}
