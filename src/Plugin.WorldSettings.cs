/*
 * Lets the host or a Valheim server admin view and change the world's modifier settings from an
 * in-game tab, with the server holding the authoritative values. The client asks for a snapshot
 * through a routed RPC; the server checks the sender, rate-limits it and replies with a
 * fingerprint plus each setting's id, name, default, current choice and choices. The client
 * validates that package and keeps it in m_worldView, while edits go into m_worldDraft. Confirming
 * sends the fingerprint and draft back; the server applies them only if the fingerprint still
 * matches, then marks a world save that UpdateWorldSettings performs later. The field declarations
 * at the end also hold state used by other parts of the class.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using GUIFramework;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Fills m_worldCatalog from KeySlider objects, rescanning at most once every 5 seconds of
        /// unscaled time and stopping once 9 settings are known, which is the same cap the send and
        /// receive paths enforce.
        /// </summary>
        private void CaptureWorldCatalog()
        {
            if (m_worldCatalog.Count >= 9 || Time.unscaledTime < m_nextWorldCatalogScan) return;
            m_nextWorldCatalogScan = Time.unscaledTime + 5f;
            // If the static m_modifiers field is missing or null, the pattern match fails and only
            // the scene-wide search below runs.
            if (AccessTools.Field(typeof(ServerOptionsGUI), "m_modifiers")?.GetValue(null) is KeyUI[] options)
                foreach (var option in options)
                    if (option is KeySlider slider) CaptureWorldSlider(slider);
            // FindObjectsOfTypeAll also returns inactive objects, and sliders whose lower-cased
            // modifier id is already catalogued are skipped.
            foreach (var slider in Resources.FindObjectsOfTypeAll<KeySlider>())
                if (!m_worldCatalog.ContainsKey(slider.m_modifier.ToString().ToLowerInvariant()))
                    CaptureWorldSlider(slider);
        }

        private bool IsLocalWorldAdmin()
        { return !LocalQuarantined && ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
        /// <summary>
        /// When no plugin instance exists, the quarantine check is skipped and only host or admin
        /// status decides.
        /// </summary>
        private static bool WorldAdminSender(long sender)
        { return IsHostOrServerAdmin(sender) && (m_instance == null || !m_instance.PeerQuarantined(sender)); }

        /// <summary>
        /// The names registered here must match the strings passed to InvokeRoutedRPC elsewhere in
        /// this class.
        /// </summary>
        private void RegisterWorldSettings()
        {
            ZRoutedRpc.instance.Register("AdminManager_GetWorldSettings", RPC_GetWorldSettings);
            ZRoutedRpc.instance.Register<ZPackage>("AdminManager_WorldSettingsSnapshot", RPC_WorldSettingsSnapshot);
            ZRoutedRpc.instance.Register<ZPackage>("AdminManager_SetWorldSettings", RPC_SetWorldSettings);
        }

        /// <summary>
        /// Runs only on the server and silently drops requests from non-admins or from senders
        /// asking again within half a second.
        /// </summary>
        private static void RPC_GetWorldSettings(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null || !WorldAdminSender(sender)) return;
            // For example, a request at t=10.0 stores 10.5, so a second request at 10.3 is ignored
            // and one at 10.6 is answered.
            if (m_instance.m_worldRequestTimes.TryGetValue(sender, out float next) && Time.unscaledTime < next) return;
            m_instance.m_worldRequestTimes[sender] = Time.unscaledTime + .5f;
            m_instance.SendWorldSettings(sender, false);
        }

        /// <summary>
        /// Writes the snapshot as: applied flag, fingerprint, count, then per setting its id, name,
        /// default, detected current choice, choice count and id/name pairs, in WorldSettingOrder
        /// order. ReceiveWorldSettings reads exactly count entries and rejects leftover bytes, so
        /// the count and the entries written have to agree.
        /// </summary>
        private void SendWorldSettings(long peer, bool applied)
        {
            if (ZoneSystem.instance == null || ZNet.World == null)
            { Reply(peer, "World settings are not ready yet.", true); return; }
            CaptureWorldCatalog();
            var keys = ZoneSystem.instance.GetGlobalKeys();
            var p = new ZPackage();
            p.Write(applied); p.Write(WorldSettingsFingerprint(keys, m_worldCatalog.Values, WorldKey())); p.Write(m_worldCatalog.Count);
            foreach (var id in WorldSettingOrder) if (m_worldCatalog.TryGetValue(id, out WorldSetting setting))
            { p.Write(id); p.Write(setting.Name); p.Write(setting.Default); p.Write(DetectWorldChoice(setting, keys)); p.Write(setting.Choices.Count); foreach (var c in setting.Choices) { p.Write(c.Id); p.Write(c.Name); } }
            // When the requester is the server's own peer, the package is rewound and handled
            // locally instead of being routed.
            if (peer == ServerPeerId()) { p.SetPos(0); ReceiveWorldSettings(p); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, "AdminManager_WorldSettingsSnapshot", p);
        }

        private static void RPC_WorldSettingsSnapshot(long sender, ZPackage packet)
        { if (IsServerMessage(sender) && m_instance != null) m_instance.ReceiveWorldSettings(packet); }

        /// <summary>
        /// Accepts a snapshot only for a local admin and only if every check passes: total size up
        /// to 32768 bytes, 1 to 9 settings, known and unique ids, names up to 128 characters, 2 to
        /// 16 unique choices with 1-to-32-character ids, a default among the choices and a current
        /// value that is empty or among them. Any failed check returns without touching the view.
        /// </summary>
        private void ReceiveWorldSettings(ZPackage packet)
        {
            if (!IsLocalWorldAdmin() || packet == null || packet.Size() > 32768) return;
            try
            {
                bool applied = packet.ReadBool(); string fp = packet.ReadString(); int count = packet.ReadInt(); if (!ValidBuildFingerprint(fp) || count < 1 || count > 9) return;
                var incoming = new List<WorldSetting>();
                for (int i = 0; i < count; i++)
                {
                    var s = new WorldSetting { Id = packet.ReadString(), Name = packet.ReadString(), Default = packet.ReadString(), Current = packet.ReadString() }; int choices = packet.ReadInt();
                    if (!WorldSettingOrder.Contains(s.Id) || incoming.Any(x => x.Id == s.Id) || s.Name.Length > 128 || choices < 2 || choices > 16) return;
                    for (int j = 0; j < choices; j++) { var c = new WorldChoice { Id = packet.ReadString(), Name = packet.ReadString() }; if (c.Id.Length < 1 || c.Id.Length > 32 || c.Name.Length > 256 || s.Choices.Any(x => x.Id == c.Id)) return; s.Choices.Add(c); }
                    if (!s.Choices.Any(c => c.Id == s.Default) || (s.Current != "" && !s.Choices.Any(c => c.Id == s.Current))) return;
                    incoming.Add(s);
                }
                // Extra bytes after the last setting mean the layout does not match, so the whole
                // package is dropped.
                if (packet.GetPos() != packet.Size()) return;
                // An applied reply means the draft was accepted, so it is cleared before the new
                // values are shown.
                if (applied) { m_worldDraft.Clear(); m_worldConfirm = m_worldApplyPending = m_worldStale = false; Feedback("World settings applied live. A world save is queued.", false); }
                // If the admin has unsent edits and the server values changed underneath them, the
                // old view is kept and the tab is marked stale, so the draft is never shown
                // against values it was not made from.
                if (m_worldDraft.Count > 0 && fp != m_worldFingerprint) { m_worldStale = true; m_worldApplyPending = m_worldConfirm = false; return; }
                m_worldView.Clear(); m_worldView.AddRange(incoming); m_worldFingerprint = fp;
            }
            catch (Exception ex) { Log.LogWarning("Invalid world settings snapshot: " + ex.Message); }
        }

        /// <summary>
        /// Server handler for apply requests, checked in order: server only, quarantine, admin
        /// rights, world ready, size up to 4096 bytes. The request is the fingerprint, a count of 1
        /// to 9, then id/choice pairs, each up to 32 characters and with no repeated id.
        /// </summary>
        private static void RPC_SetWorldSettings(long sender, ZPackage packet)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null) return;
            if (DenyQuarantined(sender)) return;
            if (!WorldAdminSender(sender)) { Reply(sender, "Only the host and Valheim server admins can change world settings.", true); return; }
            if (ZoneSystem.instance == null || ZNet.World == null || packet == null || packet.Size() > 4096) return;
            try
            {
                string fp = packet.ReadString(); int count = packet.ReadInt(); if (!ValidBuildFingerprint(fp) || count < 1 || count > 9) throw new FormatException("Invalid world settings request.");
                var selected = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < count; i++) { string id = packet.ReadString(), choice = packet.ReadString(); if (id.Length > 32 || choice.Length > 32 || selected.ContainsKey(id)) throw new FormatException("Invalid setting selection."); selected.Add(id, choice); }
                if (packet.GetPos() != packet.Size()) throw new FormatException("Unexpected settings data.");
                var current = ZoneSystem.instance.GetGlobalKeys();
                // For example, if another admin applied a change after this snapshot was taken,
                // the fingerprints differ, so the request is refused and a fresh snapshot is sent
                // instead.
                if (fp != WorldSettingsFingerprint(current, m_instance.m_worldCatalog.Values, WorldKey())) { Reply(sender, "World settings changed since you opened them. Refresh before applying.", true); m_instance.SendWorldSettings(sender, false); return; }
                var desired = BuildWorldKeyChanges(current, m_instance.m_worldCatalog, selected);
                // The key set read before applying is reapplied if applying throws, and the
                // exception is rethrown so the outer catch logs it and tells the sender.
                try { m_instance.ApplyWorldKeySet(desired); } catch { m_instance.ApplyWorldKeySet(new HashSet<string>(current, StringComparer.Ordinal)); throw; }
                // The save itself is deferred to UpdateWorldSettings rather than done inside the
                // RPC.
                m_instance.m_worldSavePending = true; Log.LogInfo("World settings changed by " + sender + ": " + string.Join(", ", selected.Select(c => c.Key + "=" + c.Value)));
                m_instance.SendWorldSettings(sender, true);
            }
            catch (Exception ex) { Log.LogWarning("World settings apply failed: " + ex.Message); Reply(sender, "Could not apply world settings. Refresh to inspect the current values.", true); }
        }

        /// <summary>
        /// Makes the live global keys equal the desired set by difference: for example, current {a,
        /// b} and desired {b, c} removes a and adds c, with ordinal comparison. Rates are then
        /// recomputed and the key list is sent through the reflected method with a peer argument of
        /// 0.
        /// </summary>
        private void ApplyWorldKeySet(HashSet<string> desired)
        {
            var current = new HashSet<string>(ZoneSystem.instance.GetGlobalKeys(), StringComparer.Ordinal);
            foreach (var key in current.Except(desired)) m_removeWorldKey.Invoke(ZoneSystem.instance, new object[] { key, true });
            foreach (var key in desired.Except(current)) m_addWorldKey.Invoke(ZoneSystem.instance, new object[] { key, true });
            ZoneSystem.instance.UpdateWorldRates(); m_sendWorldKeys.Invoke(ZoneSystem.instance, new object[] { 0L });
        }

        private void UpdateWorldSettings(bool server)
        {
            // Waits while a save is already running, and the pending flag is cleared after success
            // or failure so a failing save is not retried every call.
            if (!server || !m_worldSavePending || ZNet.instance.IsSaving()) return;
            try { ZNet.instance.SaveWorldAndPlayerProfiles(); m_worldSavePending = false; }
            catch (Exception ex) { m_worldSavePending = false; Log.LogWarning("World settings save request failed; use Save World: " + ex.Message); }
        }

        /// <summary>
        /// Clears all world-settings view, draft, rate-limit and flag state so the next open starts
        /// from a fresh snapshot.
        /// </summary>
        private void ResetWorldSettings()
        { m_worldView.Clear(); m_worldDraft.Clear(); m_worldRequestTimes.Clear(); m_worldFingerprint = ""; m_nextWorldRefresh = m_worldApplyDeadline = 0f; m_worldStale = m_worldConfirm = m_worldApplyPending = m_worldSavePending = false; }
        /// <summary>
        /// An id not among the choices, including an empty current value, is shown as the custom
        /// label, and names are localized only when Localization exists.
        /// </summary>
        private string WorldChoiceName(WorldSetting setting, string value) { var c = setting.Choices.Find(x => x.Id == value); string name = c != null ? c.Name : "Custom (outside standard options)"; return Localization.instance == null ? name : Localization.instance.Localize(name); }
        /// <summary>
        /// Discarding drops the draft and clears the stale and confirm flags. The next automatic
        /// refresh is pushed 5 seconds ahead, and on the host the handler is called directly with
        /// the server's own id, so the admin check and rate limit still apply.
        /// </summary>
        private void RequestWorldSettings(bool discard)
        { if (discard) { m_worldDraft.Clear(); m_worldConfirm = m_worldApplyPending = m_worldStale = false; } m_nextWorldRefresh = Time.unscaledTime + 5f; if (ZNet.instance.IsServer()) RPC_GetWorldSettings(ServerPeerId()); else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_GetWorldSettings"); }

        /// <summary>
        /// Drawn every GUI pass: it requests a snapshot every 5 seconds and turns an apply with no
        /// reply within its deadline into the stale state.
        /// </summary>
        private void DrawWorldSettingsTab(float available)
        {
            if (!IsLocalWorldAdmin()) { GUILayout.Label("Only the host and Valheim server admins can change world settings.", m_centerLabel); return; }
            if (Time.unscaledTime >= m_nextWorldRefresh) RequestWorldSettings(false);
            if (m_worldApplyPending && Time.unscaledTime > m_worldApplyDeadline) { m_worldApplyPending = false; m_worldStale = true; Feedback("No apply confirmation. Refresh to check the world settings before retrying.", true); }
            GUILayout.Label("World Settings", m_centerLabel);
            GUILayout.Label("Changes affect everyone in this world, apply live, and request a normal world save.", new GUIStyle(m_centerLabel) { wordWrap = true });
            // GUI.enabled is saved and put back after each button group so disabling these
            // controls does not affect the rest of the window.
            bool oldEnabled = GUI.enabled; GUI.enabled = oldEnabled && !m_worldApplyPending;
            if (GUILayout.Button("Refresh / discard edits", m_buttonStyle, GUILayout.Height(30))) RequestWorldSettings(true);
            GUI.enabled = oldEnabled;
            if (m_worldView.Count == 0) { GUILayout.Label("Waiting for the server's current world settings...", m_centerLabel); return; }
            // Fewer than 9 settings means the host has not yet found every slider for its catalog.
            if (m_worldView.Count < 9) GUILayout.Label("Some native slider options are not available on this host yet. Refresh after the world has loaded.", new GUIStyle(m_centerLabel) { wordWrap = true });

            GUI.enabled = oldEnabled && !m_worldApplyPending && !m_worldStale;
            // At 600 pixels or more the cards use two columns; for example, 700 available gives
            // (700 - 8) / 2 = 346 per card, while 500 gives one card of 500.
            int columns = available >= 600 ? 2 : 1; float cardW = (available - 8 * (columns - 1)) / columns;
            for (int i = 0; i < m_worldView.Count; i += columns)
            {
                GUILayout.Space(8); GUILayout.BeginHorizontal();
                for (int j = 0; j < columns && i + j < m_worldView.Count; j++) { if (j > 0) GUILayout.Space(8); DrawWorldSettingCard(m_worldView[i + j], cardW); }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(12); GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUI.enabled = oldEnabled && !m_worldApplyPending && !m_worldStale && m_worldDraft.Count > 0;
            if (GUILayout.Button("Review changes", m_buttonStyle, GUILayout.Width(160), GUILayout.Height(32))) m_worldConfirm = true;
            GUI.enabled = oldEnabled && !m_worldApplyPending && !m_worldStale;
            // StageWorldChoice drops any setting already at its default, so the review panel opens
            // only if at least one setting actually differs.
            if (GUILayout.Button("Restore defaults", m_buttonStyle, GUILayout.Width(160), GUILayout.Height(32)))
            { foreach (var s in m_worldView) StageWorldChoice(s, s.Default); m_worldConfirm = m_worldDraft.Count > 0; }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            GUI.enabled = oldEnabled;
            if (m_worldStale) GUILayout.Label("Settings changed or the result is unknown. Refresh before applying again.", new GUIStyle(m_centerLabel) { wordWrap = true });

            // Lists each drafted setting as current value to staged value before sending anything.
            if (m_worldConfirm && m_worldDraft.Count > 0)
            {
                GUILayout.Space(10); GUILayout.Label("Review changes for the whole world", m_centerLabel);
                foreach (var s in m_worldView.Where(s => m_worldDraft.ContainsKey(s.Id))) GUILayout.Label(s.Name + ": " + WorldChoiceName(s, s.Current) + " → " + WorldChoiceName(s, m_worldDraft[s.Id]), new GUIStyle(m_centerLabel) { wordWrap = true });
                GUILayout.Label("Existing items and past deaths are not changed. Raid frequency does not stop an active raid.", new GUIStyle(m_centerLabel) { wordWrap = true });
                GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
                GUI.enabled = oldEnabled && !m_worldApplyPending && !m_worldStale;
                if (GUILayout.Button("Confirm apply", m_buttonStyle, GUILayout.Width(160), GUILayout.Height(32)))
                {
                    // This layout, fingerprint then count then id/choice pairs, is exactly what
                    // RPC_SetWorldSettings reads.
                    var req = new ZPackage(); req.Write(m_worldFingerprint); req.Write(m_worldDraft.Count);
                    foreach (var kv in m_worldDraft) { req.Write(kv.Key); req.Write(kv.Value); }
                    // The 15-second deadline is checked at the top of the tab; a reply with the
                    // applied flag clears the pending state.
                    m_worldApplyPending = true; m_worldApplyDeadline = Time.unscaledTime + 15f;
                    // On the host the package is rewound and handed straight to the server handler
                    // instead of being routed.
                    if (ZNet.instance.IsServer()) { req.SetPos(0); RPC_SetWorldSettings(ServerPeerId(), req); }
                    else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_SetWorldSettings", req);
                }
                // Cancel stays usable while the view is stale, so the panel can still be closed.
                GUI.enabled = oldEnabled && !m_worldApplyPending;
                if (GUILayout.Button("Cancel", m_buttonStyle, GUILayout.Width(100), GUILayout.Height(32))) m_worldConfirm = false;
                GUI.enabled = oldEnabled; GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Shows one setting as a card, using the staged draft value if there is one and the
        /// server's current value otherwise. A setting whose only two choices are "on" and "off"
        /// gets a toggle; every other one gets a slider over the choice indices.
        /// </summary>
        private void DrawWorldSettingCard(WorldSetting setting, float width)
        {
            string selected = m_worldDraft.TryGetValue(setting.Id, out string draft) ? draft : setting.Current;
            int index = setting.Choices.FindIndex(c => c.Id == selected);
            bool boolean = setting.Choices.Count == 2 && setting.Choices.Any(c => c.Id == "on") && setting.Choices.Any(c => c.Id == "off");
            var body = new GUIStyle(m_centerLabel) { wordWrap = true, fontSize = 12, margin = new RectOffset(), padding = new RectOffset() };
            var title = new GUIStyle(body) { fontSize = 13, fontStyle = FontStyle.Bold };
            GUILayout.BeginVertical(new GUIStyle(GUI.skin.box) { margin = new RectOffset(), padding = new RectOffset(10, 10, 6, 6) }, GUILayout.Width(width), GUILayout.MinHeight(boolean ? 80 : 96));
            GUILayout.Label(setting.Name, title, GUILayout.MinHeight(20));
            GUILayout.Label("Current: " + WorldChoiceName(setting, setting.Current), body, GUILayout.MinHeight(20));
            if (!boolean && selected != setting.Current) GUILayout.Label("Selected: " + WorldChoiceName(setting, selected), body, GUILayout.MinHeight(20));
            if (boolean)
            {
                bool on = selected == "on"; bool next = GUILayout.Toggle(on, "  " + WorldChoiceName(setting, selected), GUILayout.Height(26));
                if (next != on) StageWorldChoice(setting, next ? "on" : "off");
            }
            else
            {
                // If the shown value is not a known choice, the slider starts at the default's
                // index, or at 0 if the default is also missing.
                int current = index >= 0 ? index : Math.Max(0, setting.Choices.FindIndex(c => c.Id == setting.Default));
                // GUI.changed is reset so that only this slider's movement is detected, then the
                // earlier value is ORed back for the rest of the window.
                bool oldChanged = GUI.changed; GUI.changed = false;
                float raw = GUILayout.HorizontalSlider(current, 0, setting.Choices.Count - 1, GUILayout.Height(24));
                // The slider returns a float, so it is rounded and clamped; for example, 2.6 with
                // four choices picks index 3.
                if (GUI.changed) StageWorldChoice(setting, setting.Choices[Mathf.Clamp(Mathf.RoundToInt(raw), 0, setting.Choices.Count - 1)].Id);
                GUI.changed |= oldChanged;
                if (index < 0) GUILayout.Label("Move the slider to select a standard value.", body);
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Picking the server's current value removes the draft entry, so the draft holds only real
        /// changes. Any edit closes the review panel so it never shows an outdated list.
        /// </summary>
        private void StageWorldChoice(WorldSetting setting, string choice)
        {
            if (choice == setting.Current) m_worldDraft.Remove(setting.Id); else m_worldDraft[setting.Id] = choice;
            m_worldConfirm = false;
        }

        private readonly Dictionary<long, ZDOID> m_invisiblePeers = new Dictionary<long, ZDOID>();
        private readonly HashSet<ZDOID> m_invisibleCharacters = new HashSet<ZDOID>();
        private readonly Dictionary<ZDOID, InvisibleVisual> m_invisibleVisuals = new Dictionary<ZDOID, InvisibleVisual>();
        private int m_receivedInvisibleRevision = -1;
        private readonly Dictionary<string, List<long>> m_chickenEggTimes = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> m_chickenEggAttempts = new Dictionary<string, float>(StringComparer.Ordinal);
        private string m_buildFingerprint = "";
        private string m_connectionNotice = "";
        private readonly Dictionary<ZRpc, ClientGate> m_clientGates = new Dictionary<ZRpc, ClientGate>();
        private string m_feedback = "";
        private float m_actionRadius = 30f;
        private string m_rosterSearch = "";
        private readonly Dictionary<long, KnownPlayer> m_knownPlayers = new Dictionary<long, KnownPlayer>();
        private readonly Dictionary<int, PendingTeleport> m_pendingTeleports = new Dictionary<int, PendingTeleport>();
        private readonly Dictionary<ZDOID, OwnedFreeze> m_ownedFreezes = new Dictionary<ZDOID, OwnedFreeze>();
        private readonly Dictionary<ZDOID, FreezeRequest> m_serverFreezes = new Dictionary<ZDOID, FreezeRequest>();
        private readonly Dictionary<string, ItemToken> m_itemTokens = new Dictionary<string, ItemToken>();
        private readonly Dictionary<long, InventoryAccess> m_inventoryAccess = new Dictionary<long, InventoryAccess>();
        private readonly Dictionary<int, ItemOperation> m_itemOperations = new Dictionary<int, ItemOperation>();
        private string m_itemAmount = "1";
        private readonly Dictionary<int, InventoryRequest> m_inventoryRequests = new Dictionary<int, InventoryRequest>();
        private readonly Dictionary<long, float> m_inventoryCooldowns = new Dictionary<long, float>();
        private ZDOID m_inventoryCharacter = ZDOID.None;
        private float m_previewPitch = 12f;
        private float m_previewDistance = 4.2f;
        private float m_cellW = 120f, m_cellH = 120f, m_playerCellW = 96f, m_skipHours = 6f;
        private readonly HashSet<string> m_uiIcons = new HashSet<string>();
        private readonly HashSet<string> m_uiOverlayDone = new HashSet<string>();
        private Rect m_window = new Rect(20f, 20f, 360f, 520f);
        private readonly Vector2[] m_tabScroll = new Vector2[6];
        private int m_lastPeerCount = -1;
        private readonly Dictionary<long, Dictionary<string, bool>> m_state = new Dictionary<long, Dictionary<string, bool>>();
        private readonly Dictionary<long,bool> m_allowed=new Dictionary<long,bool>();
        private readonly HashSet<string> m_quarantineAccounts = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<ZDOID> m_quarantineBots = new HashSet<ZDOID>();
        private readonly HashSet<ZDOID> m_quarantineCharacters = new HashSet<ZDOID>();
        private readonly HashSet<long> m_quarantineProfiles = new HashSet<long>();
        private readonly Dictionary<ZDOID, ChickenVisual> m_chickenVisuals = new Dictionary<ZDOID, ChickenVisual>();
        private int m_receivedQuarantineRevision = -1;
        private readonly Dictionary<long, QuarantinePending> m_quarantinePending = new Dictionary<long, QuarantinePending>();
        private readonly Dictionary<long, ResourceState> m_resourceStates = new Dictionary<long, ResourceState>();
        private ResourceState m_localResources = new ResourceState();
        private string m_carryCapacityText = "1000";
        /// <summary>
        /// Server-side settings keyed by setting id with ordinal comparison, filled by
        /// CaptureWorldCatalog and read when sending snapshots and applying changes.
        /// </summary>
        private readonly Dictionary<string, WorldSetting> m_worldCatalog = new Dictionary<string, WorldSetting>(StringComparer.Ordinal);
        /// <summary>
        /// The last snapshot accepted on this client, in the order the server sent it.
        /// </summary>
        private readonly List<WorldSetting> m_worldView = new List<WorldSetting>();
        /// <summary>
        /// Setting id to staged choice id, holding only choices that differ from the current value.
        /// </summary>
        private readonly Dictionary<string, string> m_worldDraft = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-sender time before which another snapshot request is ignored.
        /// </summary>
        private readonly Dictionary<long, float> m_worldRequestTimes = new Dictionary<long, float>();
        /// <summary>
        /// Fingerprint of the snapshot in m_worldView; it is sent back with an apply so the server
        /// can refuse edits made against outdated values.
        /// </summary>
        private string m_worldFingerprint = "";
    }
}
