/*
 * Keeps each world's admin rights and permission grants on the server and copies them to clients.
 * A request is routed to the server, which checks the sender, changes the shared static sets
 * (m_admins, m_permGlobal, m_permPlayers), writes them to a per-world text file and sends the
 * serialized set to every peer. The host calls the same handlers directly, passing its own peer
 * id. Clients replace their whole copy in RPC_Perms and learn the host's player id from the H
 * record there. The same request, check and apply path carries ban listing and unbanning,
 * world-wide console commands and per-player abilities; for abilities the server passes the change
 * on to the client that owns the target character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AdminManager.Patches;
using BepInEx;
using UnityEngine;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// A client cannot see the host's character, so it keeps the id the server last sent with
        /// the permissions.
        /// </summary>
        private static long m_hostPlayerId;

        // ── Identity and rights ────────────────────────────────────────────
        private static long PeerPlayerId(ZNetPeer peer)
        {
            // The player id lives on the character's ZDO; a peer without a character has none yet.
            if (peer == null || ZDOMan.instance == null) return 0L;
            // A character ZDO that is not in the local ZDO set gives null here, and the chain
            // falls back to 0, the same "unknown" value a missing peer or world gives.
            return ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong("playerID", 0L) ?? 0L;
        }

        /// <summary>
        /// Maps a routed-RPC sender to a player id for the grant checks of non-admins. It returns 0
        /// before a world is up or before the peer has a character, and HasPerm refuses id 0, so
        /// such a sender gets no grant.
        /// </summary>
        private static long PlayerIdOfPeer(long sender)
        {
            // The host has no ZNetPeer for itself, so its own id comes from its character.
            if (sender == ServerPeerId()) return HostPlayerId();
            return ZNet.instance != null ? PeerPlayerId(ZNet.instance.GetPeer(sender)) : 0L;
        }

        /// <summary>
        /// On the server this reads the local character, so it is 0 until the host's player has
        /// spawned. On a client it is the id from the last H record that RPC_Perms parsed.
        /// </summary>
        private static long HostPlayerId()
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            return m_hostPlayerId;
        }

        /// <summary>
        /// The game's admin list is matched by the socket's host name, not by player id, so this
        /// right holds even before the peer has a character.
        /// </summary>
        private static bool IsHostOrServerAdmin(long sender)
        {
            // World admin: the host itself or an account on the game's own admin list.
            if (ZNet.instance == null) return false;
            if (sender == ServerPeerId()) return true;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            return peer != null && peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
        }

        private static bool IsAdminSender(long sender)
        {
            // A quarantined account loses every admin right; PeerQuarantined never matches the
            // host itself.
            if (ZNet.instance == null || (m_instance != null && m_instance.PeerQuarantined(sender))) return false;
            // Mod admins are keyed by player id. A peer whose character is not known yet (id 0)
            // can pass only as the host or as a game admin.
            return IsHostOrServerAdmin(sender) || IsModAdmin(PeerPlayerId(ZNet.instance.GetPeer(sender)));
        }

        private static bool IsModAdmin(long pid) { return pid != 0L && m_admins.Contains(pid); }
        /// <summary>
        /// Only true entries are ever stored, and a missing key counts as not granted.
        /// </summary>
        private static bool GlobalPerm(string perm) { return m_permGlobal.TryGetValue(perm, out bool allowed) && allowed; }
        private static bool PlayerPerm(long pid, string perm) { return m_permPlayers.TryGetValue(pid, out HashSet<string> perms) && perms.Contains(perm); }
        // Id 0 means "not known yet", so it never inherits the global grants.
        private static bool HasPerm(long pid, string perm) { return pid != 0L && (GlobalPerm(perm) || PlayerPerm(pid, perm)); }

        /// <summary>
        /// Decides from this machine's last synced copy of the sets. The server-side handlers check
        /// again with the sender's own id.
        /// </summary>
        private bool CanUse(string perm)
        {
            if (IsLocalAdmin()) return true;
            return !LocalQuarantined && HasPerm(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L, perm);
        }

        // ── Permission changes ─────────────────────────────────────────────
        private void ToggleAdmin(long pid)
        {
            try
            {
                if (ZNet.instance == null) return;
                // The wanted state, not a flip, is sent, and it is taken from the local copy of
                // the admin list.
                bool admin = !IsModAdmin(pid);
                // The host runs the handler in place with its own peer id. A client routes the
                // request to the server.
                if (ZNet.instance.IsServer()) RPC_SetAdmin(ServerPeerId(), pid, admin);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_SetAdmin", pid, admin);
            }
            catch (Exception e) { Log.LogWarning("ToggleAdmin failed: " + e.Message); }
        }

        private void TogglePerm(long? pid, string perm)
        {
            try
            {
                if (ZNet.instance == null) return;
                // The flipped value is sent, not a toggle, so a repeated click cannot undo itself
                // on the server.
                string scope = pid.HasValue ? "player" : "global";
                // A null pid means the global scope and is sent as id 0, the only id RPC_SetPerm
                // accepts for "global".
                long id = pid ?? 0L;
                bool allowed = !(pid.HasValue ? PlayerPerm(id, perm) : GlobalPerm(perm));
                if (ZNet.instance.IsServer()) RPC_SetPerm(ServerPeerId(), scope, id, perm, allowed);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_SetPerm", scope, id, perm, allowed);
            }
            catch (Exception e) { Log.LogWarning("TogglePerm failed: " + e.Message); }
        }

        private static void RPC_SetAdmin(long sender, long pid, bool admin)
        {
            if (DenyQuarantined(sender)) return;
            // Only the server holds the sets that are saved and broadcast, so on a client the call
            // is dropped without a reply.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied.", true); return; }
            if (pid == 0L) { Reply(sender, "Select a player.", true); return; }
            // Nobody can change the host's mod-admin state. The host's rights come from
            // IsHostOrServerAdmin in any case.
            if (pid == HostPlayerId()) { Reply(sender, "The host is protected.", true); return; }
            // Add and Remove on a set do nothing when the state is already there, so the same
            // request sent twice leaves one entry.
            if (admin) m_admins.Add(pid); else m_admins.Remove(pid);
            // The save comes before the broadcast. SaveDataFile writes nothing until the world's
            // files were loaded, but the broadcast still goes out.
            SavePerms();
            BroadcastPerms();
            Reply(sender, admin ? "Mod admin granted." : "Mod admin removed.", false);
        }

        private static void RPC_SetPerm(long sender, string scope, long pid, string perm, bool allowed)
        {
            if (DenyQuarantined(sender)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied.", true); return; }
            bool global = scope == "global";
            // Example: ("global", 0) and ("player", 7) pass. ("global", 7), ("player", 0) and any
            // other scope, such as "team" with id 7, fail. An unknown perm key fails in every
            // scope.
            if (!PermKeys.Contains(perm) || (global ? pid != 0L : scope != "player" || pid == 0L))
            { Reply(sender, "Invalid permission change.", true); return; }
            if (global)
            {
                // Only grants are stored, so the counts shown in the window are real grants.
                if (allowed) m_permGlobal[perm] = true; else m_permGlobal.Remove(perm);
            }
            else
            {
                if (!m_permPlayers.TryGetValue(pid, out HashSet<string> perms)) m_permPlayers[pid] = perms = new HashSet<string>();
                if (allowed) perms.Add(perm); else perms.Remove(perm);
                // An emptied set is dropped, so each key in m_permPlayers has at least one grant.
                if (perms.Count == 0) m_permPlayers.Remove(pid);
            }
            SavePerms();
            BroadcastPerms();
            // perm was checked against PermKeys above before it indexes PermLabels.
            Reply(sender, PermLabels[perm] + (allowed ? " allowed" : " revoked") + (global ? " for every player." : " for this player."), false);
        }

        // ── Per-world storage ──────────────────────────────────────────────
        private static string WorldKey()
        {
            var world = ZNet.World;
            if (world == null) return null;
            // The id keeps two worlds with the same name apart.
            string name = world.m_name ?? "";
            // Example: a world named "a/b" with id 42 gives "a_b_42". Which characters are invalid
            // depends on the platform.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            // Invariant culture keeps the id text free of the local number format, so the same
            // world always maps to the same folder.
            return name + "_" + world.m_uid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Creates the world's folder even when called for a read. It returns null before a world
        /// is known, and the callers then read nothing and write nothing.
        /// </summary>
        private static string DataPath(string name)
        {
            string key = WorldKey();
            if (key == null) return null;
            string folder = Path.Combine(Paths.ConfigPath, "AdminManager", key);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name + ".txt");
        }

        private static string ReadDataFile(string name)
        {
            string path = DataPath(name);
            return path != null && File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private static void SaveDataFile(string name, string text)
        {
            // Nothing is written before the world's files were read, so an early change cannot
            // overwrite them with a partial set.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !m_permsLoaded) return;
            string path = DataPath(name);
            if (path == null) return;
            // Written to a temp file and swapped in (keeping .bak), so a failed write leaves the
            // previous file intact.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text);
            // File.Replace needs an existing destination, so the first save moves the temp file
            // into place instead. Each later save keeps the previous file as .bak.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
        }

        /// <summary>
        /// Example: a global "god" grant, player 7 with "fly", admin 9 and host 3 give
        /// "G|god\nP|7|fly\nA|9\nH|3". The groups come in this order; order within a group follows
        /// the collections.
        /// </summary>
        private static string SerializePerms(bool withHost)
        {
            // Perm keys and ids carry no free text, so the records need no Base64.
            var rows = new List<string>();
            foreach (KeyValuePair<string, bool> perm in m_permGlobal) if (perm.Value) rows.Add("G|" + perm.Key);
            foreach (KeyValuePair<long, HashSet<string>> player in m_permPlayers)
                foreach (string perm in player.Value) rows.Add("P|" + player.Key.ToString(CultureInfo.InvariantCulture) + "|" + perm);
            foreach (long pid in m_admins) rows.Add("A|" + pid.ToString(CultureInfo.InvariantCulture));
            // Only the network copy carries H. SavePerms passes false, so the file never stores
            // the host id.
            if (withHost) rows.Add("H|" + HostPlayerId().ToString(CultureInfo.InvariantCulture));
            return string.Join("\n", rows.ToArray());
        }

        /// <summary>
        /// Replaces the permission sets with the records in data and returns the host id (0 when
        /// absent). A line that is not a well-formed record, or names an unknown perm, is skipped
        /// alone.
        /// </summary>
        private static long ParsePerms(string data)
        {
            // Clearing first makes the sets mirror data exactly, so an empty string leaves no
            // grants and no admins.
            m_permGlobal.Clear();
            m_permPlayers.Clear();
            m_admins.Clear();
            long host = 0L;
            foreach (string row in data.Split('\n'))
            {
                // Split always returns at least one field, so f[0] exists even for an empty row.
                // Trim removes a trailing '\r' from files with CRLF line ends.
                string[] f = row.Trim().Split('|');
                long pid = 0L;
                // Example: "A|0", "A|x" and "P|abc|god" fail here and are skipped; "G|god" does
                // not use this check.
                bool id = f.Length >= 2 && long.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out pid) && pid != 0L;
                if (f[0] == "G" && f.Length == 2 && PermKeys.Contains(f[1])) m_permGlobal[f[1]] = true;
                else if (f[0] == "P" && f.Length == 3 && id && PermKeys.Contains(f[2]))
                {
                    if (!m_permPlayers.TryGetValue(pid, out HashSet<string> perms)) m_permPlayers[pid] = perms = new HashSet<string>();
                    perms.Add(f[2]);
                }
                else if (f[0] == "A" && f.Length == 2 && id) m_admins.Add(pid);
                else if (f[0] == "H" && f.Length == 2 && id) host = pid;
            }
            return host;
        }

        private void LoadPerms()
        {
            // A missing or unreadable file starts the world with no grants and no mod admins.
            string data = "";
            try { data = ReadDataFile("perms") ?? ""; }
            catch (Exception e) { Log.LogWarning("Load permissions failed: " + e); }
            // The host id this returns is not used when loading from the file.
            ParsePerms(data);
        }

        private static void SavePerms()
        {
            try { SaveDataFile("perms", SerializePerms(false)); }
            catch (Exception e) { Log.LogWarning("Save permissions failed: " + e); }
        }

        private void LoadBanNames()
        {
            // Cleared before the read, so a world without a bans file keeps no names from an
            // earlier world.
            m_banNames.Clear();
            try
            {
                string data = ReadDataFile("bans");
                if (data == null) return;
                foreach (string row in data.Split('\n'))
                {
                    string[] f = row.Trim().Split('|');
                    // Names are stored encoded, so a '|' or a line break inside a name cannot
                    // split the row. Any row that does not have exactly two fields is skipped.
                    if (f.Length != 2) continue;
                    // A row that is not valid Base64 is dropped alone; the other names still load.
                    try { m_banNames[Decode(f[0])] = Decode(f[1]); } catch (FormatException) { }
                }
            }
            catch (Exception e) { Log.LogWarning("Load ban names failed: " + e); }
        }

        private static void SaveBanNames()
        {
            // Keys are ban accounts and values the display names shown with them in the ban list.
            try { SaveDataFile("bans", string.Join("\n", m_banNames.Select(entry => Encode(entry.Key) + "|" + Encode(entry.Value)).ToArray())); }
            catch (Exception e) { Log.LogWarning("Save ban names failed: " + e); }
        }

        // ── Permission sync ────────────────────────────────────────────────
        private static void BroadcastPerms()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            // Built once and sent to each peer by uid. Including the host id lets clients fill
            // m_hostPlayerId.
            string data = SerializePerms(true);
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "AdminManager_Perms", data);
        }

        /// <summary>
        /// Unlike the ban list, the permission set is fetched by any client. RPC_GetPerms checks
        /// only quarantine.
        /// </summary>
        private void RequestPerms()
        {
            // The host owns the data, so only a connected client asks.
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null || ServerPeerId() == 0L) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_GetPerms");
        }

        private static void RPC_GetPerms(long sender)
        {
            if (DenyQuarantined(sender)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // No rights check apart from quarantine, so any client receives every grant and the
            // admin list.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "AdminManager_Perms", SerializePerms(true));
        }

        private static void RPC_Perms(long sender, string data)
        {
            if (!IsServerMessage(sender)) return;
            // The perms the local player can use before the sets are replaced. When m_instance is
            // null, this stays null and the comparison is skipped.
            List<string> before = m_instance == null ? null : PermKeys.Where(m_instance.CanUse).ToList();
            // Replaces this client's whole copy, then keeps the H record as the host id. A
            // snapshot without H sets it to 0.
            m_hostPlayerId = ParsePerms(data);
            // Only a right the local player itself loses switches its cheat off at once; an update
            // that takes nothing from it (a poll, a change for someone else) leaves an ability an admin gave alone.
            if (before != null && before.Any(perm => !m_instance.CanUse(perm))) m_instance.EnforcePerms();
        }

        // ── Bans ───────────────────────────────────────────────────────────
        private void RequestBans()
        {
            try
            {
                if (ZNet.instance == null) return;
                // The host fills its own list through the handler. A client gets the list back
                // through RPC_Bans.
                if (ZNet.instance.IsServer()) RPC_GetBans(ServerPeerId());
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_GetBans");
            }
            catch (Exception e) { Log.LogWarning("RequestBans failed: " + e.Message); }
        }

        private static void RPC_GetBans(long sender)
        {
            if (DenyQuarantined(sender)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Ban lists go only to admins, unlike the permission set.
            if (!IsAdminSender(sender)) { Reply(sender, "Permission denied.", true); return; }
            SendBansTo(sender);
        }

        private static void SendBansTo(long peer)
        {
            // The game's list holds accounts only; the saved name is added for display. The
            // window splits at the first '|', so a name may itself contain one.
            var rows = new List<string>();
            foreach (string account in ZNet.instance.Banned)
                rows.Add(m_banNames.TryGetValue(account, out string name) && !string.IsNullOrEmpty(name) ? account + "|" + name : account);
            // The host cannot route to itself, so its own list is filled directly.
            if (peer == ServerPeerId()) SetBans(rows);
            else ZRoutedRpc.instance.InvokeRoutedRPC(peer, "AdminManager_Bans", string.Join("\n", rows.ToArray()));
        }

        private static void RPC_Bans(long sender, string data)
        {
            // "".Split gives one empty row, so dropping empty rows turns an empty list into no
            // entries instead of one blank line.
            if (IsServerMessage(sender)) SetBans(data.Split('\n').Where(row => row.Length > 0));
        }

        private static void SetBans(IEnumerable<string> rows)
        {
            m_bans.Clear();
            m_bans.AddRange(rows);
            // Raised on every replacement, even with the same rows, so a reader that compares
            // versions sees each reply.
            m_bansVersion++;
        }

        private void SendUnban(string account)
        {
            try
            {
                if (ZNet.instance == null) return;
                if (ZNet.instance.IsServer()) RPC_Unban(ServerPeerId(), account);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Unban", account);
            }
            catch (Exception e) { Log.LogWarning("SendUnban failed: " + e.Message); }
        }

        private static void RPC_Unban(long sender, string account)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!IsAdminSender(sender)) { Reply(sender, "Permission denied.", true); return; }
                ZNet.instance.Unban(account);
                // A write happens only when a saved name was removed, so unbanning an account that
                // has no name does not touch the file.
                if (m_banNames.Remove(account)) SaveBanNames();
                // Only the requesting admin gets the new list. Other open lists change only when
                // they ask again.
                SendBansTo(sender);
                Reply(sender, "Unbanned " + account + ".", false);
            }
            catch (Exception e) { Log.LogWarning("RPC_Unban failed: " + e.Message); Reply(sender, "Unban failed; check the server log.", true); }
        }

        // ── Commands tab ───────────────────────────────────────────────────
        private void Run(string command)
        {
            Player player = Player.m_localPlayer;
            switch (command)
            {
                case "god": case "fly": case "ghost": case "nocost":
                    // The same path as the Players tab, so the server checks the permission.
                    if (player != null) AbilityAction(player, command, command).Run();
                    break;
                case "freefly": ToggleFreeFly(); break;
                case "freebuild": ToggleBuildCam(); break;
                case "invisible": RequestInvisibility(); break;
                // The state to send is worked out from the local resource state, so the server
                // receives an explicit on or off and not a toggle.
                case "unlimitedweight": SendResourceChange(command, m_localResources.CarryMode != 2); break;
                case "unlimitedstamina": SendResourceChange(command, !m_localResources.UnlimitedStamina); break;
                case "heal": case "repairall": case "clearstatus":
                    // SendPlayerCommand calls Run without a network, so that case is applied here
                    // to avoid a loop.
                    if (ZNet.instance == null) ApplyLocalCommand(player, command);
                    else if (player != null) SendPlayerCommand(player.GetPlayerID(), command);
                    break;
                case "removedrops": case "tame": case "killall": case "killenemies":
                    // These act around the local player within m_actionRadius, through the
                    // AdminManager_Area request.
                    SendFeature("AdminManager_Area", command, m_actionRadius);
                    break;
                // These world-wide commands go through RPC_ServerCommand and run on the server's
                // console.
                case "stopevent": case "sleep": SendServerCommand(command); break;
            }
        }

        private void SkipTime(float hours)
        {
            // The slider's 24 h is the 1200-second ceiling IsSupportedServerCommand accepts.
            int seconds = (int)Math.Round(hours / 24f * 1200f);
            SendServerCommand("skiptime " + seconds.ToString(CultureInfo.InvariantCulture));
        }

        private void SendServerCommand(string command)
        {
            // Without a world there is no server to ask, so the player gets local feedback
            // instead.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) { Feedback("Load a world before using this action.", true); return; }
            if (ZNet.instance.IsServer()) RPC_ServerCommand(ServerPeerId(), command);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_ServerCommand", command);
        }

        private static void RPC_ServerCommand(long sender, string command)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // The command is checked before PermFor, so only a supported command is mapped to
                // a permission.
                if (!IsSupportedServerCommand(command)) { Reply(sender, "Unsupported server command.", true); return; }
                string perm = PermFor(command);
                // Admins pass whatever their grants. Anyone else needs the mapped perm for their
                // own player id.
                if (!IsAdminSender(sender) && !HasPerm(PlayerIdOfPeer(sender), perm)) { Reply(sender, "Permission denied.", true); return; }
                // World-wide commands run once on the server's own console.
                Console.instance.TryRunCommand(command);
                Reply(sender, PermLabels[perm] + " ran on the server.", false);
            }
            catch (Exception e) { Log.LogWarning("RPC_ServerCommand failed: " + e.Message); Reply(sender, "Server command failed; check the server log.", true); }
        }

        // ── Player abilities ───────────────────────────────────────────────
        private static bool IsAbilityAction(string action)
        {
            // These same four names appear in Run and in ApplyPlayerAction. This list is what both
            // ability RPCs accept.
            return action == "god" || action == "ghost" || action == "fly" || action == "nocost";
        }

        private static void RPC_Action(long sender, long targetPlayerID, string action, bool state)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                if (!IsAbilityAction(action)) { Reply(sender, "Unsupported player action.", true); return; }
                long senderPlayerId = PlayerIdOfPeer(sender);
                // Admins may target anyone; others only themselves, with the matching permission.
                if (!(IsAdminSender(sender) || (senderPlayerId == targetPlayerID && HasPerm(senderPlayerId, action)))) { Reply(sender, "Permission denied.", true); return; }
                long targetPeer = 0;
                // A linear search over the peers. Peers without a known character give id 0 and
                // match only a target id of 0.
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                    if (PeerPlayerId(peer) == targetPlayerID) { targetPeer = peer.m_uid; break; }
                // A remote player changes its own character; the host's player is changed here.
                if (targetPeer != 0 && targetPeer != ServerPeerId())
                    ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, "AdminManager_Apply", action, state);
                else if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID)
                    ApplyPlayerAction(Player.m_localPlayer, action, state);
                else { Reply(sender, "Player is no longer available.", true); return; }
                Reply(sender, PermLabels[action] + (state ? " enabled." : " disabled."), false);
            }
            catch (Exception e) { Log.LogWarning("RPC_Action failed: " + e.Message); Reply(sender, "Action failed; check the server log.", true); }
        }

        private static void RPC_Apply(long sender, string action, bool state)
        {
            try
            {
                // Only the server, which checked the rights, may change this client's player.
                if (!IsServerMessage(sender) || !IsAbilityAction(action)) return;
                if (Player.m_localPlayer != null) ApplyPlayerAction(Player.m_localPlayer, action, state);
            }
            catch (Exception e) { Log.LogWarning("RPC_Apply failed: " + e.Message); }
        }

        private static void ApplyPlayerAction(Player player, string action, bool enabled)
        {
            if (player == null) return;
            // An unknown action changes nothing.
            switch (action)
            {
                case "god": player.SetGodMode(enabled); break;
                case "ghost": player.SetGhostMode(enabled); break;
                case "fly": player.SetDebugFly(enabled); break;
                case "nocost": player.SetNoPlacementCost(enabled); break;
            }
        }

        /// <summary>
        /// A missing player reads as "off" for each of these checks.
        /// </summary>
        private static bool IsGodMode(Player player) { return player != null && player.InGodMode(); }
        private static bool IsGhostMode(Player player) { return player != null && player.InGhostMode(); }
        private static bool IsDebugFly(Player player) { return player != null && player.IsDebugFlying(); }
        private static bool IsNoCost(Player player) { return player != null && player.NoCostCheat(); }
        private static bool IsBuildCam() { return BuildCam.Active; }

        private static void ApplyLocalCommand(Player player, string command)
        {
            if (player == null) return;
            switch (command)
            {
                case "heal": player.SetHealth(player.GetMaxHealth()); break;
                case "repairall":
                    // Every inventory item is set to its full durability.
                    foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) item.m_durability = item.GetMaxDurability();
                    break;
                case "clearstatus": player.GetSEMan().RemoveAllStatusEffects(); break;
            }
        }
    }
}
