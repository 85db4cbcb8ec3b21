/*
 * Drives the local build and free-fly cameras and the quarantine system that restricts an account
 * and disguises its character as a chicken. On the server, admin requests arrive through
 * RPC_Quarantine or RPC_QuarantineProfile, ChangeAccountQuarantine persists the account set to the
 * world's quarantine file, and BroadcastQuarantine rebuilds the quarantined character and profile
 * sets and sends each peer its own snapshot. Clients accept snapshots only from the server peer,
 * parse them with ReadQuarantineSnapshot, drop older revisions, enforce the restrictions and
 * acknowledge the revision so the server can report back to the requesting admin. UpdateQuarantine
 * is the periodic driver, while LateUpdate keeps each disguise aligned with its player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AdminManager.Patches;
using BepInEx;
using BepInEx.Logging;
using GUIFramework;
using HarmonyLib;
using UnityEngine;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Flips the build camera under the "freebuild" permission and only when a game camera
        /// exists. When it is active the state is handed to BuildCam.Reset; otherwise the player's
        /// placement reach is saved and widened to 1000 so pieces can be placed far from the body,
        /// and the camera starts at speed 3 with free-fly off.
        /// </summary>
        private void ToggleBuildCam()
        {
            try
            {
                if (!CanUse("freebuild"))
                    return;
                var cam = GameCamera.instance;
                if (cam == null) return;
                var player = Player.m_localPlayer;
                if (BuildCam.Active)
                {
                    BuildCam.Reset(player);
                }
                else
                {
                    if (player != null)
                    {
                        // Saved before overwriting so the original reach can be put back later;
                        // ToggleFreeFly treats a negative saved value as nothing saved.
                        BuildCam.SavedMaxPlaceDistance = player.m_maxPlaceDistance;
                        player.m_maxPlaceDistance = 1000f;
                    }
                    BuildCam.Speed = 3f;
                    BuildCam.FreeFly = false;
                    BuildCam.Active = true;
                    BuildCameraPatches.InitView(cam);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, then the same BuildCam.Reset path used for
                // switching off is taken so a half-applied toggle is not left in place.
                Log.LogWarning("ToggleBuildCam failed: " + ex.Message);
                BuildCam.Reset(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Linear scan of all players by player ID, skipping null entries; returns null when none
        /// matches.
        /// </summary>
        private static Player FindPlayerById(long id)
        {
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == id)
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Whitelist for server commands: six fixed names, plus "skiptime " followed by a plain
        /// decimal count from 0 to 1200. The per-character check rejects signs, spaces and
        /// non-ASCII digits before parsing, so "skiptime 600" passes while "skiptime -5", "skiptime
        /// +5", "skiptime 1201" and "skiptime " (empty text fails TryParse) are refused.
        /// </summary>
        private static bool IsSupportedServerCommand(string command)
        {
            switch (command)
            {
                case "removedrops":
                case "tame":
                case "stopevent":
                case "sleep":
                case "killall":
                case "killenemies":
                    return true;
            }
            // A null command matches no case in the switch and is rejected here.
            if (command == null || !command.StartsWith("skiptime ", StringComparison.Ordinal))
                return false;
            string seconds = command.Substring("skiptime ".Length);
            foreach (char c in seconds)
                if (c < '0' || c > '9')
                    return false;
            int value;
            return int.TryParse(seconds, out value) && value >= 0 && value <= 1200;
        }

        /// <summary>
        /// True only on a client and only when the sender is the server peer's uid; on the server
        /// itself, or with no network instance, nothing counts as a server message.
        /// </summary>
        private static bool IsServerMessage(long sender)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return false;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        /// <summary>
        /// Target ID for routed calls to the server: the local UID when this process is the server
        /// and routed RPC is ready, otherwise the server peer's uid, and 0 when neither is
        /// available or the lookup throws.
        /// </summary>
        private static long ServerPeerId()
        {
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
                    return ZNet.GetUID();
                var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                return server != null ? server.m_uid : 0L;
            }
            catch
            {
                return 0L;
            }
        }

        private bool IsFreeFlyActive()
        {
            return BuildCam.FreeFly;
        }

        /// <summary>
        /// Switches free-fly on or off under the "freefly" permission. Turning it on while the
        /// build camera is active first puts back the saved placement reach and marks it consumed
        /// with -1; Active is then cleared so the two modes are never on together, and the camera
        /// starts at speed 3.
        /// </summary>
        private void ToggleFreeFly()
        {
            try
            {
                if (!CanUse("freefly"))
                    return;
                var cam = GameCamera.instance;
                if (cam == null) return;
                if (BuildCam.FreeFly)
                {
                    BuildCam.Reset(Player.m_localPlayer);
                }
                else
                {
                    if (BuildCam.Active)
                    {
                        var player = Player.m_localPlayer;
                        // The >= 0 test skips the restore when no reach was saved.
                        if (player != null && BuildCam.SavedMaxPlaceDistance >= 0f)
                            player.m_maxPlaceDistance = BuildCam.SavedMaxPlaceDistance;
                        BuildCam.SavedMaxPlaceDistance = -1f;
                    }
                    BuildCam.Active = false;
                    BuildCam.Speed = 3f;
                    BuildCam.FreeFly = true;
                    BuildCameraPatches.InitView(cam);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("ToggleFreeFly failed: " + ex.Message);
                BuildCam.Reset(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Switches off every privileged mode the local non-admin player is no longer allowed: god,
        /// fly, ghost and no-cost through ApplyPlayerAction, the build camera and free-fly through
        /// BuildCam.Reset. EnforceLocalResources runs first, before the player and admin checks,
        /// and any exception inside the checks is swallowed.
        /// </summary>
        private void EnforcePerms()
        {
            EnforceLocalResources();
            try
            {
                var player = Player.m_localPlayer;
                // Admins keep every mode, and without a local player there is nothing to check.
                if (player == null || IsLocalAdmin()) return;
                if (IsGodMode(player) && !CanUse("god")) ApplyPlayerAction(player, "god", false);
                if (IsDebugFly(player) && !CanUse("fly")) ApplyPlayerAction(player, "fly", false);
                if (IsGhostMode(player) && !CanUse("ghost")) ApplyPlayerAction(player, "ghost", false);
                if (IsNoCost(player) && !CanUse("nocost")) ApplyPlayerAction(player, "nocost", false);
                if (IsBuildCam() && !CanUse("freebuild")) BuildCam.Reset(player);
                if (IsFreeFlyActive() && !CanUse("freefly")) BuildCam.Reset(player);
            }
            catch { }
        }
        /// <summary>
        /// Parses the state packet written by BroadcastQuarantine in the same field order:
        /// revision, local flag, character count and ZDOIDs, profile count and IDs. Any deviation
        /// throws FormatException: a null packet or one over 64 KiB, counts outside 0 to 512
        /// characters or 0 to 4096 profiles, a none or repeated character, a zero or repeated
        /// profile, or bytes left over after the last field.
        /// </summary>
        private static QuarantineSnapshot ReadQuarantineSnapshot(ZPackage package)
        {
            if (package == null || package.Size() > 65536)
                throw new FormatException("Quarantine packet is too large.");
            var snapshot = new QuarantineSnapshot { Revision = package.ReadInt(), Local = package.ReadBool() };
            int characterCount = package.ReadInt();
            // Counts are checked before looping so a corrupt count cannot drive an oversized read
            // loop.
            if (characterCount < 0 || characterCount > 512)
                throw new FormatException("Invalid quarantine character count.");
            for (int i = 0; i < characterCount; i++)
            {
                var id = package.ReadZDOID();
                // HashSet.Add returns false for a duplicate, so the same call both stores the ID
                // and rejects repeats.
                if (id.IsNone() || !snapshot.Characters.Add(id))
                    throw new FormatException("Invalid quarantine character.");
            }
            int profileCount = package.ReadInt();
            if (profileCount < 0 || profileCount > 4096)
                throw new FormatException("Invalid quarantine profile count.");
            for (int i = 0; i < profileCount; i++)
            {
                long profile = package.ReadLong();
                if (profile == 0L || !snapshot.Profiles.Add(profile))
                    throw new FormatException("Invalid quarantine profile.");
            }
            // The whole packet must be consumed; one with trailing data is rejected rather than
            // partly applied.
            if (package.GetPos() != package.Size())
                throw new FormatException("Unexpected quarantine packet data.");
            return snapshot;
        }

        /// <summary>
        /// Client-side flag from the last accepted snapshot; false when no plugin instance exists.
        /// </summary>
        private static bool LocalQuarantined =>
            m_instance != null && m_instance.m_localQuarantined;

        /// <summary>
        /// A player counts as quarantined when its character ID is in the synchronised set, and the
        /// local player also when the server marked this client quarantined, which still applies
        /// when its character ID is not listed.
        /// </summary>
        private static bool QuarantinedCharacter(Player player)
        {
            return player != null && m_instance != null &&
                (m_instance.m_quarantineCharacters.Contains(player.GetZDOID()) ||
                 (player == Player.m_localPlayer && LocalQuarantined));
        }

        /// <summary>
        /// An account string is usable only when it is non-blank, at most 256 characters and free
        /// of control characters, which keeps newlines out of the line-based quarantine file.
        /// </summary>
        private static bool ValidQuarantineAccount(string account)
        {
            return !string.IsNullOrWhiteSpace(account) && account.Length <= 256 &&
                !account.Any(char.IsControl);
        }

        /// <summary>
        /// Quarantined chat is limited to non-blank text that does not begin with a slash after
        /// leading whitespace, so " /kill" is refused while "hello /all" is allowed.
        /// </summary>
        private static bool QuarantineChatAllowed(string text)
        {
            return !string.IsNullOrWhiteSpace(text) && !text.TrimStart().StartsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the file contents: valid accounts only, deduplicated and sorted ordinally so
        /// equal sets give the same line order, each passed through Encode and joined by newlines.
        /// </summary>
        private static string SerializeQuarantineAccounts(IEnumerable<string> accounts)
        {
            return string.Join("\n", accounts.Where(ValidQuarantineAccount).Distinct(StringComparer.Ordinal)
                .OrderBy(a => a, StringComparer.Ordinal)
                .Select(Encode).ToArray());
        }

        /// <summary>
        /// Inverse of SerializeQuarantineAccounts: splits on newlines, skips blank lines, trims and
        /// decodes each line; Trim also drops a trailing carriage return from CRLF files. The whole
        /// parse fails on input over 2097152 characters, on any line that decodes to an invalid
        /// account, or on any further non-blank line once 4096 accounts are held; duplicates merge
        /// in the set.
        /// </summary>
        private static HashSet<string> ParseQuarantineAccounts(string data)
        {
            if (data == null || data.Length > 2097152)
                throw new FormatException("Quarantine file is too large.");
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in data.Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var account = Decode(line.Trim());
                if (!ValidQuarantineAccount(account) || result.Count >= 4096)
                    throw new FormatException("Invalid quarantine account.");
                result.Add(account);
            }
            return result;
        }

        /// <summary>
        /// Reloads the account set from the world's quarantine file after loading egg quotas. The
        /// set is cleared first, and because parsing finishes before UnionWith, a bad file leaves
        /// it empty rather than half-filled; a missing file or no data path also gives an empty
        /// set.
        /// </summary>
        private void LoadQuarantine()
        {
            LoadEggQuotas();
            m_quarantineAccounts.Clear();
            try
            {
                var path = DataPath("quarantine");
                if (path != null && File.Exists(path))
                    m_quarantineAccounts.UnionWith(ParseQuarantineAccounts(File.ReadAllText(path)));
            }
            catch (Exception ex)
            {
                Log.LogError("Could not load quarantine accounts; check the world quarantine file: " + ex);
            }
        }

        /// <summary>
        /// Writes the set to a temporary file and then swaps it in: File.Replace keeps the previous
        /// file as .bak, and File.Move is used when no file exists yet. Throws when no world data
        /// path is available; ChangeAccountQuarantine catches these exceptions to roll back.
        /// </summary>
        private void SaveQuarantine()
        {
            var path = DataPath("quarantine");
            if (path == null)
                throw new InvalidOperationException("World quarantine storage is unavailable.");
            string temp = path + ".tmp", backup = path + ".bak";
            File.WriteAllText(temp, SerializeQuarantineAccounts(m_quarantineAccounts));
            if (File.Exists(path))
                File.Replace(temp, path, backup);
            else
                File.Move(temp, path);
        }

        /// <summary>
        /// Server-side test: a peer is quarantined when its socket host name is a valid account in
        /// the saved set. Off the server, and for the server's own ID, the result is false.
        /// </summary>
        private bool PeerQuarantined(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == ServerPeerId()) return false;
            var account = ZNet.instance.GetPeer(sender)?.m_socket?.GetHostName();
            return ValidQuarantineAccount(account) && m_quarantineAccounts.Contains(account);
        }

        /// <summary>
        /// Gate for incoming commands: a quarantined sender is told why and true is returned so the
        /// caller stops; otherwise false is returned with no reply.
        /// </summary>
        private static bool DenyQuarantined(long sender)
        {
            if (m_instance == null || !m_instance.PeerQuarantined(sender)) return false;
            Reply(sender, "Quarantine: commands are disabled. Walking, chat and Esc remain available.", true);
            return true;
        }

        /// <summary>
        /// Answers whether a player profile ID is quarantined; profile 0 never is. The server
        /// checks connected peers whose player ID matches, then falls back to the host recorded for
        /// that profile among known players. A client can only consult the profile set from its
        /// last snapshot, and non-admins are sent an empty list there.
        /// </summary>
        private static bool ProfileQuarantined(long profile)
        {
            if (m_instance == null || profile == 0L) return false;
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                foreach (var peer in ZNet.instance.GetPeers())
                {
                    if (PeerPlayerId(peer) == profile && m_instance.PeerQuarantined(peer.m_uid)) return true;
                }
                KnownPlayer known;
                return m_instance.m_knownPlayers.TryGetValue(profile, out known) &&
                       ValidQuarantineAccount(known.Host) &&
                       m_instance.m_quarantineAccounts.Contains(known.Host);
            }
            return m_instance.m_quarantineProfiles.Contains(profile);
        }
        /// <summary>
        /// Registers the four quarantine RPC handlers after the chicken-egg RPCs; the names must
        /// match the strings the senders in this file use.
        /// </summary>
        private void RegisterQuarantine()
        {
            var routed = ZRoutedRpc.instance;
            RegisterChickenEggs();
            routed.Register<ZDOID, bool>("AdminManager_Quarantine", RPC_Quarantine);
            routed.Register<long, bool>("AdminManager_QuarantineProfile", RPC_QuarantineProfile);
            routed.Register<ZPackage>("AdminManager_QuarantineState", RPC_QuarantineState);
            routed.Register<int, bool, bool>("AdminManager_QuarantineAck", RPC_QuarantineAck);
        }

        /// <summary>
        /// Server handler for quarantining by character ID, with checks in order: server only,
        /// quarantined senders refused, admins only, the host's own character protected. A
        /// connected peer with that character is handled by account through
        /// ChangeAccountQuarantine. Otherwise the character must be one FindInventoryCharacter
        /// returns with player ID 0; it is treated as a bot and kept only in memory for the
        /// session.
        /// </summary>
        private static void RPC_Quarantine(long sender, ZDOID character, bool active)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null) return;
            if (DenyQuarantined(sender)) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Quarantine is admin-only.", true); return; }
            if (Player.m_localPlayer != null && character == Player.m_localPlayer.GetZDOID())
            {
                Reply(sender, "The host is protected from quarantine.", true); return;
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                // The IsNone test stops an empty ID from matching peers that have no character
                // yet.
                if (peer.m_characterID == character && !character.IsNone())
                {
                    m_instance.ChangeAccountQuarantine(sender, peer.m_socket?.GetHostName(), active, peer.m_uid);
                    return;
                }
            }
            var targetBot = FindInventoryCharacter(character);
            if (targetBot == null || targetBot.GetPlayerID() != 0L)
            {
                Reply(sender, "Player is unavailable; use the recorded player's controls if offline.", true);
                return;
            }
            if (active) m_instance.m_quarantineBots.Add(character);
            else m_instance.m_quarantineBots.Remove(character);
            // Bot changes skip ChangeAccountQuarantine and save nothing, so the revision bump and
            // rebroadcast are done here directly.
            m_instance.m_quarantineRevision++;
            m_instance.BroadcastQuarantine();
            Reply(sender, active ? "Bot quarantine enabled for this session." : "Bot released from quarantine.", false);
        }
        /// <summary>
        /// Server handler for quarantining by profile ID, usable for players who are offline.
        /// Profile 0 and the host's profile are refused. A connected peer is passed with its uid so
        /// its client's confirmation is awaited; an offline profile uses its recorded host name
        /// with peer 0, so no confirmation is awaited.
        /// </summary>
        private static void RPC_QuarantineProfile(long sender, long profile, bool active)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null) return;
            if (DenyQuarantined(sender)) return;
            if (!IsAdminSender(sender)) { Reply(sender, "Quarantine is admin-only.", true); return; }
            if (profile == 0L || profile == HostPlayerId()) { Reply(sender, "This player cannot be quarantined.", true); return; }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (PeerPlayerId(peer) == profile)
                {
                    m_instance.ChangeAccountQuarantine(sender, peer.m_socket?.GetHostName(), active, peer.m_uid);
                    return;
                }
            }
            KnownPlayer known;
            if (m_instance.m_knownPlayers.TryGetValue(profile, out known))
            {
                m_instance.ChangeAccountQuarantine(sender, known.Host, active, 0L);
                return;
            }
            Reply(sender, "No account recorded for this player.", true);
        }
        /// <summary>
        /// Applies one account change and persists it. Refused until permissions are loaded or when
        /// the account is invalid, and a new entry is refused once 4096 accounts are held, matching
        /// the limit ParseQuarantineAccounts accepts when the file is read back.
        /// </summary>
        private void ChangeAccountQuarantine(long requester, string account, bool active, long peer)
        {
            if (!m_permsLoaded || !ValidQuarantineAccount(account))
            {
                Reply(requester, "The world or player's account is not available yet.", true);
                return;
            }
            bool known = m_quarantineAccounts.Contains(account);
            if (active && !known && m_quarantineAccounts.Count >= 4096)
            {
                Reply(requester, "Quarantine account limit reached; release an old entry first.", true);
                return;
            }
            if (active) m_quarantineAccounts.Add(account); else m_quarantineAccounts.Remove(account);
            try { SaveQuarantine(); }
            catch (Exception ex)
            {
                // Restores the prior membership from the earlier Contains result, so memory
                // matches the file that failed to save: for example a newly added account is
                // removed again, and a released one is added back.
                if (known) m_quarantineAccounts.Add(account); else m_quarantineAccounts.Remove(account);
                Log.LogError("Quarantine save failed: " + ex);
                Reply(requester, "Could not save quarantine; no change was made.", true);
                return;
            }
            Log.LogInfo("Admin quarantine: actor=" + requester + " account=" + account + " active=" + active);
            m_quarantineRevision++;
            // Only a connected peer gets a pending entry, expiring 20 seconds of unscaled time
            // later; RPC_QuarantineAck clears it and UpdateQuarantine reports it when it lapses. A
            // newer request for the same peer replaces the older entry.
            if (peer != 0L)
                m_quarantinePending[peer] = new QuarantinePending { Requester = requester, Active = active, Expires = Time.unscaledTime + 20f };
            BroadcastQuarantine();
            EnforceServerResources();
            // The reply depends on whether a client confirmation is awaited and, if not, on the
            // direction of the change.
            Reply(requester, peer != 0L ? "Quarantine saved; waiting for the player's client..." :
                  active ? "Quarantine saved for this account's next connection." :
                  "Account released from quarantine.", false);
        }

        /// <summary>
        /// Rebuilds the server's view and sends each connected peer a tailored snapshot. Bots whose
        /// ZDO is gone are dropped first; the character set becomes those bots plus the characters
        /// of quarantined peers, and the profile set the known players whose recorded host is
        /// quarantined plus the IDs of quarantined peers. Each packet carries the shared revision,
        /// that peer's own flag, every character ID, and profiles only for admins, capped at 4096
        /// to match the reader.
        /// </summary>
        private void BroadcastQuarantine()
        {
            // Without a ZDOMan instance every bot is removed.
            m_quarantineBots.RemoveWhere(id => ZDOMan.instance == null || ZDOMan.instance.GetZDO(id) == null);
            m_quarantineCharacters.Clear();
            m_quarantineCharacters.UnionWith(m_quarantineBots);
            m_quarantineProfiles.Clear();
            foreach (var known in m_knownPlayers.Values)
            {
                if (ValidQuarantineAccount(known.Host) && m_quarantineAccounts.Contains(known.Host))
                    m_quarantineProfiles.Add(known.Id);
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (!PeerQuarantined(peer.m_uid))
                    continue;
                if (!peer.m_characterID.IsNone())
                    m_quarantineCharacters.Add(peer.m_characterID);
                long profile = PeerPlayerId(peer);
                if (profile != 0L)
                    m_quarantineProfiles.Add(profile);
            }
            foreach (var peer in ZNet.instance.GetPeers())
            {
                var package = new ZPackage();
                package.Write(m_quarantineRevision);
                package.Write(PeerQuarantined(peer.m_uid));
                package.Write(m_quarantineCharacters.Count);
                foreach (var id in m_quarantineCharacters) package.Write(id);
                bool admin = IsAdminSender(peer.m_uid);
                package.Write(admin ? Math.Min(4096, m_quarantineProfiles.Count) : 0);
                if (admin)
                    foreach (var profile in m_quarantineProfiles.Take(4096)) package.Write(profile);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "AdminManager_QuarantineState", package);
            }
        }

        /// <summary>
        /// Client handler for the snapshot. Only packets from the server peer are read; a revision
        /// lower than the last accepted one is ignored, while an equal revision is applied again,
        /// so the once-a-second rebroadcast of an unchanged revision still takes effect.
        /// </summary>
        private static void RPC_QuarantineState(long sender, ZPackage package)
        {
            if (!IsServerMessage(sender) || m_instance == null || package == null || package.Size() > 65536) return;
            try
            {
                var snapshot = ReadQuarantineSnapshot(package);
                int revision = snapshot.Revision;
                bool local = snapshot.Local;
                if (revision < m_instance.m_receivedQuarantineRevision) return;
                m_instance.m_receivedQuarantineRevision = revision;
                m_instance.m_quarantineCharacters.Clear();
                m_instance.m_quarantineCharacters.UnionWith(snapshot.Characters);
                m_instance.m_quarantineProfiles.Clear();
                m_instance.m_quarantineProfiles.UnionWith(snapshot.Profiles);
                bool changed = m_instance.m_localQuarantined != local;
                m_instance.m_localQuarantined = local;
                // The centre message appears only when the local flag changes, not on every
                // repeated snapshot.
                if (changed && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                        local ? "Quarantined: walking, chat and Esc are available." :
                        "An admin released you from quarantine.");
                // Restrictions and disguises are applied at once rather than on the next
                // UpdateQuarantine tick, so the acknowledgement can report whether the local
                // chicken visual exists.
                m_instance.EnforceQuarantine();
                m_instance.UpdateChickenVisuals();
                bool hasVisual = Player.m_localPlayer != null && m_instance.m_chickenVisuals.ContainsKey(Player.m_localPlayer.GetZDOID());
                // A release is acknowledged at any time, but a quarantine only once a local player
                // exists; until then the server keeps waiting, up to its 20 second expiry, and a
                // later rebroadcast of the same revision can produce the acknowledgement.
                if (!local || Player.m_localPlayer != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_QuarantineAck", revision, local, hasVisual);
            }
            catch (Exception ex)
            {
                // Parsing completes before any field is changed, so a packet that fails to parse
                // is logged and leaves the previous state in place.
                Log.LogWarning("Invalid quarantine state: " + ex.Message);
            }
        }
        /// <summary>
        /// Server handler for client confirmations. An ack counts only when its revision is
        /// current, its flag matches the sender's state now, and a pending request for that peer
        /// wants the same state. The requester is then told the outcome, with the flag used for
        /// refusals set when quarantine applied but the chicken visual did not appear on the
        /// target.
        /// </summary>
        private static void RPC_QuarantineAck(long sender, int revision, bool active, bool visual)
        {
            // Example: if another change bumps the revision from 7 to 8 before the ack for 7
            // arrives, that ack is dropped and the pending entry waits for the ack to revision 8
            // or for its expiry.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null ||
                revision != m_instance.m_quarantineRevision || active != m_instance.PeerQuarantined(sender)) return;
            QuarantinePending pending;
            if (!m_instance.m_quarantinePending.TryGetValue(sender, out pending) || pending.Active != active) return;
            m_instance.m_quarantinePending.Remove(sender);
            Reply(pending.Requester, active ? (visual ? "Player quarantined as a chicken; walking, chat and Esc remain available." :
                "Quarantine controls active; chicken appearance is still unavailable on the target client.") :
                "Player released from quarantine.", active && !visual);
        }

        /// <summary>
        /// Entry point for quarantining a visible player: on the host the handler is called
        /// directly with the server's own ID as sender, elsewhere the request is routed to the
        /// server.
        /// </summary>
        private void SendQuarantine(Player player, bool active)
        {
            if (player == null || ZNet.instance == null) return;
            Feedback(active ? "Requesting chicken quarantine..." : "Requesting release...", false);
            if (ZNet.instance.IsServer()) RPC_Quarantine(ServerPeerId(), player.GetZDOID(), active);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Quarantine", player.GetZDOID(), active);
        }

        /// <summary>
        /// Same as SendQuarantine but keyed by profile ID, reaching RPC_QuarantineProfile.
        /// </summary>
        private void SendQuarantineProfile(long profile, bool active)
        {
            if (ZNet.instance == null) return;
            Feedback(active ? "Requesting chicken quarantine..." : "Requesting release...", false);
            if (ZNet.instance.IsServer()) RPC_QuarantineProfile(ServerPeerId(), profile, active);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_QuarantineProfile", profile, active);
        }

        /// <summary>
        /// Periodic driver. On the server with permissions loaded it rebroadcasts at most once a
        /// second and reports and drops pending requests whose 20 second window has passed. Every
        /// call then enforces local quarantine, and chicken visuals are refreshed at most every
        /// 0.25 seconds.
        /// </summary>
        private void UpdateQuarantine(bool server)
        {
            if (server && m_permsLoaded && Time.unscaledTime >= m_nextQuarantineSync)
            {
                m_nextQuarantineSync = Time.unscaledTime + 1f;
                BroadcastQuarantine();
                // Keys are copied to an array because entries are removed while iterating.
                foreach (long peer in m_quarantinePending.Keys.ToArray())
                {
                    if (Time.unscaledTime > m_quarantinePending[peer].Expires)
                    {
                        Reply(m_quarantinePending[peer].Requester, "Account quarantine saved, but the client did not confirm. Check its mod version or kick the player.", true);
                        m_quarantinePending.Remove(peer);
                    }
                }
            }
            EnforceQuarantine();
            if (Time.unscaledTime >= m_nextQuarantineVisual)
            {
                m_nextQuarantineVisual = Time.unscaledTime + 0.25f;
                UpdateChickenVisuals();
            }
        }

        /// <summary>
        /// Runs only on a quarantined client and closes everything beyond walking, chat and Esc:
        /// m_show and the input block are cleared even with no local player, then permission-gated
        /// modes go through EnforcePerms, and doodad control, attachments, piece selection, the
        /// radial menu, text input, inventory, the large map (set back to small), the console
        /// window and the store are shut.
        /// </summary>
        private void EnforceQuarantine()
        {
            if (!LocalQuarantined) return;
            m_show = false;
            InputBlock.Set(false);
            var player = Player.m_localPlayer;
            if (player == null) return;
            EnforcePerms();
            player.StopDoodadControl();
            if (player.IsAttached()) player.AttachStop();
            if (Hud.IsPieceSelectionVisible()) Hud.HidePieceSelection();
            if (Hud.InRadial()) Hud.instance.m_radialMenu.gameObject.SetActive(false);
            if (TextInput.IsVisible() && TextInput.instance != null) TextInput.instance.Hide();
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Minimap.IsOpen()) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            if (Console.IsVisible()) Console.instance.m_chatWindow.gameObject.SetActive(false);
            // StoreGui's Hide is invoked by reflection through HarmonyLib's AccessTools.
            if (StoreGui.IsVisible())
                AccessTools.Method(typeof(StoreGui), "Hide").Invoke(StoreGui.instance, null);
        }

        /// <summary>
        /// Reconciles disguises with the quarantine sets. Disguises whose player or model is gone,
        /// or whose player is no longer quarantined, are removed first. Then for each quarantined
        /// player with a visual, a disguise is created if missing and every renderer under the
        /// player's visual outside the chicken model is forced off, recording each renderer's
        /// original forceRenderingOff the first time so removal can put it back.
        /// </summary>
        private void UpdateChickenVisuals()
        {
            foreach (var id in m_chickenVisuals.Keys.ToArray())
            {
                var visual = m_chickenVisuals[id];
                if (visual.Player == null || visual.Model == null || !QuarantinedCharacter(visual.Player))
                    RemoveChickenVisual(id);
            }
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.GetVisual() == null || !QuarantinedCharacter(player)) continue;
                var id = player.GetZDOID();
                RestoreInvisibleVisual(id);
                ChickenVisual visual;
                if (!m_chickenVisuals.TryGetValue(id, out visual))
                {
                    try { visual = CreateChickenVisual(player); }
                    catch (Exception ex)
                    {
                        // Creation failures are retried on later refreshes, but the warning is
                        // logged at most once every 10 seconds.
                        if (Time.unscaledTime >= m_nextQuarantineVisualWarning)
                        {
                            m_nextQuarantineVisualWarning = Time.unscaledTime + 10f;
                            Log.LogWarning("Chicken disguise unavailable: " + ex.Message);
                        }
                        continue;
                    }
                    // A null result (no scene, no Hen prefab or Visual child, or no renderers) is
                    // not stored, so creation is tried again on the next refresh.
                    if (visual == null) continue;
                    m_chickenVisuals[id] = visual;
                }
                var renderers = player.GetVisual().GetComponentsInChildren<Renderer>(true);
                foreach (var renderer in renderers)
                {
                    // Renderers under the chicken model are skipped so the disguise itself stays
                    // visible.
                    if (renderer == null || renderer.transform.IsChildOf(visual.Model.transform)) continue;
                    // Only the first recorded value is kept; later refreshes also catch renderers
                    // added since.
                    if (!visual.Hidden.ContainsKey(renderer))
                        visual.Hidden[renderer] = renderer.forceRenderingOff;
                    renderer.forceRenderingOff = true;
                }
            }
        }

        /// <summary>
        /// Builds a render-only copy of the Hen prefab's Visual child under a new holder parented
        /// to the player. Scripts, colliders, rigidbodies and audio sources are stripped so the
        /// copy only draws and animates; the animator stays with root motion and animation events
        /// off, and its float parameters named forward or speed are collected for LateUpdate.
        /// Returns null when the prefab, its Visual child or any renderer is missing; on an
        /// exception the holder is destroyed and the exception rethrown.
        /// </summary>
        private static ChickenVisual CreateChickenVisual(Player player)
        {
            if (ZNetScene.instance == null) return null;
            var chickenPrefab = ZNetScene.instance.GetPrefab("Hen");
            var source = chickenPrefab != null ? chickenPrefab.transform.Find("Visual") : null;
            if (source == null || player.GetVisual() == null) return null;

            var model = new GameObject("AdminManager_ChickenQuarantine");
            try
            {
                // The holder stays inactive while the copy is made, so the copied scripts are not
                // awakened before they are stripped.
                model.SetActive(false);
                model.transform.SetParent(player.transform, false);
                var copy = UnityEngine.Object.Instantiate(source.gameObject, model.transform, false);
                if (copy.GetComponentsInChildren<Renderer>(true).Length == 0)
                {
                    UnityEngine.Object.Destroy(model);
                    return null;
                }
                foreach (var component in copy.GetComponentsInChildren<Component>(true))
                {
                    var behaviour = component as MonoBehaviour;
                    if (behaviour != null)
                    {
                        // DestroyImmediate removes components at once, so they are gone before the
                        // holder is activated.
                        UnityEngine.Object.DestroyImmediate(behaviour);
                        continue;
                    }
                    var collider = component as Collider;
                    if (collider != null)
                    {
                        UnityEngine.Object.DestroyImmediate(collider);
                        continue;
                    }
                    var body = component as Rigidbody;
                    if (body != null)
                    {
                        UnityEngine.Object.DestroyImmediate(body);
                        continue;
                    }
                    var audio = component as AudioSource;
                    if (audio != null)
                        UnityEngine.Object.DestroyImmediate(audio);
                }
                var visual = new ChickenVisual { Player = player, Model = model, Animator = copy.GetComponentInChildren<Animator>(true) };
                if (visual.Animator != null)
                {
                    visual.Animator.applyRootMotion = false;
                    visual.Animator.fireEvents = false;
                    foreach (var parameter in visual.Animator.parameters)
                    {
                        if (parameter.type == AnimatorControllerParameterType.Float &&
                            (parameter.name == "forward" || parameter.name == "speed"))
                            visual.SpeedParameters.Add(parameter.nameHash);
                    }
                }
                model.SetActive(true);
                return visual;
            }
            catch
            {
                UnityEngine.Object.Destroy(model);
                throw;
            }
        }

        /// <summary>
        /// Each frame after other updates, moves every disguise to its player's position and
        /// rotation and feeds the horizontal speed of the player's Rigidbody into the collected
        /// animator parameters; a velocity of (3, -9, 4) gives a speed of 5, vertical motion being
        /// ignored.
        /// </summary>
        private void LateUpdate()
        {
            UpdateInvisibleVisuals();
            foreach (var visual in m_chickenVisuals.Values)
            {
                if (visual.Player == null || visual.Model == null)
                    continue;
                visual.Model.transform.SetPositionAndRotation(
                    visual.Player.transform.position, visual.Player.transform.rotation);
                if (visual.Animator != null)
                {
                    var body = visual.Player.GetComponent<Rigidbody>();
                    float speed = body != null ? new Vector2(body.linearVelocity.x, body.linearVelocity.z).magnitude : 0f;
                    foreach (var parameter in visual.SpeedParameters) visual.Animator.SetFloat(parameter, speed);
                }
            }
        }

        /// <summary>
        /// Undoes a disguise: each hidden renderer gets its saved forceRenderingOff back, destroyed
        /// renderers are skipped, the model is destroyed and the entry is forgotten; an unknown ID
        /// does nothing.
        /// </summary>
        private void RemoveChickenVisual(ZDOID id)
        {
            ChickenVisual visual;
            if (!m_chickenVisuals.TryGetValue(id, out visual))
                return;
            foreach (var entry in visual.Hidden)
            {
                if (entry.Key != null)
                    entry.Key.forceRenderingOff = entry.Value;
            }
            if (visual.Model != null)
                UnityEngine.Object.Destroy(visual.Model);
            m_chickenVisuals.Remove(id);
        }
    }
}
