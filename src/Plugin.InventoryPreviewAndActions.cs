/*
 * Serves an admin's request to preview another character's inventory, and draws that preview along
 * with the player action panels. On the server, RPC_InventoryRequest checks the caller, applies a
 * 3-second per-sender cooldown and resolves the character. It then either captures the inventory
 * itself, when the server owns the character's ZDO, or records a pending request with a 15-second
 * expiry and asks the owning peer to capture it. The owner answers through RPC_InventoryCapture to
 * RPC_InventoryReply, and SendInventorySnapshot delivers the data to the requester, where
 * ReceiveInventory keeps only the newest request. UpdateInventoryRequests expires pending requests
 * and cooldowns, and the drawing code renders the snapshot as a paged grid of square slots.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AdminManager.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Server handler for an inventory request. clientRequest is passed back unchanged so the
        /// requesting client can ignore answers to older refreshes. The checks run in order:
        /// quarantine, server only, admin, cooldown. Character lookup comes only after all of them
        /// pass.
        /// </summary>
        private static void RPC_InventoryRequest(long sender, int clientRequest, long target,
            ZDOID character)
        {
            if (DenyQuarantined(sender))
            {
                return;
            }

            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null)
            {
                return;
            }

            if (!IsAdminSender(sender))
            {
                Reply(sender, "Permission denied: only admins can view inventories.", true);
                return;
            }

            // The cooldown is keyed by sender. For example, a request at t=10 stores 13, a second
            // request at t=12 is refused, and UpdateInventoryRequests drops the entry at t>=13.
            if (m_instance.m_inventoryCooldowns.TryGetValue(sender, out float cooldownUntil) &&
                Time.unscaledTime < cooldownUntil)
            {
                Reply(sender, "Wait a few seconds before refreshing inventory.", true);
                return;
            }

            // The stamp is set before any lookup, so a request that ends in an "unavailable" reply
            // still starts the 3-second window.
            m_instance.m_inventoryCooldowns[sender] = Time.unscaledTime + 3f;

            // Without a character id, fall back to the account's live character.
            if (character.IsNone() && target != 0L)
            {
                // A host's own player is found directly. Otherwise the peers are scanned for a
                // matching player id. If nothing matches, character stays None and the ZDO lookup
                // below yields null, which gives the offline reply.
                if (Player.m_localPlayer != null &&
                    Player.m_localPlayer.GetPlayerID() == target)
                {
                    character = Player.m_localPlayer.GetZDOID();
                }
                else
                {
                    foreach (ZNetPeer acceptedPeer in ZNet.instance.GetPeers())
                    {
                        if (PeerPlayerId(acceptedPeer) == target)
                        {
                            character = acceptedPeer.m_characterID;
                            break;
                        }
                    }
                }
            }

            // player can be null when no loaded object exists here, even though the ZDO does. In
            // that case the prefab check below decides whether the target is a player character.
            Player player = FindInventoryCharacter(character);
            ZDO zdo = (!character.IsNone() && ZDOMan.instance != null)
                ? ZDOMan.instance.GetZDO(character)
                : null;
            if (zdo == null)
            {
                Reply(sender, "Inventory unavailable: character is offline or not loaded.", true);
                return;
            }
            GameObject characterPrefab = (ZNetScene.instance != null)
                ? ZNetScene.instance.GetPrefab(zdo.GetPrefab())
                : null;
            // Either a loaded Player or a ZDO whose prefab carries a Player component is accepted.
            // Any other object id is refused.
            if (player == null && (characterPrefab == null ||
                characterPrefab.GetComponent<Player>() == null))
            {
                Reply(sender, "Inventory unavailable: target is not a player character.", true);
                return;
            }

            // The ZDO owner picks the path. If the server owns it, the capture happens inline.
            // Otherwise the request is forwarded to the owning peer.
            long owner = zdo.GetOwner();
            if (owner == ServerPeerId())
            {
                try
                {
                    ZNetView ownerView = player != null ? player.GetComponent<ZNetView>() : null;
                    // Capture only from a valid view this process owns. Otherwise refuse rather
                    // than read an object owned elsewhere.
                    if (ownerView == null || !ownerView.IsValid() || !ownerView.IsOwner())
                    {
                        Reply(sender, "Inventory unavailable: character is not loaded on its owner.",
                            true);
                        return;
                    }
                    // The inline capture is wrapped so an exception becomes a warning log and a
                    // generic reply to the admin.
                    SendInventorySnapshot(sender, clientRequest, CaptureInventory(player), character);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Inventory capture failed: " + ex);
                    Reply(sender, "Inventory preview unavailable.", true);
                }
                return;
            }
            // The owning peer must still be connected to receive the capture RPC.
            if (ZNet.instance.GetPeer(owner) == null)
            {
                Reply(sender, "Inventory unavailable: the character's owner is disconnected.", true);
                return;
            }
            // Each admin may have only one remote request outstanding. This is a linear scan,
            // since pending entries are keyed by request id, not by requester.
            foreach (InventoryRequest pending in m_instance.m_inventoryRequests.Values)
            {
                if (pending.Requester == sender)
                {
                    Reply(sender, "An inventory request is already pending.", true);
                    return;
                }
            }

            // The counter is incremented before use, so each forwarded request gets a new id. Peer
            // is stored so RPC_InventoryReply can reject answers from anyone else, and Expires
            // drives the timeout in UpdateInventoryRequests.
            int id = ++m_instance.m_nextInventoryRequest;
            m_instance.m_inventoryRequests[id] = new InventoryRequest
            {
                Requester = sender,
                ClientRequest = clientRequest,
                Character = character,
                Peer = owner,
                Expires = Time.unscaledTime + 15f
            };
            // The owner answers with the same id through the reply RPC.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, "AdminManager_InventoryCaptureV2",
                id, character);
        }

        /// <summary>
        /// Runs on the character's owner and ignores anything not sent by the server. It always
        /// sends a reply, with empty data if the character is missing, not owned here or the
        /// capture throws. That way the server's pending entry is answered instead of waiting for
        /// the 15-second timeout.
        /// </summary>
        private static void RPC_InventoryCapture(long sender, int id, ZDOID character)
        {
            if (!IsServerMessage(sender))
            {
                return;
            }

            string data = "";
            try
            {
                Player player = FindInventoryCharacter(character);
                ZNetView ownerView = player != null ? player.GetComponent<ZNetView>() : null;
                if (ownerView != null && ownerView.IsValid() && ownerView.IsOwner())
                {
                    data = CaptureInventory(player);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Inventory capture failed: " + ex);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_InventoryReplyV2",
                id, data);
        }

        /// <summary>
        /// Server side of the round trip. Unknown ids, including ones already expired and removed,
        /// and replies from a peer other than the recorded owner are dropped silently.
        /// </summary>
        private static void RPC_InventoryReply(long sender, int id, string data)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null)
            {
                return;
            }

            if (!m_instance.m_inventoryRequests.TryGetValue(id, out InventoryRequest request) ||
                request.Peer != sender)
            {
                return;
            }

            // The entry is removed before the admin check, so an id can be answered only once. A
            // requester who lost admin status while waiting receives nothing.
            m_instance.m_inventoryRequests.Remove(id);
            if (!IsAdminSender(request.Requester))
            {
                return;
            }
            // Parsing here only validates the snapshot. The raw string is forwarded, and the
            // receiving client parses it again in ReceiveInventory.
            if (ParseInventory(data) == null)
            {
                Reply(request.Requester, "Inventory unavailable or invalid snapshot received.", true);
                return;
            }
            SendInventorySnapshot(request.Requester, request.ClientRequest, data, request.Character);
        }

        /// <summary>
        /// Delivers a snapshot after registering requester, request number, character and data with
        /// AuthorizeInventorySnapshot. When the requester is the server's own peer, the routed RPC
        /// is skipped and ReceiveInventory is called directly.
        /// </summary>
        private static void SendInventorySnapshot(long requester, int clientRequest,
            string data, ZDOID character)
        {
            m_instance.AuthorizeInventorySnapshot(requester, clientRequest, character, data);
            if (requester == ServerPeerId())
            {
                m_instance.ReceiveInventory(clientRequest, data);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(requester, "AdminManager_InventorySnapshotV2",
                    clientRequest, data);
            }
        }

        /// <summary>
        /// Client side. It accepts snapshots only from the server, and only while the local player
        /// is an admin.
        /// </summary>
        private static void RPC_InventorySnapshot(long sender, int clientRequest, string data)
        {
            if (!IsServerMessage(sender) || m_instance == null || !m_instance.IsLocalAdmin())
            {
                return;
            }
            m_instance.ReceiveInventory(clientRequest, data);
        }

        /// <summary>
        /// Only the answer to this client's latest request is kept, so a slow reply to an earlier
        /// refresh cannot overwrite a newer one.
        /// </summary>
        private void ReceiveInventory(int clientRequest, string data)
        {
            if (clientRequest != m_inventoryClientRequest)
            {
                return;
            }
            // The selection and confirm flag are cleared because they refer to entries of the
            // previous snapshot.
            m_selectedInventoryItem = null;
            m_itemConfirm = false;
            m_inventoryPreview = ParseInventory(data);
            // The receipt time feeds the "seconds ago" label in DrawInventoryPreview.
            m_inventoryReceived = Time.unscaledTime;
            Feedback(m_inventoryPreview != null
                ? "Inventory preview updated."
                : "Inventory preview unavailable.", m_inventoryPreview == null);
        }

        /// <summary>
        /// Both loops iterate over copies of the keys, because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private void UpdateInventoryRequests()
        {
            foreach (int requestId in new List<int>(m_inventoryRequests.Keys))
            {
                InventoryRequest request = m_inventoryRequests[requestId];
                // An expired request is removed before the timeout reply, so a late answer from
                // the owner is then ignored by RPC_InventoryReply.
                if (Time.unscaledTime >= request.Expires)
                {
                    m_inventoryRequests.Remove(requestId);
                    Reply(request.Requester,
                        "Inventory preview timed out; check the player's mod version.", true);
                }
            }
            // RPC_InventoryRequest already compares the stored time, so removing passed cooldowns
            // mainly keeps the dictionary from growing.
            foreach (long requester in new List<long>(m_inventoryCooldowns.Keys))
            {
                if (Time.unscaledTime >= m_inventoryCooldowns[requester])
                {
                    m_inventoryCooldowns.Remove(requester);
                }
            }
        }

        /// <summary>
        /// Slot size is floor(available / columns), clamped to 32..48, and zero columns count as
        /// one. For example, 300 px and 8 columns gives 37.5, floored to 37.
        /// </summary>
        private static float InventoryCellSize(int columns, float available)
        {
            return (float)Math.Max(32d, Math.Min(48d, Math.Floor(available / Math.Max(1, columns))));
        }

        /// <summary>
        /// Each slot is inset 2 px on every side, leaving a 4 px gap between neighbours. With cell
        /// 40, slot (1,0) becomes (grid.x+42, grid.y+2, 36, 36).
        /// </summary>
        private static Rect InventorySlotRect(Rect grid, int x, int y, float cell)
        {
            return new Rect(grid.x + x * cell + 2f, grid.y + y * cell + 2f,
                cell - 4f, cell - 4f);
        }

        /// <summary>
        /// Scales the icon uniformly to fit the bounds and centres it. A 64x32 sprite in 32x32
        /// bounds gives scale 0.5, a 32x16 rect and an 8 px vertical offset. A non-positive size
        /// returns the bounds unchanged instead of dividing by zero.
        /// </summary>
        private static Rect FitInventoryIcon(Rect bounds, float width, float height)
        {
            if (width <= 0f || height <= 0f)
            {
                return bounds;
            }

            float scale = Math.Min(bounds.width / width, bounds.height / height);
            float actualWidth = width * scale;
            float actualHeight = height * scale;
            return new Rect(bounds.x + (bounds.width - actualWidth) * 0.5f,
                bounds.y + (bounds.height - actualHeight) * 0.5f, actualWidth, actualHeight);
        }

        /// <summary>
        /// The player overload reserves 264 px of window width, with at least 200 px left for the
        /// frame.
        /// </summary>
        private void DrawInventoryPreview(Player player)
        {
            DrawInventoryPreview(player, Math.Max(200f, m_window.width - 264f));
        }

        /// <summary>
        /// A null player draws nothing, not even the empty frame.
        /// </summary>
        private void DrawInventoryPreview(Player player, float width)
        {
            if (player != null)
            {
                DrawInventoryPreview(player.GetPlayerID(), player.GetZDOID(), width);
            }
        }

        /// <summary>
        /// The account-only overload passes ZDOID.None, so the server falls back to that account's
        /// live character, and it reserves only 88 px of the window.
        /// </summary>
        private void DrawInventoryPreview(long target)
        {
            DrawInventoryPreview(target, ZDOID.None,
                Math.Max(200f, m_window.width - 88f));
        }

        /// <summary>
        /// available is the full outer width of the frame. The inner width, after the 10 px padding
        /// on each side, is computed below.
        /// </summary>
        private void DrawInventoryPreview(long target, ZDOID character, float available)
        {
            // Drop the box margins so the frame sits flush with the panel edge.
            GUIStyle invBox = new GUIStyle(GUI.skin.box);
            invBox.margin = new RectOffset(0, 0, 0, 0);
            invBox.padding = new RectOffset(10, 10, 8, 8);
            GUIStyle lbl = new GUIStyle(m_centerLabel) { alignment = TextAnchor.MiddleLeft };
            GUIStyle muted = new GUIStyle(ValheimMenuSkin.Muted)
            {
                alignment = TextAnchor.MiddleLeft, richText = false, wordWrap = false
            };

            // cell is the inner content width, at least 32, not a slot size. It is the budget for
            // the grid and for the action panel.
            float cell = Math.Max(32f, available - 20f);
            GUILayout.BeginVertical(invBox, GUILayout.Width(available));
            GUILayout.BeginHorizontal(GUILayout.Height(28f));
            GUILayout.Label("Inventory", lbl);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Refresh", PlayerControlStyle, GUILayout.Width(84f), GUILayout.Height(28f)))
            {
                RequestInventory(target, character);
            }
            GUILayout.EndHorizontal();
            // A stored snapshot is shown only when it belongs to the target and character being
            // drawn. Switching selection therefore shows the placeholder, not the previous
            // player's items.
            bool ready = SameInventorySelection(target, character, m_inventoryTarget,
                m_inventoryCharacter) && m_inventoryPreview != null;
            // The age is in whole seconds, truncated and floored at zero.
            GUILayout.Label(ready
                ? "Admin preview | " + Math.Max(0, (int)(Time.unscaledTime - m_inventoryReceived)).ToString() + " seconds ago"
                : "Admin preview", muted, GUILayout.Height(18f));
            GUILayout.Space(6f);
            // The early return must still close the vertical group, because GUILayout needs
            // balanced Begin and End calls.
            if (!ready)
            {
                GUILayout.Box("Refresh to view this character's inventory.",
                    new GUIStyle(GUI.skin.box) { wordWrap = true }, GUILayout.Width(cell), GUILayout.Height(192f));
                GUILayout.Label("Hover over an item to see its name.", muted,
                    GUILayout.Height(24f));
                GUILayout.EndVertical();
                return;
            }

            // Use square cells and let wider containers page sideways instead of
            // stretching cells across the manager window.
            InventorySnapshot preview = m_inventoryPreview;
            // Columns per page is how many 32 px cells fit, at least 1 and at most the container
            // width. With cell 300, that is 9 columns. A 10-wide container then gives (10+8)/9 = 2
            // pages, using ceiling division.
            int columnsPerPage = Math.Min(preview.Width,
                Math.Max(1, (int)(cell / 32f)));
            int totalPages = (preview.Width + columnsPerPage - 1) / columnsPerPage;
            // The stored page is clamped because it may belong to a wider snapshot or a larger
            // window.
            m_inventoryColumnPage = Math.Max(0, Math.Min(totalPages - 1, m_inventoryColumnPage));
            if (totalPages > 1)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("<", PlayerControlStyle, GUILayout.Width(28f), GUILayout.Height(24f)))
                {
                    m_inventoryColumnPage = Math.Max(0, m_inventoryColumnPage - 1);
                }
                // The range is shown 1-based. On page index 1 with 9 columns per page and width
                // 10, it reads "Columns 10-10 of 10".
                GUILayout.Label("Columns " + (m_inventoryColumnPage * columnsPerPage + 1).ToString() + "-" +
                    Math.Min(preview.Width, (m_inventoryColumnPage + 1) * columnsPerPage).ToString() +
                    " of " + preview.Width.ToString(), m_centerLabel);
                if (GUILayout.Button(">", PlayerControlStyle, GUILayout.Width(28f), GUILayout.Height(24f)))
                {
                    m_inventoryColumnPage = Math.Min(totalPages - 1,
                        m_inventoryColumnPage + 1);
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(6f);
            }

            // The last page can be partial. In the example above, visibleColumns is 10-9 = 1.
            int firstColumn = m_inventoryColumnPage * columnsPerPage;
            int visibleColumns = Math.Min(columnsPerPage, preview.Width - firstColumn);
            // Slot size uses columnsPerPage, not visibleColumns, so cells stay the same size on a
            // partial last page. For example, floor(300/9) = 33 gives a reserved grid width of
            // 297.
            float slotSize = InventoryCellSize(columnsPerPage, cell);
            float gridWidth = columnsPerPage * slotSize;
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The flexible spaces on both sides centre the fixed-width grid rectangle.
            Rect grid = GUILayoutUtility.GetRect(gridWidth, preview.Height * slotSize,
                GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Badge text drops to size 10 when slots are under 40 px.
            GUIStyle badge = new GUIStyle(GUI.skin.label) { richText = false,
                fontSize = slotSize < 40f ? 10 : 11, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.LowerRight, padding = new RectOffset(0, 0, 0, 0) };
            GUIStyle equippedBadge = new GUIStyle(badge) { alignment = TextAnchor.UpperLeft };
            badge.normal.textColor = Color.white;
            equippedBadge.normal.textColor = new Color(1f, 0.85f, 0.4f);
            GUIStyle iconLabel = new GUIStyle(GUI.skin.label);
            iconLabel.richText = false;
            iconLabel.padding = new RectOffset(0, 0, 0, 0);

            // Draw the empty slot grid first; items are drawn on top of it.
            for (int y = 0; y < preview.Height; y++)
            {
                for (int x = 0; x < visibleColumns; x++)
                {
                    GUI.Box(InventorySlotRect(grid, x, y, slotSize), GUIContent.none);
                }
            }

            string hoveredName = "";
            foreach (InventoryEntry entry in preview.Items)
            {
                // Entry X is an absolute column. Entries outside the page are skipped, and the
                // rest are shifted left by firstColumn.
                if (entry.X < firstColumn || entry.X >= firstColumn + visibleColumns)
                {
                    continue;
                }
                Rect frame = InventorySlotRect(grid, entry.X - firstColumn, entry.Y,
                    slotSize);
                // The selected slot gets a tinted box under its icon. GUI.color is restored so
                // later controls are not tinted.
                if (m_selectedInventoryItem == entry)
                {
                    Color previousColor = GUI.color;
                    GUI.color = new Color(1f, 0.85f, 0.35f);
                    GUI.Box(frame, GUIContent.none);
                    GUI.color = previousColor;
                }
                Rect content = new Rect(frame.x + 4f, frame.y + 4f,
                    frame.width - 8f, frame.height - 8f);

                // Any missing piece falls back to a "?" label: ObjectDB, the prefab, its ItemDrop,
                // or the sprite texture.
                GameObject itemPrefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(entry.Prefab)
                    : null;
                ItemDrop item = itemPrefab != null
                    ? itemPrefab.GetComponent<ItemDrop>()
                    : null;
                Sprite icon = item != null ? item.m_itemData.GetIcon() : null;
                string name = Localization.instance != null
                    ? Localization.instance.Localize(entry.Name) : entry.Name;
                if (icon != null && icon.texture != null)
                {
                    // textureRect is in pixels, but DrawTextureWithTexCoords takes normalised
                    // coordinates. For example, a 64x64 sprite at (128,0) in a 512x512 atlas gives
                    // (0.25, 0, 0.125, 0.125).
                    Rect source = icon.textureRect;
                    GUI.DrawTextureWithTexCoords(FitInventoryIcon(content, source.width, source.height),
                        icon.texture, new Rect(source.x / icon.texture.width, source.y / icon.texture.height,
                        source.width / icon.texture.width, source.height / icon.texture.height));
                }
                else
                {
                    GUI.Label(content, "?", m_centerLabel);
                }

                Rect stackBadge = new Rect(frame.x + 2f, frame.yMax - 14f,
                    frame.width - 4f, 12f);
                Rect equippedMark = new Rect(frame.x + 2f, frame.y + 1f, 16f, 12f);
                // A count is drawn only for stacks larger than 1, formatted with the invariant
                // culture.
                if (entry.Stack > 1)
                {
                    GUI.Label(stackBadge, entry.Stack.ToString(CultureInfo.InvariantCulture), badge);
                }
                if (entry.Equipped)
                {
                    GUI.Label(equippedMark, "E", equippedBadge);
                }
                // An invisible button over the slot catches clicks and carries the name as a
                // tooltip. Selecting resets the amount to "1" and clears the confirm flag, so a
                // pending confirmation does not carry over to another item.
                if (GUI.Button(frame, new GUIContent("", name), GUIStyle.none))
                {
                    m_selectedInventoryItem = entry;
                    m_itemAmount = "1";
                    m_itemConfirm = false;
                }
                // Hover is tested by hand, and the hovered name replaces the legend line below the
                // grid.
                if (frame.Contains(Event.current.mousePosition))
                {
                    hoveredName = name + (entry.Equipped ? " (equipped)" : "");
                }
            }

            string legend = string.IsNullOrEmpty(hoveredName)
                ? "Click an item for actions | E = equipped" : hoveredName;
            GUILayout.Label(legend, new GUIStyle(muted) { wordWrap = true }, GUILayout.Height(24f));

            // The actions use the same inner width as the grid and are drawn inside the same
            // frame.
            DrawInventoryActions(cell);

            GUILayout.EndVertical();
        }

        /// <summary>
        /// The style is built lazily on first use from m_buttonStyle and cached afterwards.
        /// </summary>
        private GUIStyle PlayerControlStyle
        {
            get
            {
                if (m_playerControlStyle == null)
                {
                    m_playerControlStyle = new GUIStyle(m_buttonStyle)
                    {
                        margin = new RectOffset(0, 0, 0, 0),
                        fontSize = 12,
                        alignment = TextAnchor.MiddleCenter
                    };
                }
                return m_playerControlStyle;
            }
        }

        /// <summary>
        /// Cards are at least 118 px wide with 6 px gaps, clamped to 1..4 per row. For example, 500
        /// px gives (500+6)/118 = 4.28, so 4 columns, and 200 px gives 1.
        /// </summary>
        private static int PlayerActionColumns(float available)
        {
            const float gap = 6f;
            const float minimumCard = 118f;
            return Math.Max(1, Math.Min(4,
                (int)((available + gap) / minimumCard)));
        }

        private void DrawActionGroup(string label, float available,
            params PlayerPanelAction[] actions)
        {
            GUILayout.Space(10f);
            GUILayout.Label(label, ValheimMenuSkin.Muted);
            const float gap = 6f;
            int columns = PlayerActionColumns(available);
            // Card width is capped at 120. Four columns in 500 px give (500-18)/4 = 120.5, so 120.
            float width = Math.Min(120f, (available - (columns - 1) * gap) / columns);
            // Actions are laid out in rows of the computed column count. Flexible spaces centre a
            // short final row.
            for (int first = 0; first < actions.Length; first += columns)
            {
                if (first > 0)
                {
                    GUILayout.Space(gap);
                }
                // Center rows with an odd number of available buttons. A left-ragged
                // row under equal-width group borders looks accidentally misaligned.
                GUILayout.BeginHorizontal(GUILayout.Width(available));
                GUILayout.FlexibleSpace();
                for (int offset = first;
                     offset < Math.Min(first + columns, actions.Length); offset++)
                {
                    if (offset > first)
                    {
                        GUILayout.Space(gap);
                    }
                    PlayerPanelAction action = actions[offset];
                    // The enabled state and colour are saved and restored per card, so one
                    // disabled or highlighted card does not affect the next. ANDing with the old
                    // value keeps an already disabled surrounding area disabled.
                    bool oldEnabled = GUI.enabled;
                    Color oldColor = GUI.color;
                    GUI.enabled = oldEnabled && action.Enabled;
                    if (action.Active)
                    {
                        GUI.color = new Color(0.55f, 1f, 0.55f);
                    }
                    if (PlayerActionCard(action.Label, action.Icon, width))
                    {
                        action.Run();
                    }
                    GUI.enabled = oldEnabled;
                    GUI.color = oldColor;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// The label shows the state read at draw time. The closure captures that value and sends
        /// its negation: it records it with SetTracked, sends it, and applies it directly only when
        /// the target is the local player.
        /// </summary>
        private PlayerPanelAction AbilityAction(Player player, string label, string key)
        {
            bool active = GetPlayerState(player, key);
            return new PlayerPanelAction(label + (active ? " ON" : " OFF"), () =>
            {
                bool enabled = !active;
                SetTracked(player.GetPlayerID(), key, enabled);
                SendAction(player.GetPlayerID(), key, enabled);
                if (player == Player.m_localPlayer)
                {
                    ApplyPlayerAction(player, key, enabled);
                }
            }, active: active, icon: key);
        }

        /// <summary>
        /// local marks the host's own player. Respawn, freeze, quarantine and moderation actions
        /// are disabled for it, while abilities, heal, repair and clear status stay available.
        /// </summary>
        private void DrawSelectedPlayerActions(Player player, float width)
        {
            long id = player.GetPlayerID();
            bool local = id == HostPlayerId();

            DrawActionGroup("Abilities", width,
                AbilityAction(player, "God", "god"), AbilityAction(player, "Ghost", "ghost"),
                AbilityAction(player, "Fly", "fly"), AbilityAction(player, "No Cost", "nocost"));
            DrawActionGroup("Player actions", width,
                new PlayerPanelAction("Heal", () => SendPlayerCommand(id, "heal"), icon: "heal"),
                new PlayerPanelAction("Repair", () => SendPlayerCommand(id, "repairall"), icon: "repairall"),
                new PlayerPanelAction("Clear Status", () => SendPlayerCommand(id, "clearstatus"), icon: "clearstatus"),
                new PlayerPanelAction("Respawn", () => SendRespawn(id), enabled: !local, icon: "respawn"));
            DrawTeleportTools(id, width);
            // The host cannot target itself with these actions.
            DrawActionGroup("Freeze", width,
                new PlayerPanelAction("Freeze", () => SendFreeze(player, true),
                    enabled: !local, icon: "freeze"),
                new PlayerPanelAction("Unfreeze", () => SendFreeze(player, false),
                    enabled: !local, icon: "unfreeze"));
            // The Quarantine card is highlighted while the character is quarantined.
            bool quarantined = QuarantinedCharacter(player);
            DrawActionGroup("Chicken quarantine · walking, chat and Esc allowed", width,
                new PlayerPanelAction("Quarantine", () => SendQuarantine(player, true),
                    enabled: !local, active: quarantined, icon: "quarantine"),
                new PlayerPanelAction("Release", () => SendQuarantine(player, false),
                    enabled: !local, icon: "release"));
            // The admin card's label and highlight both follow the current admin state, and
            // clicking toggles it.
            bool admin = IsModAdmin(id);
            DrawActionGroup("Moderation", width,
                new PlayerPanelAction(admin ? "Remove Admin" : "Grant Admin",
                    () => ToggleAdmin(id), enabled: !local, active: admin, icon: "admin"),
                new PlayerPanelAction("Kill", () => SendKill(id), enabled: !local, icon: "kill"),
                new PlayerPanelAction("Kick", () => SendKick(id), enabled: !local, icon: "kick"),
                new PlayerPanelAction("Ban", () => SendBan(id), enabled: !local, icon: "ban"));
        }

        /// <summary>
        /// Draws a 100 px tall card. The button comes first, then the icon and label are drawn over
        /// it, and the label doubles as the tooltip. The icon is at most 58 px and shrinks to
        /// width-16 on narrow cards.
        /// </summary>
        private bool PlayerActionCard(string label, string icon, float width)
        {
            Rect frame = GUILayoutUtility.GetRect(width, 100f, GUILayout.Width(width),
                GUILayout.Height(100f));
            bool clicked = GUI.Button(frame, new GUIContent("", label), m_cardStyle);
            Texture2D texture = string.IsNullOrEmpty(icon) ? null : IconFor(icon);
            float iconSize = Math.Min(58f, width - 16f);
            if (texture != null)
            {
                GUI.DrawTexture(new Rect(frame.center.x - iconSize * 0.5f, frame.y + 7f,
                    iconSize, iconSize), texture, ScaleMode.ScaleToFit);
            }
            // The label style is created once and reused for every card.
            if (m_playerCardLabel == null)
            {
                m_playerCardLabel = new GUIStyle(m_centerLabel)
                {
                    fontSize = 12,
                    wordWrap = true,
                    richText = false,
                    alignment = TextAnchor.MiddleCenter
                };
            }
            // Room for two lines keeps longer labels from being clipped.
            GUI.Label(new Rect(frame.x + 4f, frame.y + 66f, frame.width - 8f, 30f),
                label, m_playerCardLabel);
            return clicked;
        }

        // The label is centred in the space beside the icon.
        private bool PlayerIconButton(string label, string icon, float width)
        {
            // Without an icon, a plain 32 px layout button is used.
            if (string.IsNullOrEmpty(icon))
            {
                return GUILayout.Button(label, PlayerControlStyle, GUILayout.Width(width),
                    GUILayout.Height(32f));
            }
            // The layout is manual: a 24 px icon at 5 px, and the label from 33 px with a 4 px
            // right margin. Math.Max keeps the label width from going negative on very narrow
            // buttons.
            Rect bounds = GUILayoutUtility.GetRect(width, 32f, GUILayout.Width(width),
                GUILayout.Height(32f));
            bool clicked = GUI.Button(bounds, GUIContent.none, PlayerControlStyle);
            Texture2D texture = IconFor(icon);
            if (texture != null)
            {
                GUI.DrawTexture(new Rect(bounds.x + 5f, bounds.y + 4f, 24f, 24f),
                    texture, ScaleMode.ScaleToFit);
            }
            // The label style clears its backgrounds so the button frame is not painted a second
            // time over the icon.
            GUI.Label(new Rect(bounds.x + 33f, bounds.y, Math.Max(0f, bounds.width - 37f),
                bounds.height), label, new GUIStyle(PlayerControlStyle)
                {
                    alignment = TextAnchor.MiddleCenter,
                    normal = { background = null },
                    hover = { background = null },
                    active = { background = null }
                });
            return clicked;
        }

        /// <summary>
        /// Quarantine controls for an account profile rather than a loaded character. cards selects
        /// the card group; otherwise two icon buttons are drawn. The host's own profile is disabled
        /// in both forms.
        /// </summary>
        private void DrawQuarantineProfileTools(long profile, bool cards = false)
        {
            if (cards)
            {
                bool canMutate = profile != HostPlayerId();
                DrawActionGroup("Chicken quarantine · walking, chat and Esc allowed",
                    Math.Max(200f, m_window.width - 100f),
                    new PlayerPanelAction("Quarantine", () =>
                        SendQuarantineProfile(profile, true),
                        enabled: canMutate, active: ProfileQuarantined(profile),
                        icon: "quarantine"),
                    new PlayerPanelAction("Release", () =>
                        SendQuarantineProfile(profile, false),
                        enabled: canMutate, icon: "release"));
                return;
            }
            GUILayout.Space(8f);
            GUILayout.Label(ProfileQuarantined(profile)
                ? "Account quarantined · walking and chat allowed"
                : "Chicken quarantine", m_centerLabel);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            bool oldEnabled = GUI.enabled;
            // The enabled state is nested and restored after both buttons, so controls drawn later
            // keep the caller's state.
            GUI.enabled = oldEnabled && profile != HostPlayerId();
            if (PlayerIconButton("Quarantine", "quarantine", 158f))
            {
                SendQuarantineProfile(profile, true);
            }
            GUILayout.Space(6f);
            if (PlayerIconButton("Release", "release", 158f))
            {
                SendQuarantineProfile(profile, false);
            }
            GUI.enabled = oldEnabled;
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
    }
}
