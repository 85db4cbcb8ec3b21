/*
 * Turns game sprites into IMGUI button icons, draws admin toggle and action buttons, and sends
 * player actions such as kill, respawn, kick, ban, allowlist changes and local commands to the
 * server. LoadUiIcons fills m_icons, and the overlay methods then replace some of those entries
 * with composed copies, so overlays only apply to keys that were already loaded. The button
 * methods read m_icons and record toggle states in m_state, keyed by player id. Each Send method
 * calls its RPC handler directly on the server or routes it to the server peer. The server handler
 * checks permissions and either applies the action itself or forwards it to the target peer, which
 * runs the same handler again.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using AdminManager.UI;
using UnityEngine;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs repeatedly until it marks itself loaded, so sprites that appear later can still be
        /// picked up. It gives up after 600 calls that still have missing sprites, or after any
        /// exception.
        /// </summary>
        private void LoadUiIcons()
        {
            if (m_uiIconsLoaded)
            {
                return;
            }

            try
            {
                // This scans every loaded Sprite object, so it can find atlas sprites that no
                // scene object references.
                Sprite[] allSprites = Resources.FindObjectsOfTypeAll<Sprite>();
                if (allSprites == null || allSprites.Length == 0)
                {
                    return;
                }

                Dictionary<string, Sprite> byName = new Dictionary<string, Sprite>();
                foreach (Sprite sprite in allSprites)
                {
                    if (sprite == null) continue;
                    string name = sprite.name;
                    // When several sprites share a name, the first one found wins.
                    if (string.IsNullOrEmpty(name) || byName.ContainsKey(name)) continue;
                    byName[name] = sprite;
                }

                int missing = 0;
                foreach (KeyValuePair<string, string> entry in m_uiSpriteMap)
                {
                    // Keys resolved on an earlier attempt are skipped, so a retry never builds a
                    // second texture for them.
                    if (m_uiIcons.Contains(entry.Key)) continue;
                    Sprite sprite;
                    if (byName.TryGetValue(entry.Value, out sprite))
                    {
                        // The texture may be a new cropped copy or the sprite's own texture; see
                        // TextureFromSprite.
                        Texture2D atlasIcon = TextureFromSprite(sprite);
                        if (atlasIcon != null)
                        {
                            m_icons[entry.Key] = atlasIcon;
                            m_uiIcons.Add(entry.Key);
                        }
                    }
                    else
                    {
                        missing++;
                    }
                }

                // The counter only increases while something is missing. For example, if one
                // sprite never appears, calls 1 to 600 return early, and on call 601 the counter
                // reaches 601, so the miss is logged and loading stops.
                if (missing > 0 && ++m_uiIconAttempts <= 600)
                {
                    return;
                }
                if (missing > 0)
                {
                    Log.LogInfo("Admin Manager: UI sprites not found: " + missing);
                }
                m_uiIconsLoaded = true;
            }
            catch
            {
                // A failure also marks loading done, which stops further retries.
                m_uiIconsLoaded = true;
            }
        }

        /// <summary>
        /// m_uiOverlayDone keeps this idempotent. Without it, each call would blend the overlay
        /// again onto an icon that already has it.
        /// </summary>
        private void ApplyOverlays()
        {
            ApplyBuilderCameraOverlay();
            foreach (KeyValuePair<string, string> entry in m_uiOverlayMap)
            {
                if (m_uiOverlayDone.Contains(entry.Key)) continue;
                Texture2D baseTex;
                if (!m_icons.TryGetValue(entry.Key, out baseTex) || baseTex == null) continue;
                // The overlay is generated at the base icon's width, so downscaling in OverlayIcon
                // stays close to 1:1.
                Texture2D overlayTex = IconFactory.Create(entry.Value, baseTex.width);
                if (overlayTex == null) continue;
                // For "unlimitedweight", the overlay goes in the corner at 0.56 scale, and every
                // other key is centered at 0.72. For a 64px base, that gives a 36px corner badge,
                // or a 46px centered overlay starting at x=(64-46)/2=9.
                Texture2D combined = OverlayIcon(baseTex, overlayTex, (entry.Key == "unlimitedweight") ? 0.56f : 0.72f, entry.Key == "unlimitedweight");
                // OverlayIcon reads the overlay through its own readable copy, so the generated
                // texture can be freed straight after the blend.
                UnityEngine.Object.Destroy(overlayTex);
                // baseTex handed back means nothing was drawn, so the key is not marked done.
                if (combined == null || ReferenceEquals(combined, baseTex)) continue;
                m_icons[entry.Key] = combined;
                m_uiOverlayDone.Add(entry.Key);
            }
        }

        /// <summary>
        /// Puts the first icon of the "CapeFeather" item in the corner of the "freebuild" icon. It
        /// waits until ObjectDB exists, so calling it before the item database loads does nothing
        /// and it retries on a later call.
        /// </summary>
        private void ApplyBuilderCameraOverlay()
        {
            Texture2D baseTex;
            if (m_uiOverlayDone.Contains("freebuild") || ObjectDB.instance == null
                || !m_icons.TryGetValue("freebuild", out baseTex) || baseTex == null)
            {
                return;
            }
            GameObject capePrefab = ObjectDB.instance.GetItemPrefab("CapeFeather");
            ItemDrop cape = capePrefab != null ? capePrefab.GetComponent<ItemDrop>() : null;
            Sprite[] capeIcons = cape?.m_itemData?.m_shared?.m_icons;
            if (capeIcons == null || capeIcons.Length == 0 || capeIcons[0] == null) return;
            Texture2D overlayTex = TextureFromSprite(capeIcons[0]);
            if (overlayTex == null) return;
            // At a 0.42 scale on a 64px base, the badge is round(26.88)=27px, with
            // startX=64-27-round(1.92)=35 and startY=2.
            Texture2D combined = OverlayIcon(baseTex, overlayTex, 0.42f, true);
            // A cropped copy is only the blend's source; the sprite's own texture is shared.
            if (!ReferenceEquals(overlayTex, capeIcons[0].texture)) UnityEngine.Object.Destroy(overlayTex);
            if (combined == null || ReferenceEquals(combined, baseTex)) return;
            m_icons["freebuild"] = combined;
            m_uiOverlayDone.Add("freebuild");
        }

        /// <summary>
        /// Returns a texture holding just the sprite's rectangle. A sprite that covers its whole
        /// texture returns that texture itself. An atlas sprite is copied through the GPU and then
        /// cropped, because its texture may not be CPU-readable.
        /// </summary>
        private static Texture2D TextureFromSprite(Sprite sprite)
        {
            if (sprite == null || sprite.texture == null) return null;
            Texture2D src = sprite.texture;
            Rect rect = sprite.textureRect;
            // A full-texture sprite hands back the shared source texture, so callers compare by
            // reference before destroying the result.
            if (rect.x <= 0f && rect.y <= 0f && rect.width >= src.width && rect.height >= src.height) return src;
            // The rect is floored. For example, (10.5, 20.7, 32.9, 32) becomes x=10, y=20, width
            // 32, height 32, and the size is never below 1.
            int x = Mathf.FloorToInt(rect.x);
            int y = Mathf.FloorToInt(rect.y);
            int width = Mathf.Max(1, Mathf.FloorToInt(rect.width));
            int height = Mathf.Max(1, Mathf.FloorToInt(rect.height));
            try
            {
                RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
                RenderTexture prev = RenderTexture.active;
                // Blit plus ReadPixels is how the pixels get onto the CPU, because GetPixels would
                // throw on a non-readable source.
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D full = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                full.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                full.Apply();
                // The previously active render target is restored before the temporary one is
                // released, so other rendering is not left pointing at it.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Texture2D output = new Texture2D(width, height, TextureFormat.RGBA32, false);
                output.filterMode = FilterMode.Bilinear;
                output.wrapMode = TextureWrapMode.Clamp;
                output.hideFlags = HideFlags.HideAndDontSave;
                // GetPixels uses Unity's bottom-left origin, which matches the sprite's
                // textureRect coordinates.
                output.SetPixels(full.GetPixels(x, y, width, height));
                output.Apply();
                UnityEngine.Object.Destroy(full);
                return output;
            }
            catch
            {
                // On failure, the whole source texture comes back instead of the crop, so the icon
                // can show the full atlas.
                return src;
            }
        }

        /// <summary>
        /// Makes a CPU-readable RGBA32 copy of any texture through a temporary render texture. The
        /// caller owns and must destroy the copy, and the method gives null on failure.
        /// </summary>
        private static Texture2D MakeReadable(Texture2D src)
        {
            if (src == null) return null;
            try
            {
                RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                Texture2D outTex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                outTex.hideFlags = HideFlags.HideAndDontSave;
                outTex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                outTex.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                return outTex;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blends the overlay onto a new copy of the base and leaves both inputs unchanged. If the
        /// overlay is null or a readable copy fails, the base itself comes back, and callers treat
        /// that reference as "nothing drawn". A null base gives back the overlay.
        /// </summary>
        private static Texture2D OverlayIcon(Texture2D baseTex, Texture2D overlayTex, float scale = 0.72f, bool corner = false)
        {
            if (overlayTex == null) return baseTex;
            if (baseTex == null) return overlayTex;
            Texture2D readableBase = MakeReadable(baseTex);
            Texture2D readableOverlay = MakeReadable(overlayTex);
            if (readableBase == null || readableOverlay == null) return baseTex;

            try
            {
                int baseWidth = readableBase.width;
                int baseHeight = readableBase.height;
                int overlayWidth = readableOverlay.width;
                int overlayHeight = readableOverlay.height;
                Color32[] basePixels = readableBase.GetPixels32();
                Color32[] overlayPixels = readableOverlay.GetPixels32();

                int targetWidth = Mathf.Max(1, Mathf.RoundToInt(baseWidth * scale));
                int targetHeight = Mathf.Max(1, Mathf.RoundToInt(baseHeight * scale));
                // With corner off, the overlay is centered. With corner on, it sits 3% in from the
                // right and 3% up from the bottom, since pixel rows start at the bottom.
                int startX = (baseWidth - targetWidth) / 2;
                int startY = (baseHeight - targetHeight) / 2;
                if (corner)
                {
                    startX = baseWidth - targetWidth - Mathf.RoundToInt(baseWidth * 0.03f);
                    startY = Mathf.RoundToInt(baseHeight * 0.03f);
                }
                for (int y = 0; y < targetHeight; y++)
                {
                    // Nearest-neighbour scaling by integer division. With a 64px overlay and a
                    // 46px target, row y=45 samples row 45*64/46=62, and the clamp keeps the index
                    // inside the overlay.
                    int sourceY = Mathf.Clamp(y * overlayHeight / targetHeight, 0, overlayHeight - 1);
                    for (int x = 0; x < targetWidth; x++)
                    {
                        int sourceX = Mathf.Clamp(x * overlayWidth / targetWidth, 0, overlayWidth - 1);
                        Color32 src = overlayPixels[sourceY * overlayWidth + sourceX];
                        // Fully transparent overlay pixels leave the base untouched.
                        if (src.a == 0) continue;
                        int destX = startX + x;
                        int destY = startY + y;
                        // The bounds check keeps corner placement from writing outside the base
                        // when the offsets push it past an edge.
                        if (destX < 0 || destY < 0 || destX >= baseWidth || destY >= baseHeight) continue;
                        int destIndex = destY * baseWidth + destX;
                        Color32 dst = basePixels[destIndex];
                        // Standard "over" blend. For example, src a=128 gives alpha≈0.502, and a
                        // red of src 200 over dst 100 gives 200*0.502+100*0.498≈150. The result's
                        // alpha is the larger of the two, so the overlay never makes the base more
                        // transparent.
                        float alpha = src.a / 255f;
                        basePixels[destIndex] = new Color32(
                            (byte)(src.r * alpha + dst.r * (1f - alpha)),
                            (byte)(src.g * alpha + dst.g * (1f - alpha)),
                            (byte)(src.b * alpha + dst.b * (1f - alpha)),
                            (byte)Mathf.Max(dst.a, src.a));
                    }
                }

                Texture2D result = new Texture2D(baseWidth, baseHeight, TextureFormat.RGBA32, false);
                result.filterMode = FilterMode.Bilinear;
                result.wrapMode = TextureWrapMode.Clamp;
                result.hideFlags = HideFlags.HideAndDontSave;
                result.SetPixels32(basePixels);
                result.Apply();
                return result;
            }
            finally
            {
                // Only the temporary readable copies are destroyed here, and that happens whether
                // or not the blend succeeded.
                UnityEngine.Object.Destroy(readableBase);
                UnityEngine.Object.Destroy(readableOverlay);
            }
        }

        /// <summary>
        /// Any exception from the state delegate is treated as off. When run is false, the button
        /// still draws but a click does nothing.
        /// </summary>
        private void DrawToggle(string label, string command, Func<bool> state, bool run, long pid)
        {
            bool on = false;
            try { on = state(); } catch { }
            Color prevColor = GUI.color;
            GUI.color = on ? new Color(0.4f, 1f, 0.4f) : Color.white;
            Texture2D icon = m_icons.ContainsKey(command) ? m_icons[command] : m_sprites.PlaceholderIcon.texture;
            if (GUILayout.Button(new GUIContent(label + (on ? " [ON]" : " [OFF]"), icon), m_buttonStyle, GUILayout.Height(52f)))
            {
                // Only these four commands record a tracked state, stored under player id 0. The
                // stored value is the inverse of the state read before the click.
                if (run) { Run(command); if (command == "god" || command == "ghost" || command == "fly" || command == "nocost") SetTracked(0L, command, !on); }
            }
            GUI.color = prevColor;
        }

        private void DrawAction(string label, string command)
        {
            Texture2D icon = m_icons.ContainsKey(command) ? m_icons[command] : m_sprites.PlaceholderIcon.texture;
            if (GUILayout.Button(new GUIContent(label, icon), m_buttonStyle, GUILayout.Height(48f)))
            {
                Run(command);
            }
        }

        /// <summary>
        /// A click records the new state, sends it to the server, and applies it at once if the
        /// target is the local player.
        /// </summary>
        private void DrawPlayerToggle(Player p, string label, string action)
        {
            long pid = p.GetPlayerID();
            bool on = GetPlayerState(p, action);
            Color prevColor = GUI.color;
            GUI.color = on ? new Color(0.4f, 1f, 0.4f) : Color.white;
            Texture2D icon = m_icons.ContainsKey(action) ? m_icons[action] : m_sprites.PlaceholderIcon.texture;
            if (GUILayout.Button(new GUIContent(label, icon), m_buttonStyle, GUILayout.Height(42f)))
            {
                bool next = !on;
                SetTracked(pid, action, next);
                SendAction(pid, action, next);
                if (p == Player.m_localPlayer)
                    ApplyPlayerAction(p, action, next);
            }
            GUI.color = prevColor;
        }

        /// <summary>
        /// For the local player, the state comes from the live game. For a remote player, fly comes
        /// from that player's IsDebugFlying, and the other actions come from the value last
        /// recorded in m_state, which defaults to false.
        /// </summary>
        private bool GetPlayerState(Player p, string action)
        {
            if (p == Player.m_localPlayer)
            {
                switch (action)
                {
                    case "god": return IsGodMode(p);
                    case "ghost": return IsGhostMode(p);
                    case "fly": return IsDebugFly(p);
                    case "nocost": return IsNoCost(p);
                    default: return false;
                }
            }
            if (action == "fly")
            {
                return p.IsDebugFlying();
            }
            Dictionary<string, bool> d;
            bool v;
            if (m_state.TryGetValue(p.GetPlayerID(), out d) && d.TryGetValue(action, out v)) return v;
            return false;
        }

        /// <summary>
        /// The per-player map is created on first use, so any id can be recorded without setting it
        /// up first.
        /// </summary>
        private void SetTracked(long pid, string action, bool value)
        {
            Dictionary<string, bool> channels;
            if (!m_state.TryGetValue(pid, out channels))
            {
                channels = new Dictionary<string, bool>();
                m_state[pid] = channels;
            }
            channels[action] = value;
        }

        private void SendAction(long targetPlayerID, string action, bool state)
        {
            try
            {
                // With no network object, the action is neither sent nor applied.
                if (ZNet.instance == null) { return; }
                if (ZNet.instance.IsServer()) { RPC_Action(ServerPeerId(), targetPlayerID, action, state); }
                else { ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Action", targetPlayerID, action, state); }
            }
            catch (Exception e) { Log.LogWarning("SendAction failed: " + e.Message); }
        }

        private void SendPlayerCommand(long targetPlayerID, string command)
        {
            try
            {
                // Offline, the command runs directly only when the target is the local player.
                // With no local player, the target is compared against 0.
                if (ZNet.instance == null) { if (targetPlayerID == (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L)) Run(command); return; }
                if (ZNet.instance.IsServer()) RPC_PlayerCommand(ServerPeerId(), targetPlayerID, command);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_PlayerCommand", targetPlayerID, command);
            }
            catch (Exception e) { Log.LogWarning("SendPlayerCommand failed: " + e.Message); }
        }

        private void SendKill(long targetPlayerID)
        {
            try
            {
                Log.LogInfo("SendKill pid=" + targetPlayerID + " isServer=" + (ZNet.instance != null && ZNet.instance.IsServer()));
                if (ZNet.instance == null)
                {
                    // Offline, a kill only affects the local player, and no respawn is requested.
                    if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID) Player.m_localPlayer.OnDeath();
                    return;
                }
                if (ZNet.instance.IsServer()) RPC_Kill(ServerPeerId(), targetPlayerID);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Kill", targetPlayerID);
            }
            catch (Exception e) { Log.LogWarning("SendKill failed: " + e.Message); }
        }

        private void SendRespawn(long targetPlayerID)
        {
            try
            {
                if (ZNet.instance == null)
                {
                    // Offline, the respawn is requested at once, with no delay.
                    if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID) Game.instance.RequestRespawn(0f, false);
                    return;
                }
                if (ZNet.instance.IsServer()) RPC_Respawn(ServerPeerId(), targetPlayerID);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Respawn", targetPlayerID);
            }
            catch (Exception e) { Log.LogWarning("SendRespawn failed: " + e.Message); }
        }

        private void SendKick(long targetPlayerID)
        {
            try
            {
                Log.LogInfo("SendKick pid=" + targetPlayerID + " isServer=" + (ZNet.instance != null && ZNet.instance.IsServer()));
                // Kick and ban do nothing offline, because both need a connected peer.
                if (ZNet.instance == null) return;
                if (ZNet.instance.IsServer()) RPC_Kick(ServerPeerId(), targetPlayerID);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Kick", targetPlayerID);
            }
            catch (Exception e) { Log.LogWarning("SendKick failed: " + e.Message); }
        }

        private void SendBan(long targetPlayerID)
        {
            try
            {
                if (ZNet.instance == null) return;
                if (ZNet.instance.IsServer()) RPC_Ban(ServerPeerId(), targetPlayerID);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_Ban", targetPlayerID);
            }
            catch (Exception e) { Log.LogWarning("SendBan failed: " + e.Message); }
        }

        /// <summary>
        /// Server-side handler for commands that act on a single player. The sender must be an
        /// admin, or be targeting their own player and hold the permission for that command.
        /// </summary>
        private static void RPC_PlayerCommand(long sender, long targetPlayerID, string command)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // The command is checked against the local-command list before the permission
                // lookup, and it must pass there because PermLabels is indexed with it later.
                if (!IsLocalCommand(command)) { Reply(sender, "Unsupported player command.", true); return; }

                bool senderIsAdmin = IsAdminSender(sender);
                long senderPlayerId = PlayerIdOfPeer(sender);
                bool own = senderPlayerId == targetPlayerID;
                if (!(senderIsAdmin || (own && HasPerm(senderPlayerId, command)))) { Reply(sender, "Permission denied.", true); return; }

                long targetPeer = 0;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers())
                {
                    // The first peer whose player id matches is used, and 0 means no peer was
                    // found.
                    if (PeerPlayerId(peer) == targetPlayerID) { targetPeer = peer.m_uid; break; }
                }
                // A remote target gets the command routed to its own client. When the host is the
                // target, the command is applied here directly.
                if (targetPeer != 0 && targetPeer != ServerPeerId())
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, "AdminManager_ApplyCommand", command);
                }
                else if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID && IsLocalCommand(command))
                {
                    ApplyLocalCommand(Player.m_localPlayer, command);
                }
                else { Reply(sender, "Player is no longer available.", true); return; }
                // The reply wording says whether the command was forwarded or applied on the host.
                Reply(sender, PermLabels[command] + (targetPeer != 0 && targetPeer != ServerPeerId() ? " sent to the player." : " applied."), false);
            }
            catch (Exception e) { Log.LogWarning("RPC_PlayerCommand failed: " + e.Message); Reply(sender, "Action failed; check the server log.", true); }
        }

        /// <summary>
        /// Only these three commands can be forwarded or applied through the player-command path.
        /// </summary>
        private static bool IsLocalCommand(string command)
        {
            return command == "heal" || command == "repairall" || command == "clearstatus";
        }

        /// <summary>
        /// Client-side receiver for a forwarded command. It only acts on messages from the server
        /// carrying an allowed command.
        /// </summary>
        private static void RPC_ApplyCommand(long sender, string command)
        {
            try
            {
                if (!IsServerMessage(sender) || !IsLocalCommand(command)) return;
                if (Player.m_localPlayer != null && IsLocalCommand(command))
                {
                    ApplyLocalCommand(Player.m_localPlayer, command);
                }
            }
            catch (Exception e) { Log.LogWarning("RPC_ApplyCommand failed: " + e.Message); }
        }

        // --- per-player allowlist ---
        private bool IsPlayerAllowed(long pid)
        {
            bool v;
            // A player with no entry counts as not allowed.
            return m_allowed.TryGetValue(pid, out v) && v;
        }

        /// <summary>
        /// The local cache is updated before the request is sent, so the UI shows the new value
        /// even if the server refuses it.
        /// </summary>
        private void SetPlayerAllowed(long pid, bool value)
        {
            m_allowed[pid] = value;
            SendSetAllowed(pid, value);
        }

        private void SendSetAllowed(long pid, bool value)
        {
            try
            {
                if (ZNet.instance == null)
                {
                    return;
                }
                if (ZNet.instance.IsServer())
                {
                    RPC_SetAllowed(ServerPeerId(), pid, value);
                }
                else
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), "AdminManager_SetAllowed", pid, value);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("SendSetAllowed failed: " + e.Message);
            }
        }

        /// <summary>
        /// Only the server's m_serverAllowed set changes here. A sender who is not an admin is
        /// dropped silently, with no reply.
        /// </summary>
        private static void RPC_SetAllowed(long sender, long targetPlayerID, bool allowed)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                if (!IsAdminSender(sender))
                {
                    return;
                }
                if (allowed)
                {
                    m_serverAllowed.Add(targetPlayerID);
                }
                else
                {
                    m_serverAllowed.Remove(targetPlayerID);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("RPC_SetAllowed failed: " + e.Message);
            }
        }

        // --- world actions ---
        private static void RPC_Kill(long sender, long targetPlayerID)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
        if (ZNet.instance == null) { Log.LogWarning("RPC_Kill: no ZNet"); return; }
        Log.LogInfo("RPC_Kill entered: sender=" + sender + " server=" + ZNet.instance.IsServer()
            + " pid=" + targetPlayerID + " localPlayer=" + (Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0));
                if (ZNet.instance.IsServer())
                {
                    bool senderIsAdmin = IsAdminSender(sender);
                    long senderPlayerId = PlayerIdOfPeer(sender);
                    bool own = senderPlayerId == targetPlayerID;
                    // The host check comes after the permission check, so the host stays protected
                    // even from admins.
                    if (!(senderIsAdmin || (own && HasPerm(senderPlayerId, "kill")))) { Reply(sender, "Permission denied.", true); return; }
                    if (targetPlayerID == HostPlayerId()) { Reply(sender, "The host is protected.", true); return; }
                    // When the host's own player is the target, it dies here and a respawn is
                    // requested after 2 seconds.
                    if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID)
                    {
                        Player.m_localPlayer.OnDeath();
                        Game.instance.RequestRespawn(2f, false);
                    }
                    else
                    {
                        long targetPeer = 0;
                        foreach (ZNetPeer p in ZNet.instance.GetPeers()) { if (PeerPlayerId(p) == targetPlayerID) { targetPeer = p.m_uid; break; } }
                        // The kill is re-sent under the same RPC name, and on the target client it
                        // lands in the else branch below.
                        if (targetPeer != 0 && targetPeer != ServerPeerId()) { ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, "AdminManager_Kill", targetPlayerID); Reply(sender, "Kill sent to the player.", false); }
                        else { Player target = FindPlayerById(targetPlayerID); if (target != null) { target.OnDeath(); Reply(sender, "Kill applied.", false); } else { Reply(sender, "Player is no longer available.", true); } }
                    }
                }
                else
                {
                    // A client only obeys kill messages from the server that name its own player,
                    // so a forwarded kill cannot hit someone else.
                    if (IsServerMessage(sender) && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID)
                    {
                        Player.m_localPlayer.OnDeath();
                        Game.instance.RequestRespawn(2f, false);
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("RPC_Kill failed: " + e.Message); Reply(sender, "Action failed; check the server log.", true); }
        }

        /// <summary>
        /// Mirrors RPC_Kill, with an immediate respawn instead of a death. There is no fallback to
        /// the player object here, so a target without a matching peer gets an "unavailable" reply.
        /// </summary>
        private static void RPC_Respawn(long sender, long targetPlayerID)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null) return;
                if (ZNet.instance.IsServer())
                {
                    bool senderIsAdmin = IsAdminSender(sender);
                    long senderPlayerId = PlayerIdOfPeer(sender);
                    bool own = senderPlayerId == targetPlayerID;
                    if (!(senderIsAdmin || (own && HasPerm(senderPlayerId, "respawn")))) { Reply(sender, "Permission denied.", true); return; }
                    if (targetPlayerID == HostPlayerId()) { Reply(sender, "The host is protected.", true); return; }
                    if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID)
                    {
                        Game.instance.RequestRespawn(0f, false);
                    }
                    else
                    {
                        long targetPeer = 0;
                        foreach (ZNetPeer p in ZNet.instance.GetPeers()) { if (PeerPlayerId(p) == targetPlayerID) { targetPeer = p.m_uid; break; } }
                        if (targetPeer != 0) { ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, "AdminManager_Respawn", targetPlayerID); Reply(sender, "Respawn sent to the player.", false); }
                        else { Reply(sender, "Player is no longer available.", true); }
                    }
                }
                else
                {
                    if (IsServerMessage(sender) && Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == targetPlayerID)
                    {
                        Game.instance.RequestRespawn(0f, false);
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("RPC_Respawn failed: " + e.Message); Reply(sender, "Action failed; check the server log.", true); }
        }

        private static void RPC_Kick(long sender, long targetPlayerID)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                // authorize: admin OR own kick-authority (re-resolved on server)
                if (!(IsAdminSender(sender) || HasPerm(PlayerIdOfPeer(sender), "kick")))
                {
                    Reply(sender, "Permission denied.", true);
                    return;
                }
                if (targetPlayerID == HostPlayerId()) { Reply(sender, "The host is protected.", true); return; }
                string hostName = null;
                // The loop does not stop early, so if several peers match, the last matching
                // peer's host name is kicked. The server's own peer is skipped.
                foreach (ZNetPeer p in ZNet.instance.GetPeers()) { if (p != null && p.m_uid != ServerPeerId()) { if (PeerPlayerId(p) == targetPlayerID) { hostName = p.m_socket.GetHostName(); } } }
                // The reply is sent before Kick runs, so the sender gets it even though the kick
                // then drops the target's connection.
                if (hostName != null) { Log.LogInfo("RPC_Kick: kicking " + hostName + " (player " + targetPlayerID + ")"); Reply(sender, "Kick requested.", false); ZNet.instance.Kick(hostName); }
                else { Reply(sender, "Player is no longer available.", true); }
            }
            catch (Exception e)
            {
                Log.LogWarning("RPC_Kick failed: " + e.Message);
                Reply(sender, "Action failed; check the server log.", true);
            }
        }

        private static void RPC_Ban(long sender, long targetPlayerID)
        {
            if (DenyQuarantined(sender)) return;
            try
            {
                if (ZNet.instance == null || !ZNet.instance.IsServer())
                {
                    return;
                }
                if (!(IsAdminSender(sender) || HasPerm(PlayerIdOfPeer(sender), "ban")))
                {
                    Reply(sender, "Permission denied.", true);
                    return;
                }
                if (targetPlayerID == HostPlayerId()) { Reply(sender, "The host is protected.", true); return; }
                string hostName = null;
                string playerName = null;
                // The first matching peer that is not the server gives both the host name and the
                // display name.
                foreach (ZNetPeer p in ZNet.instance.GetPeers()) { if (p != null && p.m_uid != ServerPeerId() && PeerPlayerId(p) == targetPlayerID) { hostName = p.m_socket.GetHostName(); playerName = p.m_playerName; break; } }
                if (hostName != null)
                {
                    // The host-name-to-player-name pair is saved before the ban, but only when a
                    // name is known.
                    if (!string.IsNullOrEmpty(playerName))
                    {
                        m_banNames[hostName] = playerName;
                        SaveBanNames();
                    }
                    Log.LogInfo("RPC_Ban: banning " + hostName + " (" + (playerName ?? "?") + ")");
                    Reply(sender, "Ban requested for " + playerName + ".", false);
                    ZNet.instance.Ban(hostName);
                }
                else { Reply(sender, "Player is no longer available.", true); }
            }
            catch (Exception e)
            {
                Log.LogWarning("RPC_Ban failed: " + e.Message);
                Reply(sender, "Action failed; check the server log.", true);
            }
        }

        /// <summary>
        /// Maps a command line to the permission key it needs. The key is the lowercased first
        /// word, and any command that starts with "skiptime" or "time" maps to "time".
        /// </summary>
        private static string PermFor(string command)
        {
            // Leading whitespace is trimmed. For example, "skiptime 60" and
            // "timescale" both map to "time", and "god on" maps to "god".
            string c = (command ?? "").TrimStart().ToLowerInvariant();
            if (c.StartsWith("skiptime") || c.StartsWith("time")) return "time";
            int sp = c.IndexOf(' ');
            // Arguments after the first space are dropped, so "Heal all" needs the "heal"
            // permission. A null command gives an empty key.
            if (sp > 0) c = c.Substring(0, sp);
            return c;
        }
    }
}
