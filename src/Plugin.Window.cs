/*
 * Draws the content of the admin window: a header with a close button, a tab strip, one scroll
 * area whose content depends on the selected tab, and a footer showing role and version. Which
 * tabs appear is decided each frame by IsLocalAdmin and IsLocalWorldAdmin, and a selected tab the
 * user can no longer see falls back to Commands. Command and permission cards are laid out in
 * centred rows of six and read their icons from m_icons, which LoadGameIcons fills from game data
 * once ObjectDB exists. Helpers for the Players tab manage an off-screen preview camera that
 * orbits a player under mouse drag and Ctrl+wheel.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using AdminManager.UI;
using BepInEx.Configuration;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---- GUI ----
        private void DrawWindow(int id)
        {
            // The window size is read again on every call, so resizing the window changes the
            // cell, tab and scroll-area sizes on the next repaint.
            float w = m_window.width;
            float h = m_window.height;
            GUILayout.BeginVertical();

            float contentW = w - 40f;
            // The close button is placed against the header's right edge: 44 in from xMax and 32
            // wide, so it ends 12 short of that edge, and 12 down with a height of 26 inside the
            // 50-tall header.
            Rect header = GUILayoutUtility.GetRect(contentW, 50f, GUILayout.ExpandWidth(true));
            GUI.Box(header, new GUIContent("   Admin Manager", m_sprites.Star.texture), m_headerStyle);
            if (GUI.Button(new Rect(header.xMax - 44f, header.y + 12f, 32f, 26f), "X", m_buttonStyle))
            {
                m_show = false;
            }

            Rect divider = GUILayoutUtility.GetRect(contentW, 4f, GUILayout.ExpandWidth(true));
            GUI.Box(divider, GUIContent.none, m_dividerStyle);

            // The hint text shows the configured toggle key's current value.
            GUILayout.Label("  " + m_toggleKey.Value + " toggle  |  Green = active", ValheimMenuSkin.Muted, GUILayout.Height(18f));

            // Grid cell sizing: show the full 6-card row (Players) at full width without scrolling.
            m_cellW = Mathf.Clamp((contentW - 40f) / 6f, 92f, 150f);
            // Worked example: with contentW 900, (900-40)/6 is about 143.3, which is inside the
            // clamp, so each cell is 143.3 wide and 155.3 tall; with contentW 500 the result of
            // about 76.7 is raised to the minimum of 92.
            m_cellH = m_cellW + 12f;

            bool admin = IsLocalAdmin();
            // A tab chosen earlier can become hidden when admin rights are lost, so it is reset
            // before anything is drawn. Non-admins only ever see tab 0, and tab 5 also needs world
            // admin.
            if ((!admin && m_tab != 0) || (m_tab == 5 && !IsLocalWorldAdmin())) m_tab = 0;

            GUILayout.Space(6f);
            // 5 tabs (+World for the server owner). Size them to fit the window width.
            float tabW = Math.Max(52f, Math.Min(100f, (contentW - 72f) / 6.3f));
            // Worked example: with contentW 900, (900-72)/6.3 is about 131 and is capped at 100;
            // with contentW 500 it is about 67.9. The World Settings button is 1.3 times this
            // width.
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Tab indices do not follow the on-screen order: Offline is index 4 but drawn before
            // Perms, which is index 3.
            if (GUILayout.Button("Commands", m_tab == 0 ? m_tabActive : m_tabIdle, GUILayout.Width(tabW), GUILayout.Height(36f))) m_tab = 0;
            if (admin)
            {
                if (GUILayout.Button("Players", m_tab == 1 ? m_tabActive : m_tabIdle, GUILayout.Width(tabW), GUILayout.Height(36f))) m_tab = 1;
                if (GUILayout.Button("Bans", m_tab == 2 ? m_tabActive : m_tabIdle, GUILayout.Width(tabW), GUILayout.Height(36f))) m_tab = 2;
                if (GUILayout.Button("Offline", m_tab == 4 ? m_tabActive : m_tabIdle, GUILayout.Width(tabW), GUILayout.Height(36f))) m_tab = 4;
                if (GUILayout.Button("Perms", m_tab == 3 ? m_tabActive : m_tabIdle, GUILayout.Width(tabW), GUILayout.Height(36f))) m_tab = 3;
            }
            if (IsLocalWorldAdmin())
            {
                if (GUILayout.Button("World Settings", m_tab == 5 ? m_tabActive : m_tabIdle, GUILayout.Width(tabW * 1.3f), GUILayout.Height(36f))) m_tab = 5;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);

            // Each tab keeps its own scroll position.
            if (m_scrollTab != m_tab)
            {
                // The old tab's position is saved and the new tab's is restored before
                // BeginScrollView, so the switch does not carry the previous offset over.
                // m_tabScroll must hold an entry for every index from 0 to 5.
                m_tabScroll[m_scrollTab] = m_scroll;
                m_scroll = m_tabScroll[m_tab];
                m_scrollTab = m_tab;
            }

            // Feedback is drawn outside the scroll view, so it stays visible at any scroll offset.
            DrawFeedback();

            // Subtracting 220 from the height leaves room for the header, tabs, feedback and
            // footer. The vertical scrollbar is always shown and the horizontal one never is.
            m_scroll = GUILayout.BeginScrollView(m_scroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar,
                GUILayout.Width(contentW), GUILayout.Height(h - 220f));

            if (m_tab == 0)
            {
                DrawWorldTools(admin);
                DrawCommandGrid();
                DrawResourceTools();
                if (CanUse("time"))
                {
                    GUILayout.Space(14f);
                    GUILayout.Label("World Time", m_centerLabel);
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    // The slider gives any value between 0 and 24. Only the label rounds it;
                    // SkipTime receives the unrounded hours.
                    m_skipHours = GUILayout.HorizontalSlider(m_skipHours, 0f, 24f, GUILayout.Width(300f));
                    GUILayout.Label(Mathf.RoundToInt(m_skipHours) + "h", m_centerLabel, GUILayout.Width(36f));
                    Texture2D timeIcon;
                    // The icon falls back to the placeholder when no "time" icon has been loaded.
                    if (GUILayout.Button(new GUIContent("Skip Time", m_icons.TryGetValue("time", out timeIcon) ? timeIcon : m_sprites.PlaceholderIcon.texture), m_buttonStyle,
                        GUILayout.Width(120f), GUILayout.Height(30f))) SkipTime(m_skipHours);
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                DrawAreaTools();
            }
            else if (m_tab == 1)
            {
                DrawPlayersPanel(contentW);
            }
            else if (m_tab == 2)
            {
                if (ZNet.instance == null)
                {
                    GUILayout.Label("Not connected.");
                }
                else
                {
                    // The ban list is requested automatically only while m_bansRequested is false;
                    // after that, only the Refresh button asks again.
                    if (!m_bansRequested)
                    {
                        m_bansRequested = true;
                        RequestBans();
                    }
                    GUILayout.Space(6f);
                    GUILayout.Label("Banned Players (" + m_bans.Count + ")", m_centerLabel);
                    if (m_bans.Count == 0) GUILayout.Label("No banned players.", m_centerLabel);
                    // The loop runs over a copy, so a change to m_bans during the loop, such as
                    // one made through SendUnban, cannot break the enumeration.
                    foreach (string entry in new List<string>(m_bans))
                    {
                        string banId = entry;
                        string banName = "";
                        // Entries have the form id|name. "42|Name" gives id "42", name "Name" and
                        // the label "Name   (42)". An entry without '|' is used whole as both the
                        // id and the label.
                        int sep = entry.IndexOf('|');
                        if (sep >= 0)
                        {
                            banId = entry.Substring(0, sep);
                            banName = entry.Substring(sep + 1);
                        }
                        string label = string.IsNullOrEmpty(banName) ? banId : banName + "   (" + banId + ")";
                        GUILayout.BeginHorizontal();
                        GUILayout.FlexibleSpace();
                        GUILayout.Box(label, GUI.skin.box, GUILayout.Width(360f), GUILayout.Height(26f));
                        // Unban sends only the id part, never the display name.
                        if (GUILayout.Button("Unban", m_buttonStyle, GUILayout.Width(96f), GUILayout.Height(26f))) SendUnban(banId);
                        GUILayout.FlexibleSpace();
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.Space(8f);
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Refresh", m_buttonStyle, GUILayout.Width(110f))) RequestBans();
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
            }
            else if (m_tab == 3)
            {
                DrawPermsTab(admin);
            }
            else if (m_tab == 4)
            {
                DrawOfflineTab();
            }
            else if (m_tab == 5)
            {
                // World Settings gets a width 24 narrower than the scroll view.
                DrawWorldSettingsTab(contentW - 24f);
            }

            GUILayout.EndScrollView();

            GUIStyle foot = new GUIStyle(ValheimMenuSkin.Muted) { alignment = TextAnchor.MiddleCenter };
            // The role is "offline" without a network instance, "host" on the server, and "client"
            // otherwise.
            string role = ZNet.instance == null ? "offline" : ZNet.instance.IsServer() ? "host" : "client";
            if (!m_rpcRegistered) role += " rpc=off";
            // For non-admins the footer adds the local player id (0 when there is no player) and
            // the sizes of the global and per-player permission collections.
            if (!admin) role = role + "  pid=" + (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L) + "  perms=" + m_permGlobal.Count + "/" + m_permPlayers.Count;
            GUILayout.Label("Admin Manager  v" + PluginVersion + "  |  " + (admin ? "Admin" : "Player") + "  |  " + role, foot, GUILayout.Height(16f));
            GUILayout.EndVertical();
            // DragWindow is called last, so buttons drawn earlier take their own clicks and the
            // rest of the window acts as a drag handle.
            GUI.DragWindow();
        }

        // True only when this client can actually run commands.
        private bool IsLocalAdmin()
        {
            // Quarantine overrides every other check, including host status.
            if (LocalQuarantined) return false;
            try
            {
                // With no network instance the user counts as admin, so all tabs are shown.
                if (ZNet.instance == null) return true;
                if (ZNet.instance.LocalPlayerIsAdminOrHost()) return true;
                // Otherwise the mod's own admin list is checked, using id 0 when there is no local
                // player.
                return IsModAdmin(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0);
            }
            catch { return false; }
        }
        // Every command card. The Commands tab shows only the ones
        // the local user is allowed to run (granted per-player or globally), 6 per row.
        private void DrawCommandGrid()
        {
            List<CardDef> all = new List<CardDef>();
            // The list is rebuilt on every GUI event. The CardDef arguments are label, command,
            // state check, toggle flag and permission key. Toggle cards supply a state check;
            // one-shot cards pass null and so are never tinted green.
            all.Add(new CardDef("Unlimited Carry", "unlimitedweight", () => m_localResources.CarryMode == 2, true, "unlimitedweight"));
            all.Add(new CardDef("Unlimited Stamina", "unlimitedstamina", () => m_localResources.UnlimitedStamina, true, "unlimitedstamina"));
            all.Add(new CardDef("God Mode", "god", () => IsGodMode(Player.m_localPlayer), true, "god"));
            all.Add(new CardDef("Fly", "fly", () => IsDebugFly(Player.m_localPlayer), true, "fly"));
            all.Add(new CardDef("Free Fly", "freefly", () => IsFreeFlyActive(), true, "freefly"));
            all.Add(new CardDef("Ghost", "ghost", () => IsGhostMode(Player.m_localPlayer), true, "ghost"));
            all.Add(new CardDef("Invisible", "invisible", () => InvisibleCharacter(Player.m_localPlayer), true, "invisible"));
            all.Add(new CardDef("No Cost", "nocost", () => IsNoCost(Player.m_localPlayer), true, "nocost"));
            all.Add(new CardDef("Build Cam", "freebuild", () => IsBuildCam(), true, "freebuild"));
            all.Add(new CardDef("Heal", "heal", null, false, "heal"));
            all.Add(new CardDef("Repair", "repairall", null, false, "repairall"));
            all.Add(new CardDef("Remove Drops", "removedrops", null, false, "removedrops"));
            all.Add(new CardDef("Clear Status", "clearstatus", null, false, "clearstatus"));
            all.Add(new CardDef("Tame", "tame", null, false, "tame"));
            all.Add(new CardDef("Stop Event", "stopevent", null, false, "stopevent"));
            all.Add(new CardDef("Sleep", "sleep", null, false, "sleep"));
            all.Add(new CardDef("Kill All", "killall", null, false, "killall"));
            all.Add(new CardDef("Kill Enemies", "killenemies", null, false, "killenemies"));

            int n = 0;
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            foreach (CardDef c in all)
            {
                // "invisible" is gated on IsLocalAdmin instead of CanUse, so a granted permission
                // alone never shows it.
                bool allowed = c.Command == "invisible" ? IsLocalAdmin() : CanUse(c.Perm);
                if (!allowed) continue;
                DrawCard(c.Label, c.Command, c.State, c.Toggle);
                n++;
                // After the sixth visible card the row is closed and a new one opened, each with
                // flexible space on both sides so rows stay centred. Skipped cards do not count
                // toward the six.
                if (n >= 6) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); n = 0; }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private Texture2D IconFor(string key)
        {
            // Keys without a loaded icon show the shared placeholder texture.
            if (!m_icons.ContainsKey(key)) return m_sprites.PlaceholderIcon.texture;
            return m_icons[key];
        }

        private void DrawCard(string label, string command, Func<bool> state, bool isToggle)
        {
            GUILayout.BeginVertical(GUILayout.Width(m_cellW));
            Texture2D ic = IconFor(command);
            // A state check that throws leaves the card shown as off instead of breaking the draw.
            bool on = false; try { if (state != null) on = state(); } catch { }
            Color prev = GUI.color;
            // GUI.color is saved, tinted green for active cards and restored afterwards, so the
            // tint does not spill onto later controls.
            GUI.color = on ? new Color(0.4f, 1f, 0.4f) : Color.white;
            // The button is m_cellH-22 tall, which is m_cellW-10. A click passes the command key
            // to Run.
            if (GUILayout.Button(ic, m_cardStyle, GUILayout.Width(m_cellW - 4f), GUILayout.Height(m_cellH - 22f))) Run(command);
            GUI.color = prev;
            GUILayout.Label(label, m_centerLabel, GUILayout.Width(m_cellW));
            GUILayout.EndVertical();
        }

        // Always show the in-game nickname. GetPlayerName falls back to the zdo's
        // VisualName (the character type, e.g. "Deer") for dummy/unnamed players,
        // so prefer the zdo's saved ValheimAIPlayerName.
        private string GetDisplayName(Player p)
        {
            try
            {
                if (p == null) return "";
                string n = p.GetPlayerName();
                // The placeholder "..." is treated the same as an empty name.
                if (string.IsNullOrEmpty(n) || n == "...")
                {
                    try
                    {
                        // The ZDO is read only when the object has a ZNetView, and it must be
                        // valid before the stored name is used.
                        ZDO zdo = p.GetComponent<ZNetView>() != null ? p.GetComponent<ZNetView>().GetZDO() : null;
                        if (zdo != null && zdo.IsValid())
                        {
                            string stored = zdo.GetString("ValheimAIPlayerName", "");
                            if (!string.IsNullOrEmpty(stored)) return stored;
                        }
                    }
                    catch { }
                }
                // When no stored name is found, the original value is returned, even if it is
                // empty or "...".
                return n;
            }
            catch { return ""; }
        }

        // Look a player up in the live list by their unique instance id.
        private Player FindPlayerByInstance(int instanceId)
        {
            // Nothing is found while there is no network instance, even if players exist.
            if (ZNet.instance == null) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                // This matches Unity's per-object instance id, which is valid only for the
                // lifetime of that object.
                if (p != null && p.GetInstanceID() == instanceId) return p;
            }
            return null;
        }

        // Off-screen render target and camera for the model preview in the Players tab.
        private void EnsurePreview()
        {
            // Everything is created once; later calls return at once, so it is safe to call every
            // frame.
            if (m_previewRT != null) return;
            // The preview is a 256x256 target with a 16-bit depth buffer.
            m_previewRT = new RenderTexture(256, 256, 16);
            m_previewCameraGO = new GameObject("AdminPreviewCam");
            m_previewCamera = m_previewCameraGO.AddComponent<Camera>();
            m_previewCamera.targetTexture = m_previewRT;
            m_previewCamera.clearFlags = CameraClearFlags.SolidColor;
            m_previewCamera.backgroundColor = new Color(0.12f, 0.1f, 0.08f, 1f);
            m_previewCamera.fieldOfView = 30f;
            // ~0 sets every culling-mask bit, so all layers are drawn.
            m_previewCamera.cullingMask = ~0;
            m_previewCamera.nearClipPlane = 0.1f;
            m_previewCamera.farClipPlane = 100f;
            // The camera is disabled, so Unity does not render it by itself each frame.
            m_previewCamera.enabled = false;
        }

        private void UpdatePreviewCamera(Player p)
        {
            // The camera sits on a sphere of radius m_previewDistance around a point
            // PreviewTargetHeight above the player's position, in the direction given by pitch and
            // yaw, and then turns toward that point.
            Vector3 dir = Quaternion.Euler(m_previewPitch, m_previewYaw, 0f) * Vector3.forward;
            Vector3 target = p.transform.position + Vector3.up * PreviewTargetHeight;
            m_previewCamera.transform.position = target + dir * m_previewDistance;
            m_previewCamera.transform.LookAt(target);
        }

        private void SetPreviewFacing(Player player, bool back)
        {
            m_previewPlayerInstanceId = player.GetInstanceID();
            // Yaw is taken from the player's forward vector: a forward of (1,0,0) gives Atan2(1,0)
            // = 90 degrees. Looking from behind adds 180.
            m_previewYaw = Mathf.Atan2(player.transform.forward.x, player.transform.forward.z) * Mathf.Rad2Deg + (back ? 180f : 0f);
            // Pitch is reset to 12 degrees each time the facing is set, whatever the user had
            // dragged it to.
            m_previewPitch = 12f;
        }

        private static bool ShouldZoomPreview(EventType type, bool control)
        {
            // Zooming needs Control held, so a plain wheel still scrolls the tab's scroll view.
            return type == EventType.ScrollWheel && control;
        }

        private void HandlePreviewInput(Rect r)
        {
            Event e = Event.current;
            // Events outside the preview rect are left for other controls.
            if (e == null || !r.Contains(e.mousePosition)) return;
            // Each wheel step changes the distance by half its delta, kept between 1.5 and 12. A
            // left drag turns yaw by 0.6 and pitch by 0.4 per pixel, with pitch kept between -25
            // and 75. e.Use stops the scroll view from also reacting.
            if (ShouldZoomPreview(e.type, e.control)) { m_previewDistance = Mathf.Clamp(m_previewDistance + e.delta.y * 0.5f, 1.5f, 12f); e.Use(); }
            else if (e.type == EventType.MouseDrag && e.button == 0) { m_previewYaw += e.delta.x * 0.6f; m_previewPitch = Mathf.Clamp(m_previewPitch - e.delta.y * 0.4f, -25f, 75f); e.Use(); }
        }

        // Click the icon to toggle the action on the selected player.
        private void DrawPlayerToolCard(Player p, string label, string action)
        {
            GUILayout.BeginVertical(GUILayout.Width(m_playerCellW));
            bool on = GetPlayerState(p, action);
            Color prev = GUI.color;
            GUI.color = on ? new Color(0.4f, 1f, 0.4f) : Color.white;
            if (GUILayout.Button(m_icons.ContainsKey(action) ? m_icons[action] : m_sprites.PlaceholderIcon.texture, m_cardStyle,
                GUILayout.Width(m_playerCellW - 4f), GUILayout.Height(m_playerCellW)))
            {
                // A click stores the new state locally, sends it for that player, and applies it
                // at once when the target is the local player, so the card's tint changes on the
                // next frame.
                bool next = !on;
                SetTracked(p.GetPlayerID(), action, next);
                SendAction(p.GetPlayerID(), action, next);
                if (p == Player.m_localPlayer) ApplyPlayerAction(p, action, next);
            }
            GUI.color = prev;
            GUILayout.Label(label + (on ? " ON" : ""), m_centerLabel, GUILayout.Width(m_playerCellW));
            GUILayout.EndVertical();
        }

        private void DrawPlayerActionCard(string label, string iconKey, Action onClick)
        {
            GUILayout.BeginVertical(GUILayout.Width(m_playerCellW));
            if (GUILayout.Button(m_icons.ContainsKey(iconKey) ? m_icons[iconKey] : m_sprites.PlaceholderIcon.texture, m_cardStyle,
                GUILayout.Width(m_playerCellW - 4f), GUILayout.Height(m_playerCellW))) onClick();
            GUILayout.Label(label, m_centerLabel, GUILayout.Width(m_playerCellW));
            GUILayout.EndVertical();
        }

        // Per-player mod-admin toggle, shown in the player grid.
        private void DrawPlayerAdminCard(Player p)
        {
            GUILayout.BeginVertical(GUILayout.Width(m_playerCellW));
            bool on = IsModAdmin(p.GetPlayerID());
            Color prev = GUI.color;
            GUI.color = on ? new Color(0.4f, 1f, 0.4f) : Color.white;
            if (GUILayout.Button(m_icons.ContainsKey("admin") ? m_icons["admin"] : m_sprites.PlaceholderIcon.texture, m_cardStyle,
                GUILayout.Width(m_playerCellW - 4f), GUILayout.Height(m_playerCellW))) ToggleAdmin(p.GetPlayerID());
            GUI.color = prev;
            GUILayout.Label("Admin" + (on ? " ON" : ""), m_centerLabel, GUILayout.Width(m_playerCellW));
            GUILayout.EndVertical();
        }

        // Perms tab: global perms plus a per-player picker (shown as iconed cards).
        private void DrawPermsTab(bool admin)
        {
            if (ZNet.instance == null) { GUILayout.Label("Not connected."); return; }
            GUILayout.Space(8f);
            GUILayout.Label("Global Permissions  (allow for every player)", m_centerLabel);
            // Passing null makes the grid read and toggle the global permission set.
            DrawPermGrid(null);
            GUILayout.Space(18f);
            GUILayout.Label("Per-Player Permissions", m_centerLabel);
            List<Player> local = Player.GetAllPlayers();
            if (local.Count == 0) { GUILayout.Label("No players.", m_centerLabel); return; }
            GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
            foreach (Player p in local)
            {
                if (p == null) continue;
                bool sel = p.GetInstanceID() == m_permPlayerInstanceId;
                // The selection is stored as an instance id and resolved again each frame, so when
                // that player leaves, the panel falls back to "Select a player."
                if (GUILayout.Button(GetDisplayName(p), sel ? m_tabActive : m_tabIdle, GUILayout.Width(120f), GUILayout.Height(30f))) m_permPlayerInstanceId = p.GetInstanceID();
            }
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            Player selected = FindPlayerByInstance(m_permPlayerInstanceId);
            GUILayout.Space(6f);
            if (selected == null) { GUILayout.Label("Select a player.", m_centerLabel); return; }
            GUILayout.Label(GetDisplayName(selected), m_centerLabel);
            bool isAdmin = IsModAdmin(selected.GetPlayerID());
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace();
            Color prev = GUI.color;
            GUI.color = isAdmin ? new Color(0.4f, 1f, 0.4f) : Color.white;
            // The button text and tint follow the player's current mod-admin state.
            if (GUILayout.Button(isAdmin ? "Admin: ALL PERMS  (click to remove)" : "Make this player Admin  (all perms)", m_buttonStyle, GUILayout.Width(320f), GUILayout.Height(28f))) ToggleAdmin(selected.GetPlayerID());
            GUI.color = prev;
            GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            DrawPermGrid(selected.GetPlayerID());
        }

        // Every permission as a large iconed toggle card. When pid is null the
        // cards toggle the global set; otherwise they are local to that player.
        private void DrawPermGrid(long? pid)
        {
            int n = 0;
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            foreach (string key in PermKeys)
            {
                // A pid selects that player's permission; without one the global value is used.
                bool on = pid.HasValue ? PlayerPerm(pid.Value, key) : GlobalPerm(key);
                // The permission key is also passed as the action to toggle.
                DrawPermCard(key, on, pid, key);
                n++;
                if (n >= 6) { GUILayout.FlexibleSpace(); GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); GUILayout.FlexibleSpace(); n = 0; }
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void DrawPermCard(string key, bool on, long? pid, string action)
        {
            string full, label;
            // The label comes from PermLabels, or the raw key when no label is defined.
            full = PermLabels.TryGetValue(key, out label) ? label : key;
            GUILayout.BeginVertical(GUILayout.Width(m_cellW));
            Color prev = GUI.color;
            GUI.color = on ? new Color(0.4f, 1f, 0.4f) : Color.white;
            // A null pid is passed through, so TogglePerm acts on the global set.
            if (GUILayout.Button(IconFor(key), m_cardStyle, GUILayout.Width(m_cellW - 4f), GUILayout.Height(m_cellW - 22f))) TogglePerm(pid, action);
            GUI.color = prev;
            // The "+ " or "- " prefix shows the state in text as well as by the tint.
            GUILayout.Label((on ? "+ " : "- ") + full, m_centerLabel, GUILayout.Width(m_cellW));
            GUILayout.EndVertical();
        }

        // Populate m_icons with the game's own item icons.
        private void LoadGameIcons()
        {
            // Until ObjectDB exists the method returns without setting the flag, so a later call
            // can try again. Once the flag is set, entries that failed are not retried.
            if (m_gameIconsLoaded) return;
            if (ObjectDB.instance == null) return;
            m_gameIconsLoaded = true;
            // Each item-map value is a prefab name; the first icon of its shared item data becomes
            // the texture for that key.
            foreach (KeyValuePair<string, string> kv in m_iconItemMap)
            {
                try
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(kv.Value);
                    if (prefab == null) continue;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    Sprite[] icons = drop.m_itemData.m_shared.m_icons;
                    if (icons != null && icons.Length > 0 && icons[0] != null)
                    {
                        Texture2D tex = TextureFromSprite(icons[0]);
                        if (tex != null) m_icons[kv.Key] = tex;
                    }
                }
                catch { }
            }
            foreach (KeyValuePair<string, string> kv in m_iconPieceMap)
            {
                try
                {
                    // The build-piece list is fetched again for every map entry. The first piece
                    // whose name matches gives the icon.
                    List<Piece> pieces = ObjectDB.instance.GetAllBuildPieces(true);
                    foreach (Piece piece in pieces)
                    {
                        if (piece == null || piece.name != kv.Value) continue;
                        Texture2D tex = TextureFromSprite(piece.m_icon);
                        if (tex != null) m_icons[kv.Key] = tex;
                        break;
                    }
                }
                catch { }
            }
            foreach (KeyValuePair<string, string> kv in m_iconStatusMap)
            {
                try
                {
                    // Status effects are looked up by the stable hash of their name.
                    StatusEffect se = ObjectDB.instance.GetStatusEffect(kv.Value.GetStableHashCode());
                    if (se == null || se.m_icon == null) continue;
                    Texture2D tex = TextureFromSprite(se.m_icon);
                    if (tex == null) continue;
                    // The unlimitedstamina key uses the status icon alone. For other keys the
                    // status icon is overlaid at 0.72 on an icon already loaded by the item or
                    // piece passes above, so those passes must run first; with no base icon the
                    // status icon is used alone.
                    if (kv.Key == "unlimitedstamina")
                    {
                        m_icons[kv.Key] = tex;
                    }
                    else
                    {
                        Texture2D baseTex;
                        if (m_icons.TryGetValue(kv.Key, out baseTex) && baseTex != null) tex = OverlayIcon(baseTex, tex, 0.72f, false);
                        m_icons[kv.Key] = tex;
                    }
                }
                catch { }
            }
        }
    }
}
