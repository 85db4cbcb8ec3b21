/*
 * Draws the Players tab and runs the plugin's Unity lifecycle. The tab lists live players, and the
 * one clicked is remembered by instance ID in m_selectedPlayerInstanceId. Its details column shows
 * a rendered preview with rotate and zoom controls, then inventory and actions. Awake binds the
 * toggle key, builds the icon lookup tables and applies the Harmony patches. Update toggles the
 * window, keeps icons loading, and attaches the routed RPC handlers to each new ZRoutedRpc
 * instance, clearing per-connection permission and ban state when the old instance goes away.
 * OnGUI builds the shared styles on its first call, before any panel that uses them, and draws the
 * centred window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using AdminManager.Patches;
using AdminManager.UI;
namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Lays out one column of the given width: a title, a preview area, four control buttons
        /// and a hint line. The rect is reserved on every GUI event so layout stays consistent
        /// between passes. The camera update and render happen only on Repaint, so other events
        /// such as Layout, mouse or key events never trigger a render.
        /// </summary>
        void DrawCharacterPreview(Player player, float width)
        {
            GUILayout.BeginVertical(GUILayout.Width(width));
            GUILayout.Label("Character", m_centerLabel);

            EnsurePreview();

            if (m_previewPlayerInstanceId != player.GetInstanceID())
            {
                // If we switched players, reset facing so the player doesn't "spawn" facing into the screen.
                SetPreviewFacing(player, false);
            }

            // The preview is slightly taller than wide; a width of 240 gives a 240 x 259.2 rect,
            // and ExpandWidth(false) stops the layout from stretching it.
            Rect previewRect = GUILayoutUtility.GetRect(width, width * 1.08f, GUILayout.ExpandWidth(false));
            // Input runs before the Repaint check because drag and wheel arrive as their own
            // non-Repaint events and would otherwise never reach the preview.
            HandlePreviewInput(previewRect);

            if (m_previewRT != null && m_previewCamera != null)
            {
                Event e = Event.current;
                if (e.type == EventType.Repaint)
                {
                    UpdatePreviewCamera(player);
                    // Discarding first tells Unity the previous frame's pixels are not needed
                    // before the camera writes new ones into m_previewRT.
                    m_previewRT.DiscardContents();
                    m_previewCamera.Render();
                    GUI.DrawTexture(previewRect, m_previewRT, ScaleMode.StretchToFill);
                }
            }
            else
            {
                GUI.Box(previewRect, "Preview unavailable");
            }

            GUILayout.Space(6f);

            // Orientation / zoom controls
            float btnW = (width - 18f) / 4f;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Front", PlayerControlStyle, GUILayout.Width(btnW), GUILayout.Height(28f)))
            {
                SetPreviewFacing(player, false);
            }
            GUILayout.Space(6f);
            if (GUILayout.Button("Back", PlayerControlStyle, GUILayout.Width(btnW), GUILayout.Height(28f)))
            {
                SetPreviewFacing(player, true);
            }
            GUILayout.Space(6f);
            if (GUILayout.Button("Zoom -", PlayerControlStyle, GUILayout.Width(btnW), GUILayout.Height(28f)))
            {
                // Zoom out moves the camera away by 1 unit, capped at 12, so 11.5 becomes 12 and
                // stays there.
                m_previewDistance = Mathf.Min(m_previewDistance + 1f, 12f);
            }
            GUILayout.Space(6f);
            if (GUILayout.Button("Zoom +", PlayerControlStyle, GUILayout.Width(btnW), GUILayout.Height(28f)))
            {
                // Zoom in moves the camera closer by 1 unit with a floor of 1.5; from 2.0 one
                // press gives Max(1.0, 1.5) = 1.5.
                m_previewDistance = Mathf.Max(m_previewDistance - 1f, 1.5f);
            }
            GUILayout.EndHorizontal();

            // A fresh GUIStyle is built on every call here, copying the shared muted style with a
            // smaller centred font.
            GUILayout.Label("Drag to rotate | Ctrl + wheel to zoom",
                new GUIStyle(ValheimMenuSkin.Muted) { fontSize = 10, alignment = TextAnchor.MiddleCenter }, GUILayout.Height(18f));

            GUILayout.EndVertical();
        }


        /// <summary>
        /// Splits the width into a player list and a details column, then picks a side-by-side or
        /// stacked details layout. For contentWidth 1000: available 976, list Min(164, 234.24) =
        /// 164, details 796, which is at least 700, so side by side with a 260 preview and 520 left
        /// for inventory. For contentWidth 600: available 576, list 138.24, details 421.76, so the
        /// preview (240) is centred above the inventory.
        /// </summary>
        void DrawPlayersPanel(float contentWidth)
        {
            // Without a ZNet instance there is no session to list players from, so only a notice
            // is drawn.
            if (ZNet.instance == null)
            {
                GUILayout.Label("Not connected.");
                return;
            }

            DrawOnlineTeleportSelector();

            // The 260 floor keeps the layout from collapsing on tiny windows; at that floor the
            // list gets 62.4 and the details 181.6.
            float available = Math.Max(260f, contentWidth - 24f);
            float listWidth = Math.Min(164f, available * 0.24f);
            // The 16 matches the space inserted between the list and details below.
            float detailsWidth = available - listWidth - 16f;

            GUIStyle panelStyle = new GUIStyle(m_listPanelStyle) { margin = new RectOffset(0, 0, 0, 0) };
            GUILayout.BeginHorizontal(GUILayout.Width(available));
            GUILayout.BeginVertical(panelStyle, GUILayout.Width(listWidth));
            GUILayout.Label("Players", m_centerLabel);
            // The list is rebuilt from Player.GetAllPlayers on every GUI pass, so joins and leaves
            // show up at once; null entries are skipped.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null) continue;

                // The old colour is restored after the button so the gold tint marks only the
                // selected player's entry.
                Color oldColor = GUI.color;
                if (p.GetInstanceID() == m_selectedPlayerInstanceId) GUI.color = new Color(1.0f, 0.85f, 0.4f);
                if (GUILayout.Button(GetDisplayName(p), PlayerControlStyle, GUILayout.Height(32f)))
                {
                    // Selection is stored as a Unity instance ID rather than a Player reference,
                    // and a click also asks for that player's inventory.
                    m_selectedPlayerInstanceId = p.GetInstanceID();
                    RequestInventory(p);
                }
                GUI.color = oldColor;
                GUILayout.Space(6f);
            }
            GUILayout.EndVertical();

            GUILayout.Space(16f);

            GUILayout.BeginVertical(GUILayout.Width(detailsWidth));
            // The ID is resolved back to a Player on every pass; if that player is gone the lookup
            // yields null and the prompt is shown instead of stale details.
            Player sel = FindPlayerByInstance(m_selectedPlayerInstanceId);
            if (sel == null)
            {
                GUILayout.Label("Select a player.", m_centerLabel);
            }
            else
            {
                GUILayout.Label(GetDisplayName(sel), m_centerLabel);
                GUILayout.Space(8f);

                // At 700 px or wider the preview and inventory sit side by side, with the preview
                // taking at most a third of the column (capped at 260).
                if (detailsWidth >= 700f)
                {
                    float previewWidth = Math.Min(260f, detailsWidth * 0.34f);
                    GUILayout.BeginHorizontal(GUILayout.Width(detailsWidth));
                    DrawCharacterPreview(sel, previewWidth);
                    GUILayout.Space(16f);
                    DrawInventoryPreview(sel, detailsWidth - previewWidth - 16f);
                    GUILayout.EndHorizontal();
                }
                else
                {
                    // In the narrow layout the flexible spaces on both sides centre the preview,
                    // which is limited to 240 px or the column width.
                    GUILayout.BeginHorizontal();
                    GUILayout.FlexibleSpace();
                    DrawCharacterPreview(sel, Math.Min(240f, detailsWidth));
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.Space(12f);
                    DrawInventoryPreview(sel, detailsWidth);
                }

                GUILayout.Space(6f);
                DrawSelectedPlayerActions(sel, detailsWidth);

            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Sets the static instance and logger first, then the config key, icon tables and patches;
        /// the sprite factory must be built before m_icons because three entries take its
        /// placeholder texture.
        /// </summary>
        void Awake()
        {
            m_instance = this;
            Log = Logger;
            m_toggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F4), "Key (or key combo) that opens and closes the Admin Manager window.");
            m_sprites = new FallbackSpriteFactory();
            m_sprites.EnsureBuilt();

            // Keys are feature IDs; several share one value (three use "Hammer", three
            // "BeltStrength", two "CapeFeather"). Keys must be unique inside each initializer,
            // because it calls Add and a duplicate throws ArgumentException during Awake.
            m_iconItemMap = new Dictionary<string, string>
            {
                // Status / status-effect features
                { "devcommands",    "Hammer" },
                { "god",            "HelmetPointyHat" },
                { "admin",          "HelmetYule" },
                { "fly",            "CapeFeather" },
                { "freefly",        "CapeFeather" },
                { "ghost",          "TrophyGhost" },
                { "invisible",      "HelmetTrollLeather" },
                { "nocost",         "Coins" },
                { "heal",           "MeadHealthMajor" },
                { "repairall",      "Hammer" },
                { "freebuild",      "Hammer" },
                { "quarantine",     "ChickenEgg" },
                { "release",        "HelmetLeather" },
                { "freeze",         "FreezeGland" },
                { "unfreeze",       "MeadFrostResist" },
                // Carry weight / quick actions
                { "takeitem",       "BeltStrength" },
                { "carryweight",    "BeltStrength" },
                { "unlimitedweight","BeltStrength" },
                { "deleteitem",     "Coal" },
                { "removedrops",    "Blueberries" },
                { "clearstatus",    "MeadTasty" },
                { "tame",           "Carrot" },
                // Server / RPC actions
                { "killall",        "SwordNiedhoggBlood" },
                { "killenemies",    "SwordNiedhoggNature" },
                { "kill",           "Charredskull" },
                { "kick",           "Tankard" },
                { "ban",            "SledgeDemolisher" },
            };

            // The same feature key may appear in more than one map, as "sleep" does here and in
            // m_iconStatusMap, since each map is a separate dictionary.
            m_iconPieceMap = new Dictionary<string, string>
            {
                { "sleep",          "bed" },
                { "time",           "bed" },
                { "respawn",        "bed" },
                { "stopevent",      "guard_stone" },
                { "teleport",       "portal_wood" },
                { "bring",          "portal_wood" },
            };

            m_iconStatusMap = new Dictionary<string, string>
            {
                { "sleep",                  "Rested" },
                { "unlimitedstamina",       "CorpseRun" },
            };

            m_uiSpriteMap = new Dictionary<string, string>
            {
                { "removedrops",    "trash_icon" },
                { "deleteitem",     "trash_icon" },
                { "repairall",      "repair2" },
                { "devcommands",    "hammer_icon" },
                { "freebuild",      "hammer_icon" },
                { "heal",           "health_icon_walknut" },
                { "ghost",          "sneak_hidden" },
                { "fly",            "windicon" },
                { "unlimitedstamina","CorpseRun" },
            };
            // Overlay names are applied only after both the game and UI icon sets report loaded,
            // as gated in Update.
            m_uiOverlayMap = new Dictionary<string, string>
            {
                { "nocost",          "x_no" },
                { "unlimitedweight", "infinity" },
                { "removedrops",     "x_no" },
                { "freefly",         "plus" },
                { "killall",         "plus" },
                { "time",            "plus" },
                { "respawn",         "recycle" },
                { "ban",             "x_no" },
            };

            // Most entries are 48 px textures generated by IconFactory. "unlimitedstamina",
            // "invisible" and "freebuild" use the fallback placeholder texture, and "admin" reuses
            // a generated "god" icon.
            m_icons = new Dictionary<string, Texture2D>
            {
                    { "devcommands",      IconFactory.Create("devcommands",48) },
                    { "god",              IconFactory.Create("god",48) },
                    { "carryweight",      IconFactory.Create("carryweight",48) },
                    { "unlimitedweight",  IconFactory.Create("unlimitedweight",48) },
                    { "unlimitedstamina", m_sprites.PlaceholderIcon.texture },
                    { "fly",              IconFactory.Create("fly",48) },
                    { "freefly",          IconFactory.Create("freefly",48) },
                    { "ghost",            IconFactory.Create("ghost",48) },
                    { "invisible",        m_sprites.PlaceholderIcon.texture },
                    { "nocost",           IconFactory.Create("nocost",48) },
                    { "freebuild",        m_sprites.PlaceholderIcon.texture },
                    { "heal",             IconFactory.Create("heal",48) },
                    { "repairall",        IconFactory.Create("repairall",48) },
                    { "removedrops",      IconFactory.Create("removedrops",48) },
                    { "killenemies",      IconFactory.Create("killenemies",48) },
                    { "killall",          IconFactory.Create("killall",48) },
                    { "kill",             IconFactory.Create("kill",48) },
                    { "kick",             IconFactory.Create("kick",48) },
                    { "ban",              IconFactory.Create("ban",48) },
                    { "sleep",            IconFactory.Create("sleep",48) },
                    { "time",             IconFactory.Create("time",48) },
                    { "respawn",          IconFactory.Create("respawn",48) },
                    { "admin",            IconFactory.Create("god",48) },
                };

            // One Harmony instance keyed by PluginGuid carries every patch; the two patch classes
            // get callbacks so their messages go to this plugin's log.
            m_harmony = new Harmony(PluginGuid);
            InputBlockPatches.Apply(m_harmony, msg => Logger.LogInfo(msg), msg => Logger.LogError(msg));
            BuildCameraPatches.Apply(m_harmony, msg => Logger.LogInfo(msg), msg => Logger.LogError(msg));
            ApplyResourcePatches();
            ApplyFreezePatches();
            ApplyQuarantinePatches();
            InitializeInvisibility();
            InitializeClientCompatibility();
            InitializeWorldSettings();
            Logger.LogInfo("Admin Manager loaded. Toggle key: " + m_toggleKey.Value);
        }

        void Update()
        {
            UpdateConnectionChecks();
            // The toggle key is ignored while the local player is quarantined; opening the window
            // as a non-admin sends a permission request straight away.
            if (!LocalQuarantined && m_toggleKey.Value.IsDown())
            {
                m_show = !m_show;
                if (m_show && !IsLocalAdmin()) RequestPerms();
            }

            // Input blocking mirrors window visibility every frame, so closing the window releases
            // input on the next Update.
            InputBlock.Set(m_show);
            // Both icon loaders are called every frame until they finish, and overlays are
            // composed only once both flags are true.
            LoadGameIcons();
            LoadUiIcons();
            if (m_gameIconsLoaded && m_uiIconsLoaded) ApplyOverlays();

            // A real reconnect rebuilds ZRpc objects, so reset per-connection state.
            if (m_registeredRpc != null && (ZNet.instance == null || ZRoutedRpc.instance != m_registeredRpc))
            {
                // Runs when handlers were attached to an RPC instance that has since been replaced
                // or torn down, including a plain disconnect where ZNet.instance is null.
                ResetFeatures();

                m_permGlobal.Clear();
                m_permPlayers.Clear();
                m_admins.Clear();
                m_banNames.Clear();
                m_bans.Clear();
                // The version is bumped rather than reset so anything comparing against it sees
                // that the ban data changed.
                m_bansVersion++;
                m_serverAllowed.Clear();

                m_allowed.Clear();
                m_state.Clear();

                m_permsLoaded = false;
                m_permsRequested = false;
                m_bansRequested = false;

                // Clearing m_registeredRpc lets the block below attach handlers to a new instance
                // in this same frame if one already exists.
                m_rpcRegistered = false;
                m_registeredRpc = null;
                // Permissions are enforced against the now-empty sets so features granted on the
                // old connection stop applying.
                EnforcePerms();
            }

            if (ZNet.instance != null && ZRoutedRpc.instance != null && ZRoutedRpc.instance != m_registeredRpc)
            {
                // The instance is recorded before the try, so registration is attempted once per
                // ZRoutedRpc instance; if a Register call throws, m_rpcRegistered stays false
                // until the instance changes again.
                m_registeredRpc = ZRoutedRpc.instance;
                m_rpcRegistered = false;

                try
                {
                    // Each name and its type parameters must match what senders use on the other
                    // side, or calls will not reach these handlers.
                    ZRoutedRpc.instance.Register<long, string, bool>("AdminManager_Action", RPC_Action);
                    ZRoutedRpc.instance.Register<string, bool>("AdminManager_Apply", RPC_Apply);
                    ZRoutedRpc.instance.Register<long, string>("AdminManager_PlayerCommand", RPC_PlayerCommand);
                    ZRoutedRpc.instance.Register<string>("AdminManager_ApplyCommand", RPC_ApplyCommand);
                    ZRoutedRpc.instance.Register<long, bool>("AdminManager_SetAllowed", RPC_SetAllowed);
                    ZRoutedRpc.instance.Register<long>("AdminManager_Kill", RPC_Kill);
                    ZRoutedRpc.instance.Register<long>("AdminManager_Respawn", RPC_Respawn);
                    ZRoutedRpc.instance.Register<long>("AdminManager_Kick", RPC_Kick);
                    ZRoutedRpc.instance.Register<long>("AdminManager_Ban", RPC_Ban);
                    ZRoutedRpc.instance.Register<string>("AdminManager_ServerCommand", RPC_ServerCommand);
                    ZRoutedRpc.instance.Register("AdminManager_GetBans", RPC_GetBans);
                    ZRoutedRpc.instance.Register<string>("AdminManager_Bans", RPC_Bans);
                    ZRoutedRpc.instance.Register<string>("AdminManager_Unban", RPC_Unban);
                    ZRoutedRpc.instance.Register("AdminManager_GetPerms", RPC_GetPerms);
                    ZRoutedRpc.instance.Register<string>("AdminManager_Perms", RPC_Perms);
                    ZRoutedRpc.instance.Register<string, long, string, bool>("AdminManager_SetPerm", RPC_SetPerm);
                    ZRoutedRpc.instance.Register<long, bool>("AdminManager_SetAdmin", RPC_SetAdmin);

                    RegisterFeatures();

                    // Only reached when every Register call and RegisterFeatures succeed; the
                    // permission flags are reset so the client or server branch below starts
                    // fresh.
                    m_rpcRegistered = true;
                    m_permsRequested = false;
                    m_permsLoaded = false;

                    // force a BroadcastPerms once the first peers appear
                    m_lastPeerCount = -1;
                    Logger.LogInfo("Admin Manager RPC registered.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("RPC register failed: " + ex.Message);
                }
            }

            if (m_rpcRegistered)
            {
                // Feature updates run every frame once registered, on both client and server, with
                // the role passed in.
                bool isServer = ZNet.instance != null && ZNet.instance.IsServer();
                UpdateFeatures(isServer);
                if (!isServer)
                {
                    // re-request perms from the server every few seconds
                    if (!m_permsRequested || Time.unscaledTime >= m_nextPermRequest)
                    {
                        // Clients ask immediately after registration, then every 3 seconds of
                        // unscaled time; a request at t = 10 schedules the next for t = 13
                        // regardless of time scale.
                        m_permsRequested = true;
                        m_nextPermRequest = Time.unscaledTime + 3f;
                        RequestPerms();
                    }
                }
                else
                {
                    // Once per registration, after WorldKey yields a value, the server loads its
                    // stored data in this order and then broadcasts the result. The flag is set
                    // first, so this block does not run again for this registration.
                    if (!m_permsLoaded && WorldKey() != null)
                    {
                        // first tick as server after (re)load: pull permissions for this world
                        m_permsLoaded = true;
                        LoadPerms();
                        LoadBanNames();
                        LoadRoster();
                        LoadQuarantine();
                        RememberOnlinePlayers();
                        BroadcastPerms();
                    }
                    // server: newly connected admins need the current permission set
                    int peerCount = ZNet.instance.GetPeers().Count;
                    // Any change in peer count, join or leave, triggers a broadcast; the -1 set at
                    // registration forces one on the first server tick even with zero peers.
                    if (peerCount != m_lastPeerCount)
                    {
                        m_lastPeerCount = peerCount;
                        BroadcastPerms();
                    }
                }
            }

        }

        /// <summary>
        /// The connection notice is drawn before the show check, so it appears even when the window
        /// is closed; the skin is assigned on every call when available.
        /// </summary>
        void OnGUI()
        {
            DrawConnectionNotice();
            GUISkin skin = ValheimMenuSkin.Get();
            if (skin != null) GUI.skin = skin;

            // Styles are built once, keyed on m_windowStyle being null, and are derived from
            // GUI.skin after the skin assignment above, so they inherit whatever skin was active
            // on that first call.
            if (m_windowStyle == null)
            {
                m_windowStyle = new GUIStyle(GUI.skin.window);
                m_windowStyle.normal.background = GUI.skin.box.normal.background;
                m_windowStyle.onNormal.background = GUI.skin.box.normal.background;
                m_windowStyle.border = new RectOffset(1, 1, 1, 1);
                m_windowStyle.padding = new RectOffset(18, 18, 12, 14);

                m_headerStyle = new GUIStyle(GUI.skin.box)
                {
                    border = new RectOffset(1, 1, 1, 1),
                    padding = new RectOffset(46, 16, 8, 8),
                    alignment = TextAnchor.MiddleLeft,
                    fontSize = 20,
                    fontStyle = FontStyle.Bold
                };
                m_headerStyle.normal.background = ValheimMenuSkin.Fill(new Color(0.17f, 0.19f, 0.19f), ValheimMenuSkin.Gold);
                m_headerStyle.normal.textColor = ValheimMenuSkin.Gold;

                m_buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
                m_tabActive = new GUIStyle(ValheimMenuSkin.Selected) { fontSize = 13, fontStyle = FontStyle.Bold };
                m_tabIdle = new GUIStyle(GUI.skin.button) { fontSize = 13, fontStyle = FontStyle.Bold };
                m_tabIdle.normal.textColor = ValheimMenuSkin.MutedText;

                m_cardStyle = new GUIStyle(GUI.skin.button);
                m_cardStyle.alignment = TextAnchor.MiddleCenter;
                m_cardStyle.stretchWidth = false;
                m_cardStyle.margin = new RectOffset(2, 2, 2, 2);
                m_cardStyle.padding = new RectOffset(6, 6, 6, 6);

                m_centerLabel = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 12,
                    wordWrap = true,
                    richText = false,
                    fontStyle = FontStyle.Bold
                };
                m_centerLabel.normal.textColor = ValheimMenuSkin.Text;

                m_sectionStyle = new GUIStyle(ValheimMenuSkin.Section);

                m_listPanelStyle = new GUIStyle(GUI.skin.box)
                {
                    padding = new RectOffset(8, 8, 8, 8),
                    margin = new RectOffset(0, 0, 0, 0)
                };
                m_listPanelStyle.normal.background = ValheimMenuSkin.Fill(new Color(0.05f, 0.06f, 0.065f), new Color(0.16f, 0.17f, 0.16f));

                m_dividerStyle = new GUIStyle(GUI.skin.box)
                {
                    border = new RectOffset(1, 1, 1, 1),
                    margin = new RectOffset(4, 4, 6, 10)
                };
                m_dividerStyle.normal.background = ValheimMenuSkin.Fill(ValheimMenuSkin.Gold, new Color(0.12f, 0.14f, 0.145f));
            }

            // This return comes after style creation, so the styles exist even while the window is
            // hidden or the local player is quarantined.
            if (!m_show || LocalQuarantined) return;

            // The window is at most 1040 x 940 with a 20 px margin per side. On 1920 x 1080 it is
            // 1040 x 940 at (440, 70); on 1280 x 720 it is 1040 x 680 at (120, 20).
            float w = Mathf.Min(1040f, Screen.width - 40f);
            float h = Mathf.Min(940f, Screen.height - 40f);
            m_window = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            // The rect is recomputed before every call, so the window is re-centred each pass and
            // any position GUI.Window returns is replaced next time; 98765 is the window ID and
            // must not clash with other GUI.Window calls.
            m_window = GUI.Window(98765, m_window, DrawWindow, "Admin Manager", m_windowStyle);
        }
    }
}
