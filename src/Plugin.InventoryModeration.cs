/*
 * Implements server-mediated admin moderation: player freezes and taking or deleting items from
 * another character's inventory. An inventory capture gives each item a random token that expires
 * after 60 seconds and is bound to the character, the item object and a fingerprint. The server
 * records which tokens a peer was shown. An item action goes from the admin to the server, which
 * checks permission, access, pending work and ownership. It then goes to the character's owner,
 * which revalidates and applies it, then back to the server and on to the admin as feedback.
 * Periodic updates expire tokens, access grants and operations, and re-send freezes when ownership
 * moves.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using UnityEngine;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The server calls the handler directly with its own peer id; a client routes the same
        /// arguments to the server.
        /// </summary>
        private void SendFreezeProfile(long profile, bool frozen)
        {
            if (ZNet.instance.IsServer()) RPC_FreezePlayerRequest(ServerPeerId(), profile, frozen);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_FreezePlayerRequest", profile, frozen);
        }

        /// <summary>
        /// Returns the Frozen flag of a server freeze record; profile 0 counts as no profile. It
        /// looks up a loaded player's ZDOID first, then falls back to peers whose player id
        /// matches, keyed by their character id. It returns false when neither has a record.
        /// </summary>
        private bool ServerProfileFrozen(long profile)
        {
            if (profile == 0L) return false;
            Player p = FindPlayerById(profile);
            FreezeRequest request;
            if (p != null && m_serverFreezes.TryGetValue(p.GetZDOID(), out request)) return request.Frozen;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                if (PeerPlayerId(peer) == profile && m_serverFreezes.TryGetValue(peer.m_characterID, out request)) return request.Frozen;
            return false;
        }

        /// <summary>
        /// Item moderation runs every call, while the freeze audit runs at most once per unscaled
        /// second.
        /// </summary>
        private void UpdateModeration()
        {
            UpdateItemModeration();
            // Unscaled time keeps the throttle independent of time scale; for example, an audit at
            // 10.2 schedules the next one for 11.2.
            if (Time.unscaledTime < m_nextFreezeAudit) return;
            m_nextFreezeAudit = Time.unscaledTime + 1f;
            // Keys are copied to a list because RemoveOwnedFreeze may change the dictionary during
            // the loop.
            foreach (ZDOID id in new List<ZDOID>(m_ownedFreezes.Keys))
            {
                OwnedFreeze freeze = m_ownedFreezes[id];
                ZNetView view = freeze.Player != null ? freeze.Player.GetComponent<ZNetView>() : null;
                // A locally owned freeze is released once its player is gone or this instance no
                // longer owns the player's view.
                if (view == null || !view.IsValid() || !view.IsOwner()) RemoveOwnedFreeze(id);
            }
            if (!ZNet.instance.IsServer()) return;
            foreach (ZDOID id in new List<ZDOID>(m_serverFreezes.Keys))
            {
                FreezeRequest request = m_serverFreezes[id];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                long owner;
                // A record whose ZDO no longer exists is dropped.
                if (zdo == null) { m_serverFreezes.Remove(id); continue; }
                owner = zdo.GetOwner();
                // When ownership has moved to the server or a connected peer, the freeze is
                // re-sent to the new owner with a fresh 20-second confirmation window. An unknown
                // owner leaves the record unchanged, so the next audit tries again.
                if (owner != request.Owner)
                {
                    if (owner == ServerPeerId() || ZNet.instance.GetPeer(owner) != null)
                    {
                        request.Owner = owner;
                        request.Confirmed = false;
                        request.Expires = Time.unscaledTime + 20f;
                        DispatchFreeze(id, owner, request.Frozen);
                    }
                }
                else if (!request.Confirmed && Time.unscaledTime > request.Expires)
                {
                    Reply(request.Requester, "No freeze response; check the target owner's mod version.", true);
                    request.Confirmed = true;
                }
            }
        }

        /// <summary>
        /// Owned freezes are released through RemoveOwnedFreeze rather than a plain Clear, so their
        /// per-freeze cleanup still runs. Resetting the audit time makes the next UpdateModeration
        /// audit at once.
        /// </summary>
        private void ResetModeration()
        {
            foreach (ZDOID id in new List<ZDOID>(m_ownedFreezes.Keys)) RemoveOwnedFreeze(id);
            m_serverFreezes.Clear();
            m_itemTokens.Clear(); m_inventoryAccess.Clear(); m_itemOperations.Clear();
            m_selectedInventoryItem = null; m_itemConfirm = m_itemActionPending = false;
            m_nextFreezeAudit = 0f;
        }

        /// <summary>
        /// Handler names must match the strings used by the InvokeRoutedRPC calls in this file for
        /// the request, apply, result and feedback chain.
        /// </summary>
        private void RegisterInventoryModeration()
        {
            ZRoutedRpc.instance.Register<string, int, bool>("AdminManager_ItemRequest", RPC_ItemRequest);
            ZRoutedRpc.instance.Register<ZPackage>("AdminManager_ItemApply", RPC_ItemApply);
            ZRoutedRpc.instance.Register<int, bool, string>("AdminManager_ItemResult", RPC_ItemResult);
            ZRoutedRpc.instance.Register<int, bool, string>("AdminManager_ItemFeedback", RPC_ItemFeedback);
        }

        /// <summary>
        /// Accepts exactly the 32-hex-digit form that Guid.NewGuid().ToString("N") produces in
        /// CaptureEditableInventory.
        /// </summary>
        private static bool ValidItemToken(string token)
        {
            Guid ignored;
            return token != null && token.Length == 32 && Guid.TryParseExact(token, "N", out ignored);
        }

        /// <summary>
        /// Inclusive range: with stack 5, amounts 1 to 5 pass and 0 or 6 fail.
        /// </summary>
        private static bool ValidItemAmount(int amount, int stack)
        {
            return amount >= 1 && amount <= stack;
        }

        /// <summary>
        /// The token must belong to the same character; it is still valid at exactly its Expires
        /// time.
        /// </summary>
        private static bool ValidTokenContext(ItemToken token, ZDOID character, float now)
        {
            return token != null && token.Character == character && now <= token.Expires;
        }

        /// <summary>
        /// Hashes the item's saved data plus durability, stack, quality, grid position and shared
        /// name, so a change to any of them between capture and apply yields a different SHA-256. A
        /// null shared name hashes as an empty string.
        /// </summary>
        private static string ItemFingerprint(ItemDrop.ItemData item)
        {
            ZPackage p = new ZPackage();
            item.Save(p); p.Write(item.m_durability); p.Write(item.m_stack); p.Write(item.m_quality);
            p.Write(item.m_gridPos.x); p.Write(item.m_gridPos.y); p.Write(item.m_shared?.m_name ?? "");
            using (SHA256 hash = SHA256.Create())
                return Convert.ToBase64String(hash.ComputeHash(p.GetArray()));
        }

        /// <summary>
        /// Drops every earlier token for this character, so only the newest preview stays
        /// actionable, and drops expired tokens of any character. Each token keeps a direct
        /// reference to the inventory and item for ApplyItemOperation.
        /// </summary>
        private string CaptureEditableInventory(Player player)
        {
            ZDOID character = player.GetZDOID();
            foreach (string token in new List<string>(m_itemTokens.Keys))
                if (m_itemTokens[token].Character == character || Time.unscaledTime > m_itemTokens[token].Expires)
                    m_itemTokens.Remove(token);
            Inventory inventory = player.GetInventory();
            // The header line is "width|height"; each item line has seven fields:
            // prefab|name|stack|x|y|equipped|token.
            List<string> lines = new List<string> { inventory.GetWidth() + "|" + inventory.GetHeight() };
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string token = Guid.NewGuid().ToString("N");
                m_itemTokens[token] = new ItemToken { Character = character, Inventory = inventory, Item = item,
                    Fingerprint = ItemFingerprint(item), Expires = Time.unscaledTime + 60f };
                // Items without a drop prefab are listed with an empty prefab, and
                // ApplyItemOperation refuses to take them.
                lines.Add(Encode(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") + "|" +
                    Encode(item.m_shared.m_name) + "|" + item.m_stack + "|" + item.m_gridPos.x + "|" +
                    item.m_gridPos.y + "|" + (item.m_equipped ? "1" : "0") + "|" + token);
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Stores the tokens a peer was shown, replacing that peer's earlier grant; unparseable
        /// data returns early and leaves the old grant in place. Lines without a valid token, such
        /// as six-field lines, add nothing.
        /// </summary>
        private void AuthorizeInventorySnapshot(long peer, int clientRequest, ZDOID character, string data)
        {
            InventorySnapshot snapshot = ParseInventory(data); if (snapshot == null) return;
            InventoryAccess access = new InventoryAccess { Character = character,
                ClientRequest = clientRequest, Expires = Time.unscaledTime + 60f };
            foreach (InventoryEntry e in snapshot.Items) if (ValidItemToken(e.Token)) access.Tokens.Add(e.Token);
            m_inventoryAccess[peer] = access;
        }

        /// <summary>
        /// Blocks anyone but the server's own peer from acting on the inventory of this process's
        /// local player.
        /// </summary>
        private static bool IsProtectedInventory(long requester, ZDOID character)
        {
            return Player.m_localPlayer != null && character == Player.m_localPlayer.GetZDOID() && requester != ServerPeerId();
        }

        /// <summary>
        /// Runs on the server and checks in order: quarantine, server role, admin rights, token and
        /// access grant, protection, one pending operation per requester, character existence, drop
        /// position and owner connection. Failures before the grant is found reply with request 0,
        /// which ReceiveItemFeedback treats as matching any preview.
        /// </summary>
        private static void RPC_ItemRequest(long sender, string token, int amount, bool delete)
        {
            if (DenyQuarantined(sender)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null) return;
            if (!IsAdminSender(sender)) { ItemFeedback(sender, 0, false, "Permission denied: inventory actions are admin-only."); return; }
            InventoryAccess access;
            if (!ValidItemToken(token) || amount < 1 || !m_instance.m_inventoryAccess.TryGetValue(sender, out access) ||
                Time.unscaledTime > access.Expires || !access.Tokens.Contains(token))
            { ItemFeedback(sender, 0, false, "Preview expired or changed. Refresh the inventory first."); return; }
            if (IsProtectedInventory(sender, access.Character))
            { ItemFeedback(sender, access.ClientRequest, false, "The host's inventory is protected."); return; }
            foreach (ItemOperation pending in m_instance.m_itemOperations.Values)
                if (pending.Requester == sender)
                { ItemFeedback(sender, access.ClientRequest, false, "An item action is already pending."); return; }
            ZDO zdo = ZDOMan.instance.GetZDO(access.Character);
            if (zdo == null) { ItemFeedback(sender, access.ClientRequest, false, "Character is no longer available."); return; }
            // A delete leaves the position at zero and never uses it. A take drops at the
            // requester's own player, raised half a unit; for example, (10, 30, 5) becomes (10,
            // 30.5, 5).
            Vector3 dropPos = Vector3.zero;
            if (!delete)
            {
                Quaternion ignored;
                if (!TryPlayerLocation(PlayerIdOfPeer(sender), out dropPos, out ignored))
                { ItemFeedback(sender, access.ClientRequest, false, "Your character must be ready to receive the pickup."); return; }
            }
            dropPos += Vector3.up * 0.5f;
            long owner = zdo.GetOwner();
            // The owner must be the server itself or a still-connected peer, or the apply message
            // would reach no one.
            if (owner != ServerPeerId() && ZNet.instance.GetPeer(owner) == null)
            { ItemFeedback(sender, access.ClientRequest, false, "The inventory's owner disconnected."); return; }
            // Operation ids start at 1, so the 0 that ApplyItemOperation reports when it fails
            // before reading an id never matches a record. Such a failure reaches the admin only
            // through the 20-second expiry.
            int id = ++m_instance.m_nextItemOperation;
            m_instance.m_itemOperations[id] = new ItemOperation { Requester = sender, Owner = owner,
                ClientRequest = access.ClientRequest, Expires = Time.unscaledTime + 20f };
            // The token is consumed even if the owner later fails, so any retry needs a fresh
            // preview.
            access.Tokens.Remove(token); // single use after the server has selected an owner operation
            // The write order must match the reads in ApplyItemOperation: int, ZDOID, string, int,
            // bool, Vector3.
            ZPackage package = new ZPackage(); package.Write(id); package.Write(access.Character); package.Write(token);
            package.Write(amount); package.Write(delete); package.Write(dropPos);
            Log.LogInfo("Admin inventory request: actor=" + sender + " character=" + access.Character +
                " delete=" + delete + " count=" + amount);
            // The package is rewound so the local apply reads from its start.
            if (owner == ServerPeerId()) { package.SetPos(0); m_instance.ApplyItemOperation(package, true); }
            else ZRoutedRpc.instance.InvokeRoutedRPC(owner, "AdminManager_ItemApply", package);
        }

        private static void RPC_ItemApply(long sender, ZPackage package)
        {
            // Only packages sent by the server are applied.
            if (IsServerMessage(sender) && m_instance != null) m_instance.ApplyItemOperation(package, false);
        }

        private static bool TokenStillMatches(ItemToken token, Inventory inventory, ItemDrop.ItemData item,
            string fingerprint)
        {
            // Requires the same inventory and item objects, the item still present, and an
            // unchanged fingerprint.
            return token != null && token.Inventory == inventory && token.Item == item && inventory.GetAllItems().Contains(item) &&
                token.Fingerprint == fingerprint;
        }

        /// <summary>
        /// Runs on the character's owner. Any exception becomes the failure message, and a result
        /// is always sent back to the server with the operation id.
        /// </summary>
        private void ApplyItemOperation(ZPackage package, bool localServer)
        {
            int id = 0; bool success = false; string message;
            try
            {
                // Oversized packages are rejected before anything is read.
                if (package.Size() > 1024) throw new InvalidOperationException("Invalid item request.");
                id = package.ReadInt(); ZDOID character = package.ReadZDOID(); string token = package.ReadString();
                int amount = package.ReadInt(); bool delete = package.ReadBool(); Vector3 dropPos = package.ReadVector3();
                // Leftover bytes after the expected fields reject the request, as does an unknown,
                // expired or foreign token.
                ItemToken entry; if (package.GetPos() != package.Size() || !ValidItemToken(token) || !m_itemTokens.TryGetValue(token, out entry) || !ValidTokenContext(entry, character, Time.unscaledTime))
                    throw new InvalidOperationException("Preview expired. Refresh the inventory first.");
                Player player = FindInventoryCharacter(character); ZNetView view = player != null ? player.GetComponent<ZNetView>() : null;
                // Only the current owner of the character's view may change its inventory.
                if (view == null || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Character ownership changed. Refresh and retry.");
                Inventory inventory = player.GetInventory(); ItemDrop.ItemData item = entry.Item;
                if (!TokenStillMatches(entry, inventory, item, ItemFingerprint(item)) || !ValidItemAmount(amount, item.m_stack))
                    throw new InvalidOperationException("The item changed since the preview. Refresh before acting.");
                // The token is removed before any change, so it cannot be replayed even if a later
                // step fails.
                m_itemTokens.Remove(token);
                // The spawned pickup is tracked so the finally block can destroy it when removal
                // does not succeed, which prevents duplicating the item.
                ItemDrop spawned = null; int original = item.m_stack;
                try
                {
                    if (!delete)
                    {
                        if (item.m_dropPrefab == null || !FinitePosition(dropPos))
                            throw new InvalidOperationException("Item cannot be transferred as a pickup.");
                        // The drop uses a clone with equipped cleared, leaving the real item
                        // untouched until removal.
                        ItemDrop.ItemData clone = item.Clone(); clone.m_equipped = false;
                        spawned = ItemDrop.DropItem(clone, amount, dropPos, Quaternion.identity);
                        ZNetView spawnView = spawned != null ? spawned.GetComponent<ZNetView>() : null;
                        if (spawnView == null || !spawnView.IsValid())
                            throw new InvalidOperationException("Could not create the pickup; item was not removed.");
                    }
                    // The item is checked again after the drop, in case it left the inventory or
                    // its stack changed in the meantime.
                    if (!inventory.GetAllItems().Contains(item) || item.m_stack != original)
                        throw new InvalidOperationException("Item changed during transfer.");
                    // Only a full-stack removal unequips the item; a partial amount leaves it
                    // equipped.
                    if (amount == original && item.m_equipped)
                        player.UnequipItem(item, false);
                    if (!RemoveModeratedStack(inventory, item, amount))
                        throw new InvalidOperationException("Item was not removed.");
                    success = true;
                }
                finally { if (!success && spawned != null) { ZNetView spawnView = spawned.GetComponent<ZNetView>(); if (spawnView != null && spawnView.IsValid()) ZNetScene.instance.Destroy(spawned.gameObject); else UnityEngine.Object.Destroy(spawned.gameObject); } }
                message = (delete ? "Deleted " : "Moved ") + amount + " item(s)" + (delete ? "" : " to a pickup at your requested position") + ". Refresh the preview.";
                Log.LogInfo("Admin inventory action: " + (delete ? "delete" : "take") + " character=" + character + " count=" + amount);
            }
            catch (Exception e) { message = e.Message; Log.LogWarning("Inventory action failed: " + e); }
            // The local server passes its own peer id, which matches the recorded owner when the
            // server owns the character.
            if (localServer) RPC_ItemResult(ServerPeerId(), id, success, message);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_ItemResult", id, success, message);
        }

        private static bool FinitePosition(Vector3 pos)
        {
            // Rejects NaN or infinity in any component.
            return !float.IsNaN(pos.x) && !float.IsInfinity(pos.x) && !float.IsNaN(pos.y) && !float.IsInfinity(pos.y) &&
                !float.IsNaN(pos.z) && !float.IsInfinity(pos.z);
        }

        /// <summary>
        /// Returns RemoveItem's result. If RemoveItem throws, the outcome is judged from the
        /// inventory: a full removal must make the item disappear, and a partial one must leave,
        /// for example, 7 of 10 after removing 3. A visible removal counts as success so the pickup
        /// is kept; otherwise the exception is rethrown and the caller destroys the pickup.
        /// </summary>
        private static bool RemoveModeratedStack(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            if (inventory == null || item == null || !inventory.GetAllItems().Contains(item) ||
                !ValidItemAmount(amount, item.m_stack)) return false;
            int before = item.m_stack;
            try { return inventory.RemoveItem(item, amount); }
            catch (Exception e)
            {
                bool observable = amount == before ? !inventory.GetAllItems().Contains(item) : item.m_stack == before - amount;
                if (!observable) throw;
                Log?.LogWarning("Inventory callback failed after item removal: " + e);
                return true;
            }
        }

        private static void RPC_ItemResult(long sender, int id, bool success, string message)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_instance == null) return;
            ItemOperation operation;
            // Results are accepted only from the owner recorded for that id, and removing the
            // record makes duplicate results no-ops.
            if (!m_instance.m_itemOperations.TryGetValue(id, out operation) || operation.Owner != sender) return;
            m_instance.m_itemOperations.Remove(id);
            ItemFeedback(operation.Requester, operation.ClientRequest, success, message);
        }

        private static void ItemFeedback(long requester, int clientRequest, bool success, string message)
        {
            // Feedback for the server's own requests is delivered locally; feedback for a
            // disconnected requester is dropped.
            if (requester == ServerPeerId()) m_instance.ReceiveItemFeedback(clientRequest, success, message);
            else if (ZNet.instance.GetPeer(requester) != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(requester, "AdminManager_ItemFeedback", clientRequest, success, message);
        }

        private static void RPC_ItemFeedback(long sender, int clientRequest, bool success, string message)
        {
            if (IsServerMessage(sender) && m_instance != null) m_instance.ReceiveItemFeedback(clientRequest, success, message);
        }

        /// <summary>
        /// Always clears the pending flag. The preview is cleared only for request 0 or the current
        /// request, so a stale reply cannot wipe a newer preview.
        /// </summary>
        private void ReceiveItemFeedback(int request, bool success, string message)
        {
            m_itemActionPending = false;
            if (request == 0 || request == m_inventoryClientRequest)
            {
                m_inventoryPreview = null; m_selectedInventoryItem = null; m_itemConfirm = false;
            }
            Feedback(message, !success);
        }

        /// <summary>
        /// An immediate-mode GUI draw that repeats each GUI event. Controls are disabled while an
        /// action is pending, and the caller's GUI.enabled state is restored on the normal path.
        /// </summary>
        private void DrawInventoryActions(float width)
        {
            InventoryEntry item = m_selectedInventoryItem;
            if (item == null || !IsLocalAdmin()) return;
            string name = Localization.instance != null ? Localization.instance.Localize(item.Name) : item.Name;
            // Rich text is off, so item names are shown literally.
            GUILayout.Space(6); GUILayout.Label(name + " (stack " + item.Stack + ")",
                new GUIStyle(GUI.skin.label) { richText = false, wordWrap = true }, GUILayout.Width(width));
            if (!ValidItemToken(item.Token)) { GUILayout.Label("Refresh to enable item actions."); return; }
            bool old = GUI.enabled; GUI.enabled = old && !m_itemActionPending;
            GUILayout.BeginHorizontal(); GUILayout.Label("Count", GUILayout.Width(40));
            // The count field accepts at most 8 characters.
            m_itemAmount = GUILayout.TextField(m_itemAmount, 8, GUILayout.Width(64), GUILayout.Height(28));
            GUILayout.EndHorizontal();
            DrawActionGroup("Inventory actions", width,
                new PlayerPanelAction("Take", () => { m_itemDelete = false; m_itemConfirm = true; }, true, false, "takeitem"),
                new PlayerPanelAction("Delete", () => { m_itemDelete = true; m_itemConfirm = true; }, true, false, "deleteitem"));
            if (m_itemConfirm)
            {
                // NumberStyles.None accepts only digits, so " 3" or "+3" fail. The preview stack
                // bounds the amount here, while the owner checks it again against the live stack.
                int amount; bool valid = int.TryParse(m_itemAmount, NumberStyles.None, CultureInfo.InvariantCulture, out amount) && ValidItemAmount(amount, item.Stack);
                GUILayout.Label(valid ? (m_itemDelete ? "Permanently delete " : "Move to a pickup at your feet: ") + amount + " x " + name + "?"
                    : "Enter a count from 1 to " + item.Stack + ".", new GUIStyle(GUI.skin.label) { richText = false, wordWrap = true }, GUILayout.Width(width));
                GUILayout.BeginHorizontal();
                GUI.enabled = old && !m_itemActionPending && valid;
                if (GUILayout.Button(m_itemDelete ? "Confirm delete" : "Confirm take", PlayerControlStyle, GUILayout.Height(30)))
                {
                    // The 25-second client deadline is longer than the server's 20-second expiry,
                    // so the server's timeout feedback normally arrives first.
                    m_itemActionPending = true; m_itemClientDeadline = Time.unscaledTime + 25f;
                    if (ZNet.instance.IsServer()) RPC_ItemRequest(ServerPeerId(), item.Token, amount, m_itemDelete);
                    else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_ItemRequest", item.Token, amount, m_itemDelete);
                }
                GUI.enabled = old && !m_itemActionPending; GUILayout.Space(6);
                if (GUILayout.Button("Cancel", PlayerControlStyle, GUILayout.Height(30))) m_itemConfirm = false;
                GUILayout.EndHorizontal();
            }
            GUI.enabled = old;
        }

        /// <summary>
        /// Every instance expires its own tokens. The server also fails operations that reach their
        /// deadline (inclusive) and drops access grants whose deadline has passed. A client gives
        /// up once its own deadline passes.
        /// </summary>
        private void UpdateItemModeration()
        {
            if (m_itemActionPending && Time.unscaledTime > m_itemClientDeadline)
            { m_itemActionPending = false; m_itemConfirm = false; Feedback("No item-action response. Refresh and inspect the target inventory before retrying.", true); }
            if (ZNet.instance.IsServer())
            {
                foreach (int id in new List<int>(m_itemOperations.Keys))
                {
                    ItemOperation op = m_itemOperations[id];
                    if (Time.unscaledTime >= op.Expires)
                    { m_itemOperations.Remove(id); ItemFeedback(op.Requester, op.ClientRequest, false, "No item-action response. Refresh and inspect the inventory before retrying."); }
                }
                foreach (long peer in new List<long>(m_inventoryAccess.Keys))
                    if (Time.unscaledTime > m_inventoryAccess[peer].Expires) m_inventoryAccess.Remove(peer);
            }
            foreach (string token in new List<string>(m_itemTokens.Keys))
                if (Time.unscaledTime > m_itemTokens[token].Expires) m_itemTokens.Remove(token);
        }
        /// <summary>
        /// These four handlers are registered under the V2 names used by RequestInventory.
        /// </summary>
        private void RegisterInventory()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register<int, long, ZDOID>("AdminManager_InventoryRequestV2", RPC_InventoryRequest);
            rpc.Register<int, ZDOID>("AdminManager_InventoryCaptureV2", RPC_InventoryCapture);
            rpc.Register<int, string>("AdminManager_InventoryReplyV2", RPC_InventoryReply);
            rpc.Register<int, string>("AdminManager_InventorySnapshotV2", RPC_InventorySnapshot);
        }

        /// <summary>
        /// With a plugin instance, the capture carries action tokens; without one, it falls back to
        /// the six-field format, which has no tokens.
        /// </summary>
        private static string CaptureInventory(Player player)
        {
            if (player == null) return "";
            if (m_instance != null) return m_instance.CaptureEditableInventory(player);
            return SerializeInventory(player.GetInventory());
        }

        /// <summary>
        /// Uses the same line format as CaptureEditableInventory, minus the token field.
        /// </summary>
        private static string SerializeInventory(Inventory inventory)
        {
            if (inventory == null) return "";
            List<string> lines = new List<string> { inventory.GetWidth() + "|" + inventory.GetHeight() };
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                lines.Add(Encode(item.m_dropPrefab != null ? item.m_dropPrefab.name : "") + "|" + Encode(item.m_shared.m_name) +
                    "|" + item.m_stack + "|" + item.m_gridPos.x + "|" + item.m_gridPos.y + "|" + (item.m_equipped ? "1" : "0"));
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Any invalid part rejects the whole snapshot. Limits are 65536 characters, width and
        /// height 1 to 32, area up to 512, and at most 513 lines (one header plus 512 items). Each
        /// line needs 6 or 7 fields, a positive stack, a cell inside the grid and equipped "0" or
        /// "1". Each cell (index y*width+x, so x 3, y 2 at width 8 is 19) and each token may appear
        /// only once.
        /// </summary>
        private static InventorySnapshot ParseInventory(string data)
        {
            if (string.IsNullOrEmpty(data) || data.Length > 65536) return null;
            string[] lines = data.Split('\n'); string[] dim = lines[0].Split('|');
            int width, height;
            if (dim.Length != 2 || !int.TryParse(dim[0], out width) || !int.TryParse(dim[1], out height) ||
                width < 1 || width > 32 || height < 1 || height > 32 || width * height > 512 || lines.Length > 513) return null;
            InventorySnapshot snapshot = new InventorySnapshot { Width = width, Height = height };
            HashSet<int> occupied = new HashSet<int>(); HashSet<string> tokens = new HashSet<string>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] p = lines[i].Split('|'); int stack, x, y;
                if (p.Length != 6 && p.Length != 7 || !int.TryParse(p[2], out stack) || stack < 1 || !int.TryParse(p[3], out x) || !int.TryParse(p[4], out y) ||
                    x < 0 || x >= width || y < 0 || y >= height || (p[5] != "0" && p[5] != "1") || !occupied.Add(y * width + x)) return null;
                try
                {
                    string prefab = Decode(p[0]), name = Decode(p[1]);
                    if (prefab.Length > 256 || name.Length > 256) return null;
                    string token = p.Length == 7 ? p[6] : "";
                    if (p.Length == 7) { if (!ValidItemToken(token) || !tokens.Add(token)) return null; }
                    snapshot.Items.Add(new InventoryEntry { Prefab = prefab, Name = name, Stack = stack, X = x, Y = y, Equipped = p[5] == "1", Token = token });
                }
                catch (FormatException) { return null; }
            }
            return snapshot;
        }

        /// <summary>
        /// A linear search over loaded players; ZDOID.None never matches.
        /// </summary>
        private static Player FindInventoryCharacter(ZDOID character)
        {
            if (character.IsNone()) return null;
            foreach (Player player in Player.GetAllPlayers())
                if (player != null && player.GetZDOID() == character) return player;
            return null;
        }

        /// <summary>
        /// Both the player id and the character id must match.
        /// </summary>
        private static bool SameInventorySelection(long selected, ZDOID selectedCharacter, long received, ZDOID receivedCharacter)
        { return selected == received && selectedCharacter == receivedCharacter; }

        private void RequestInventory(Player player)
        { if (player != null) RequestInventory(player.GetPlayerID(), player.GetZDOID()); }

        private void RequestInventory(long target)
        { RequestInventory(target, ZDOID.None); }

        /// <summary>
        /// Increments the request counter so ReceiveItemFeedback can tell the current preview from
        /// replies to older ones. The selection, confirmation and preview are cleared before the
        /// request is sent.
        /// </summary>
        private void RequestInventory(long target, ZDOID character)
        {
            m_selectedInventoryItem = null; m_itemConfirm = false;
            m_inventoryTarget = target; m_inventoryCharacter = character; int request = ++m_inventoryClientRequest; m_inventoryPreview = null;
            Feedback("Requesting inventory preview...", false);
            if (ZNet.instance == null || ZRoutedRpc.instance == null) { Feedback("Not connected.", true); return; }
            if (ZNet.instance.IsServer()) RPC_InventoryRequest(ServerPeerId(), request, target, character);
            else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_InventoryRequestV2", request, target, character);
        }
    }
}
