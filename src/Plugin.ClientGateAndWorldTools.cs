    /*
     * Admits clients only after a nonce handshake shows they run the same plugin version and DLL
     * build, and serves the area, teleport and world-save actions. InitializeClientCompatibility
     * hashes the plugin assembly and patches ZNet's new-connection and peer-info handlers. Each
     * connection gets a ClientGate keyed by its ZRpc: the server sends a challenge, the client
     * echoes its nonce in a hello, and the server holds back native peer info until the gate
     * allows admission, then replays it. UpdateConnectionChecks must run regularly to drop stale
     * gates, time out silent required clients and disconnect rejected ones. Actions go through
     * SendFeature to server handlers that answer with Reply.
     */
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Cryptography;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using UnityEngine;

    namespace AdminManager
    {
        public partial class Plugin : BaseUnityPlugin
        {
    /// <summary>
    /// A SHA-256 digest in hex is exactly 64 characters; either letter case is accepted because the
    /// comparison below ignores case.
    /// </summary>
    private static bool ValidBuildFingerprint(string hash) {
        return hash != null && hash.Length == 64 && hash.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
    }

    /// <summary>
    /// Both fingerprints must be well-formed, so one that failed to compute never matches, not even
    /// another one that also failed.
    /// </summary>
    private static bool MatchingClientBuild(string expectedVersion, string expectedHash, string version, string hash) {
        return !string.IsNullOrEmpty(expectedVersion) && string.Equals(expectedVersion, version, StringComparison.Ordinal) && ValidBuildFingerprint(expectedHash) && ValidBuildFingerprint(hash) && string.Equals(expectedHash, hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: required=true and verified=false gives false until the hello arrives;
    /// required=false gives true unless the gate was rejected.
    /// </summary>
    private static bool ClientAdmissionAllowed(bool required, bool verified, bool rejected) {
        return !rejected && (!required || verified);
    }

    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens, the same form the prefix creates with
    /// Guid.NewGuid().ToString("N").
    /// </summary>
    private static bool ValidHandshakeNonce(string nonce) {
        Guid parsed;
        return nonce != null && nonce.Length == 32 && Guid.TryParseExact(nonce, "N", out parsed);
    }
    private static bool MatchesHandshakeNonce(string expected, string received) {
        return ValidHandshakeNonce(expected) && ValidHandshakeNonce(received) && string.Equals(expected, received, StringComparison.Ordinal);
    }

    private void InitializeClientCompatibility() {
        // Read once here and copied into each gate's Required flag when the peer connects.
        m_requireMatchingClient = Config.Bind("Server", "RequireMatchingClient", true, "Server setting: require Admin Manager with the same version and DLL build before admitting clients. False allows missing/mismatched clients; remote features may be unavailable. Restart the host/server after changing this setting.");
        try {
            string location = typeof(Plugin).Assembly.Location;
            if (string.IsNullOrEmpty(location)) location = Info.Location;
            // BitConverter gives "AB-CD-..." so hyphens are removed and the text lowercased,
            // giving 64 characters; if this throws, the field keeps its earlier value, and one
            // that is not 64 hex characters fails every MatchingClientBuild check.
            using (var stream = File.OpenRead(location))
            using (var sha = SHA256.Create()) m_buildFingerprint = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        } catch (Exception e) { Log.LogError("Cannot fingerprint Admin Manager; required-mode connections will be rejected: " + e.Message); }
        // The handle is kept so peer info held back during the handshake can be replayed later;
        // throwing stops initialization before any patch is applied.
        m_nativePeerInfo = AccessTools.Method(typeof(ZNet), "RPC_PeerInfo", new Type[] { typeof(ZRpc), typeof(ZPackage) });
        if (m_nativePeerInfo == null) throw new MissingMethodException("ZNet.RPC_PeerInfo");
        // Priority.First puts the gate ahead of other prefixes, so its RPCs are registered before
        // other code handles the new peer.
        m_harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection", new Type[] { typeof(ZNetPeer) }), prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), "ClientConnectionPrefix")) { priority = Priority.First }, postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), "ClientConnectionPostfix")));
        m_harmony.Patch(m_nativePeerInfo, prefix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), "ClientPeerInfoPrefix")) { priority = Priority.First }, postfix: new HarmonyMethod(AccessTools.Method(typeof(Plugin), "ClientPeerInfoPostfix")));
    }

    private static void ClientConnectionPrefix(ZNet __instance, ZNetPeer peer) {
        // Runs on both server and client; only the server marks a gate as Required.
        if (m_instance == null || peer?.m_rpc == null) return;
        var gate = new ClientGate { Net = __instance, Peer = peer, Nonce = Guid.NewGuid().ToString("N"), Required = __instance.IsServer() && m_instance.m_requireMatchingClient.Value };
        // Keyed by the peer's ZRpc because every handshake RPC handler receives only that object.
        m_instance.m_clientGates[peer.m_rpc] = gate;
        // Clears a notice left from an earlier connection attempt on the client.
        if (!__instance.IsServer()) m_instance.m_connectionNotice = "";
        peer.m_rpc.Register<ZPackage>("AdminManager_ClientChallenge", RPC_ClientChallenge);
        peer.m_rpc.Register<ZPackage>("AdminManager_ClientHello", RPC_ClientHello);
        peer.m_rpc.Register<string>("AdminManager_ClientRejected", RPC_ClientRejected);
    }

    private static void ClientConnectionPostfix(ZNet __instance, ZNetPeer peer) {
        // The challenge is sent from the postfix, after the native connection setup has run.
        if (m_instance == null || !__instance.IsServer() || peer?.m_rpc == null || !m_instance.m_clientGates.TryGetValue(peer.m_rpc, out var gate)) return;
        // Field order must match the reads in RPC_ClientChallenge: protocol, nonce, version,
        // fingerprint, required flag.
        var package = new ZPackage(); package.Write(ClientHandshakeProtocol); package.Write(gate.Nonce); package.Write(PluginVersion); package.Write(m_instance.m_buildFingerprint); package.Write(gate.Required);
        peer.m_rpc.Invoke("AdminManager_ClientChallenge", package);
    }

        private static void RPC_ClientChallenge(ZRpc rpc, ZPackage package) {
        // Client side only; a gate whose ZNet is not the current instance belongs to an earlier
        // session and is ignored.
        if (m_instance == null || !m_instance.m_clientGates.TryGetValue(rpc, out var gate) || gate.Net != ZNet.instance || gate.Net.IsServer() || gate.Rejected) return;
        // The size cap limits the input before any field is read.
        if (package == null || package.Size() > 512) return;
        try {
            int protocol = package.ReadInt(); string nonce = package.ReadString(); string version = package.ReadString(); string hash = package.ReadString(); bool serverRequired = package.ReadBool();
            // Trailing bytes left after the last read make the packet invalid; the version length
            // is capped because it is shown in the notice.
            if (package.GetPos() != package.Size() || !ValidHandshakeNonce(nonce) || version.Length > 32 || !ValidBuildFingerprint(hash)) return;
            // A mismatch only warns the user locally; the server still decides admission from the
            // hello below.
            if (serverRequired && (protocol != ClientHandshakeProtocol || !MatchingClientBuild(version, hash, PluginVersion, m_instance.m_buildFingerprint)))
                // Incompatible local installation. Do not reject the server.
                m_instance.m_connectionNotice = "This server requires Admin Manager " + version + " with the exact same build. Install the server owner's package and restart Valheim.";
            // The server nonce is echoed back so the server can tie this hello to the challenge it
            // sent on this connection.
            var reply = new ZPackage(); reply.Write(ClientHandshakeProtocol); reply.Write(nonce); reply.Write(PluginVersion); reply.Write(m_instance.m_buildFingerprint); rpc.Invoke("AdminManager_ClientHello", reply);
        } catch (Exception e) { Log.LogWarning("Invalid Admin Manager server handshake: " + e.Message); }
    }

        private static void RPC_ClientHello(ZRpc rpc, ZPackage package) {
        // Server side only; the Verified check keeps a repeated hello from replaying held peer
        // info a second time.
        if (m_instance == null || !m_instance.m_clientGates.TryGetValue(rpc, out var gate) || gate.Net != ZNet.instance || !gate.Net.IsServer() || gate.Rejected || gate.Verified) return;
        if (package == null || package.Size() > 512) return;
        try {
            int protocol = package.ReadInt(); string nonce = package.ReadString(); string version = package.ReadString(); string hash = package.ReadString();
            // A wrong nonce is ignored without rejection; a required client then hits its deadline
            // in UpdateConnectionChecks.
            if (package.GetPos() != package.Size() || !MatchesHandshakeNonce(gate.Nonce, nonce)) return;
            bool exact = protocol == ClientHandshakeProtocol && MatchingClientBuild(PluginVersion, m_instance.m_buildFingerprint, version, hash);
            if (!exact && gate.Required) { m_instance.RejectClient(gate, "Incompatible Admin Manager build. Install Admin Manager " + PluginVersion + " from the server owner and restart Valheim."); return; }
            // In optional mode a mismatched client stays unverified but is still admitted, because
            // ClientAdmissionAllowed ignores Verified when not required.
            gate.Verified = exact; if (!exact) Log.LogWarning("Optional Admin Manager client build differs; remote tools may be unavailable.");
            // Pending is cleared before the replay so the held package is passed only once; the
            // replay reaches ClientPeerInfoPrefix again, which lets it through now that admission
            // is allowed.
            if (ClientAdmissionAllowed(gate.Required, gate.Verified, gate.Rejected) && gate.Pending != null) { var pending = gate.Pending; gate.Pending = null; m_instance.m_nativePeerInfo.Invoke(gate.Net, new object[] { rpc, pending }); }
        } catch (Exception e) { Log.LogWarning("Invalid Admin Manager client handshake: " + e.Message); if (gate.Required) m_instance.RejectClient(gate, "Invalid Admin Manager handshake. Install the server owner's Admin Manager " + PluginVersion + " build and restart Valheim."); }
    }

    private static bool ClientPeerInfoPrefix(ZNet __instance, ZRpc rpc, ZPackage pkg) {
        if (m_instance == null || !__instance.IsServer()) return true;
        // A connection without a gate passes only when the server does not require a matching
        // client.
        if (!m_instance.m_clientGates.TryGetValue(rpc, out var gate)) return !m_instance.m_requireMatchingClient.Value;
        // Returning false skips the native handler, which drops peer info after rejection and
        // repeats after admission.
        if (gate.Rejected || gate.Admitted) return false;
        if (ClientAdmissionAllowed(gate.Required, gate.Verified, gate.Rejected)) return true;
        // Only the first peer info is held, and the 10-second deadline starts from it.
        if (gate.Pending == null) {
            if (pkg == null || pkg.Size() > 65536) { m_instance.RejectClient(gate, "Invalid connection information."); return false; }
            // The bytes are copied and the read position restored so the replay reads from where
            // the native handler would have started.
            int pos = pkg.GetPos(); gate.Pending = new ZPackage(pkg.GetArray()); gate.Pending.SetPos(pos); gate.Deadline = Time.unscaledTime + 10f;
        }
        return false;
    }

    private static void ClientPeerInfoPostfix(ZNet __instance, ZRpc rpc) {
        // Admitted is set only if the native handler made the peer ready, so a failed attempt can
        // still be retried.
        if (m_instance != null && __instance.IsServer() && m_instance.m_clientGates.TryGetValue(rpc, out var gate) && gate.Peer.IsReady()) gate.Admitted = true;
    }

        private void RejectClient(ClientGate gate, string reason) {
        // Repeat calls do nothing, so the reason is sent and logged once.
        if (gate.Rejected) return;
        // The one-second delay lets the reason and error RPCs reach the client before
        // UpdateConnectionChecks disconnects it.
        gate.Rejected = true; gate.Pending = null; gate.DisconnectAt = Time.unscaledTime + 1f;
        Log.LogWarning("Admin Manager connection rejected (" + gate.Peer.m_socket?.GetHostName() + "): " + reason);
        gate.Peer.m_rpc.Invoke("AdminManager_ClientRejected", reason); gate.Peer.m_rpc.Invoke("Error", 3);
    }

        private static void RPC_ClientRejected(ZRpc rpc, string reason) {
        // Client side only; empty or over-long reasons are ignored because the reason is shown in
        // the notice.
        if (m_instance == null || !m_instance.m_clientGates.TryGetValue(rpc, out var gate) || gate.Net != ZNet.instance || gate.Net.IsServer() || string.IsNullOrEmpty(reason) || reason.Length > 512) return;
        gate.Rejected = true; m_instance.m_connectionNotice = reason;
        Log.LogWarning("Server rejected Admin Manager connection: " + reason);
        // Sets the game's own connection status to a version error for this disconnect.
        ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);
    }

        private void UpdateConnectionChecks() {
        // A snapshot copy lets entries be removed while looping.
        foreach (var entry in m_clientGates.ToArray()) {
            var gate = entry.Value;
            // Gates whose ZNet was replaced or whose peer has left are dropped on both server and
            // client.
            if (gate.Net == null || gate.Net != ZNet.instance || !gate.Net.GetPeers().Contains(gate.Peer)) { m_clientGates.Remove(entry.Key); continue; }
            if (!gate.Net.IsServer()) continue;
            // Example: peer info held at t=100 sets the deadline to 110; with no valid hello, the
            // client is rejected at 110 and disconnected about a second later.
            if (!gate.Rejected && gate.Required && !gate.Verified && gate.Pending != null && Time.unscaledTime >= gate.Deadline) RejectClient(gate, "Admin Manager " + PluginVersion + " is required. Install the server owner's matching build and restart Valheim.");
            if (gate.Rejected && Time.unscaledTime >= gate.DisconnectAt) { gate.Net.Disconnect(gate.Peer); m_clientGates.Remove(entry.Key); }
        }
    }

    private void DrawConnectionNotice() {
        if (string.IsNullOrEmpty(m_connectionNotice)) return;
        // A lower GUI.depth draws above other OnGUI output; the old depth is restored at the end.
        int oldDepth = GUI.depth; GUI.depth = -2000;
        // Example: on a 400-pixel-wide screen the box is 376 wide with 12 pixels of margin on each
        // side.
        float width = Math.Min(560f, Screen.width - 24f); Rect rect = new Rect((Screen.width - width) * 0.5f, 24f, width, 130f);
        GUI.Box(rect, ""); GUI.Label(new Rect(rect.x + 12f, rect.y + 8f, width - 24f, 26f), "Admin Manager — connection requirement");
        // Rich text is off so the reason text from the server is shown literally.
        GUI.Label(new Rect(rect.x + 12f, rect.y + 36f, width - 24f, 54f), m_connectionNotice, new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false });
        if (GUI.Button(new Rect(rect.xMax - 112f, rect.yMax - 32f, 100f, 24f), "Dismiss")) m_connectionNotice = "";
        GUI.depth = oldDepth;
    }

            private void RegisterFeatures()
            {
                RegisterInventory(); RegisterWorldSettings(); RegisterResources(); RegisterInvisibility(); RegisterFreeze(); RegisterQuarantine(); RegisterInventoryModeration();
                // Needs ZRoutedRpc.instance to exist; the names must match the strings used in
                // SendFeature and Reply.
                var routed = ZRoutedRpc.instance;
                routed.Register<string, bool>("AdminManager_Feedback", RPC_Feedback);
                routed.Register<string, float>("AdminManager_Area", RPC_Area);
                routed.Register<long, bool>("AdminManager_Teleport", RPC_Teleport);
                routed.Register<int, Vector3, Quaternion>("AdminManager_TeleportApply", RPC_TeleportApply);
                routed.Register<int, bool>("AdminManager_TeleportResult", RPC_TeleportResult);
                routed.Register("AdminManager_GetRoster", RPC_GetRoster);
                routed.Register<string>("AdminManager_Roster", RPC_Roster);
                routed.Register<long>("AdminManager_OfflineBan", RPC_OfflineBan);
                routed.Register("AdminManager_SaveWorld", RPC_SaveWorld);
            }

            /// <summary>
            /// Clears per-session state; zeroed timers let roster scans, requests and saves run at
            /// once in the next session.
            /// </summary>
            private void ResetFeatures() { m_previewPlayerInstanceId = 0; ResetModeration(); ResetWorldSettings(); ResetQuarantine(); ResetInvisibility(); ResetResources(); m_inventoryRequests.Clear(); m_inventoryCooldowns.Clear(); m_inventoryTarget = 0L; m_inventoryCharacter = ZDOID.None; m_inventoryPreview = null; m_knownPlayers.Clear(); m_pendingTeleports.Clear(); m_offlineSelection = 0L; m_teleportSelection = 0L; m_nextRosterScan = m_nextRosterSave = m_nextRosterRequest = m_nextWorldSave = 0f; m_feedback = ""; }

    /// <summary>
    /// A message stays visible for 12 seconds from the time it is set.
    /// </summary>
    private static void Feedback(string message, bool error = false) { if (m_instance == null) return; m_instance.m_feedback = message; m_instance.m_feedbackError = error; m_instance.m_feedbackUntil = Time.unscaledTime + 12f; }
    /// <summary>
    /// On a host the sender can be the server itself, which gets local feedback; peers that have
    /// left are skipped.
    /// </summary>
    private static void Reply(long peer, string message, bool error = false) { if (ZNet.instance == null || !ZNet.instance.IsServer()) return; if (peer == ServerPeerId()) Feedback(message, error); else if (ZNet.instance.GetPeer(peer) != null) ZRoutedRpc.instance.InvokeRoutedRPC(peer, "AdminManager_Feedback", message, error); }
    /// <summary>
    /// Feedback is accepted only when it comes from the server.
    /// </summary>
    private static void RPC_Feedback(long sender, string message, bool error) { if (IsServerMessage(sender)) Feedback(message, error); }

    private void DrawFeedback() {
        // A fixed-height label is still drawn when the message has expired, which keeps the layout
        // from shifting.
        string text = Time.unscaledTime <= m_feedbackUntil ? m_feedback : "";
        GUIStyle style = new GUIStyle(GUI.skin.label) { wordWrap = true, richText = false }; style.normal.textColor = m_feedbackError ? new Color(1f, 0.55f, 0.40f) : new Color(0.65f, 1f, 0.65f);
        GUILayout.Label(text, style, GUILayout.Height(28f));
    }

    private void SendFeature(string rpc, params object[] args) {
        if (ZNet.instance == null || ZRoutedRpc.instance == null) { Feedback("Load a world before using this action.", true); return; }
        Feedback("Waiting for the server...");
        // A remote client always sends through the routed RPC; a host calls the handler directly
        // with its own peer id.
        if (!ZNet.instance.IsServer()) { ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), rpc, args); return; }
        long me = ServerPeerId();
        // The casts need args boxed as exactly those types, for example a long player id and a
        // float radius.
        if (rpc == "AdminManager_Area") RPC_Area(me, (string)args[0], (float)args[1]);
        else if (rpc == "AdminManager_Teleport") RPC_Teleport(me, (long)args[0], (bool)args[1]);
        else if (rpc == "AdminManager_SaveWorld") RPC_SaveWorld(me);
        else if (rpc == "AdminManager_OfflineBan") RPC_OfflineBan(me, (long)args[0]);
    }
    /// <summary>
    /// NaN and infinity are rejected outright; the 5 to 100 range matches the radius slider.
    /// </summary>
    private static bool ValidRadius(float radius) { return !float.IsNaN(radius) && !float.IsInfinity(radius) && radius >= 5f && radius <= 100f; }
    private static bool IsAreaCommand(string command) { return command == "removedrops" || command == "tame" || command == "killall" || command == "killenemies"; }
    /// <summary>
    /// Looks for a loaded character first, then falls back to the peer's character ZDO.
    /// </summary>
    private static bool TryPlayerLocation(long pid, out Vector3 position, out Quaternion rotation) {
        position = Vector3.zero; rotation = Quaternion.identity; if (pid == 0L) return false;
        Player online = FindPlayerById(pid); if (online != null) { position = online.transform.position; rotation = online.transform.rotation; return true; }
        if (ZNet.instance == null) return false;
        // Bring must also work for off-screen online players.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (PeerPlayerId(peer) == pid && !peer.m_characterID.IsNone()) {
            ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID); if (zdo == null) return false; position = zdo.GetPosition(); rotation = zdo.GetRotation(); return true;
        }
        return false;
    }
    /// <summary>
    /// Runs on the server; the centre is the sender's own character position.
    /// </summary>
    private static void RPC_Area(long sender, string command, float radius) {
        if (DenyQuarantined(sender)) return;
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return; if (!IsAreaCommand(command) || !ValidRadius(radius)) { Reply(sender, "Invalid area action or radius.", true); return; }
        // Admins pass without the per-command permission.
        long pid = PlayerIdOfPeer(sender); if (!IsAdminSender(sender) && !HasPerm(pid, command)) { Reply(sender, "Permission denied.", true); return; }
        if (!TryPlayerLocation(pid, out Vector3 center, out _)) { Reply(sender, "Your character is not ready.", true); return; }
        try {
            if (command == "tame") { Tameable.TameAllInArea(center, radius); Reply(sender, "Tame applied to eligible loaded creatures within " + radius.ToString("0") + " m."); return; }
            // Comparing squared distances avoids a square root; a radius of 20 compares against
            // 400.
            int count = 0; float radiusSqr = radius * radius;
            if (command == "removedrops") {
                var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
                // Ownership is claimed first because only the owner can destroy the networked
                // object; drops that stay owned elsewhere are not counted.
                foreach (ItemDrop item in drops) if (item != null && (item.transform.position - center).sqrMagnitude <= radiusSqr) { ZNetView nview = item.GetComponent<ZNetView>(); if (nview == null || !nview.IsValid()) continue; nview.ClaimOwnership(); if (nview.IsOwner()) { ZNetScene.instance.Destroy(item.gameObject); count++; } }
                Reply(sender, "Removed " + count + " loaded item stacks within " + radius.ToString("0") + " m."); return;
            }
            // The list is copied because damage can remove characters from the live list mid-loop.
            foreach (Character c in new List<Character>(Character.GetAllCharacters())) {
                // Players and characters that have a Piece component are skipped.
                if (c == null || c.IsPlayer() || c.GetComponent<Piece>() != null) continue;
                // killenemies spares tamed creatures; killall does not.
                if (command == "killenemies" && c.IsTamed()) continue;
                if ((c.transform.position - center).sqrMagnitude > radiusSqr) continue;
                c.Damage(new HitData(1e10f)); count++;
            }
            Reply(sender, "Damage sent to " + count + " loaded creatures within " + radius.ToString("0") + " m.");
        } catch (Exception e) { Log.LogWarning("Area action failed: " + e); Reply(sender, "Area action failed; check the server log.", true); }
    }
    private void DrawWorldTools(bool admin) {
        if (!admin) return;
        if (GUILayout.Button("Save World", m_buttonStyle, GUILayout.Height(32f))) SendFeature("AdminManager_SaveWorld");
        GUILayout.Space(10f);
    }
    private void DrawAreaTools() {
        // Shown when the user has any one of the four area permissions.
        if (!CanUse("removedrops") && !CanUse("tame") && !CanUse("killall") && !CanUse("killenemies")) return;
        GUILayout.Space(14f); GUILayout.Label("Area actions", m_centerLabel);
        GUILayout.Label("Action radius: " + m_actionRadius.ToString("0") + " m", m_centerLabel);
        // Rounding snaps the slider to whole meters; this one radius is shared by all four area
        // actions.
        GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); m_actionRadius = Mathf.Round(GUILayout.HorizontalSlider(m_actionRadius, 5f, 100f, GUILayout.Width(300f))); GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
        GUILayout.Label("Applies to Remove Drops, Tame, Kill All and Kill Enemies in loaded areas.", m_centerLabel);
    }
    private static void RPC_SaveWorld(long sender) {
        if (DenyQuarantined(sender)) return;
        // Saving is limited to admins; per-command permissions do not apply.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null) return; if (!IsAdminSender(sender)) { Reply(sender, "Permission denied: only admins can save the world.", true); return; }
        // A 15-second cooldown follows each attempt that gets past the hard-save block.
        if (Time.unscaledTime < m_instance.m_nextWorldSave) { Reply(sender, "A save was recently requested; wait a few seconds.", true); return; }
        try {
            if (ZNet.instance.HardSaveBlock()) { Reply(sender, "Valheim is delaying another save; try again later.", true); return; }
            // The WorldSaveStarted event shows whether the call actually began a save; the finally
            // block removes the handler even if the call throws.
            bool started = false; Action markStarted = () => { started = true; };
            ZNet.WorldSaveStarted += markStarted;
            try { ZNet.instance.SaveWorldAndPlayerProfiles(); }
            finally { ZNet.WorldSaveStarted -= markStarted; }
            // The cooldown is set whether or not the save started.
            m_instance.m_nextWorldSave = Time.unscaledTime + 15f;
            Reply(sender, started ? "World save started. Valheim will report completion." : "Valheim did not start the save; check its messages and server log.", !started);
        } catch (Exception e) { Log.LogWarning("Save World failed: " + e); Reply(sender, "World save request failed.", true); }
    }
    private void DrawTeleportTools(long pid, float available = 0f) {
        // Without a given width the group uses the window width minus 100, with a minimum of 200.
        float width = available > 0f ? available : Math.Max(200f, m_window.width - 100f);
        // Id zero and the local player are not valid targets.
        bool valid = pid != 0L && pid != (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
        DrawActionGroup("Teleport", width,
            new PlayerPanelAction("Teleport to Player", () => SendFeature("AdminManager_Teleport", pid, false), valid, false, "teleport"),
            new PlayerPanelAction("Bring Player", () => SendFeature("AdminManager_Teleport", pid, true), valid, false, "bring"));
    }
    private void DrawOnlineTeleportSelector() {
        // Lists online players whose characters are not loaded locally, so they can be targeted
        // only by id.
        List<KnownPlayer> online = new List<KnownPlayer>(); foreach (KnownPlayer known in m_knownPlayers.Values) if (IsOnline(known.Id) && FindPlayerById(known.Id) == null) online.Add(known); if (online.Count == 0) return;
        GUILayout.Space(10f); GUILayout.Label("Other online players (outside character view)", m_centerLabel);
        // Names are sorted ignoring case, giving a stable button order between frames.
        online.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        // Selecting a player also requests their inventory, so the preview below can fill in.
        int rendered = 0; foreach (KnownPlayer known in online) { if (!IsOnline(known.Id)) continue; if (Player.m_localPlayer != null && known.Id == Player.m_localPlayer.GetPlayerID()) continue; rendered++; if (GUILayout.Button(known.Name, known.Id == m_teleportSelection ? m_tabActive : m_buttonStyle, GUILayout.Height(28f))) { m_teleportSelection = known.Id; RequestInventory(known.Id); } }
        if (rendered == 0) GUILayout.Label("No other online players.", m_centerLabel);
        // The tools are drawn only while the selected player is still online.
        if (m_teleportSelection != 0L && IsOnline(m_teleportSelection)) { DrawTeleportTools(m_teleportSelection); DrawDistantFreezeTools(m_teleportSelection); DrawInventoryPreview(m_teleportSelection); }
    }
        }
    }
