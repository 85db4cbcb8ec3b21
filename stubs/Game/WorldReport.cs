// Stand-in's `world` command: what this game instance knows of the world, as text.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    static class WorldReport
    {
        static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        static string P(Vector3 v) => "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")";

        public static string Describe()
        {
            var s = new StringBuilder("=== world ===\n");
            ZNet net = ZNet.instance;
            s.Append("self: ").Append(GameRuntime.PlayerName).Append(" account=").Append(GameRuntime.Account).Append(" uid=").Append(ZNet.GetUID());
            if (net == null) return s.Append(" offline\n=== end ===\n").ToString();
            s.Append(net.IsServer() ? " server" : " client").Append(net.LocalPlayerIsAdminOrHost() ? " admin" : "").Append(" world=").Append(ZNet.World?.m_name).Append('\n');
            double time = net.GetTimeSeconds();
            int day = (int)(time / WorldFile.DayLength);
            s.Append("time: ").Append(time.ToString("0", CultureInfo.InvariantCulture)).Append(" day=").Append(day)
                .Append(" dayfraction=").Append(((time % WorldFile.DayLength) / WorldFile.DayLength).ToString("0.00", CultureInfo.InvariantCulture))
                .Append(" event=").Append(RandEventSystem.instance != null && RandEventSystem.instance.m_activeEvent.Length > 0 ? RandEventSystem.instance.m_activeEvent : "none").Append('\n');
            if (ZoneSystem.instance != null)
            {
                s.Append("keys: ").Append(string.Join(", ", ZoneSystem.instance.GetGlobalKeys())).Append('\n');
                s.Append("rates: ").Append(string.Join(" ", ZoneSystem.instance.m_rates.Select(r => r.Key + "=" + F(r.Value)))).Append('\n');
            }
            foreach (Player p in Player.GetAllPlayers().ToList()) if (p != null) DescribePlayer(s, p);
            foreach (Character c in Character.GetAllCharacters().ToList())
                if (c != null && !c.IsPlayer())
                    s.Append("creature ").Append(c.name).Append(" zdo=").Append(c.GetZDOID()).Append(" pos=").Append(P(c.transform.position))
                        .Append(" health=").Append(F(c.GetHealth())).Append('/').Append(F(c.GetMaxHealth())).Append(" tamed=").Append(c.IsTamed() ? 1 : 0)
                        .Append(c.GetComponent<Piece>() != null ? " piece" : "").Append('\n');
            foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
                if (piece.GetComponent<Character>() == null)
                    s.Append("piece ").Append(piece.name).Append(" pos=").Append(P(piece.transform.position)).Append(piece.GetComponent<CraftingStation>() is CraftingStation cs ? " buildrange=" + F(cs.GetStationBuildRange()) : "").Append('\n');
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                ZNetView view = drop.GetComponent<ZNetView>();
                s.Append("drop ").Append(drop.name).Append(" x").Append(drop.m_itemData.m_stack).Append(" zdo=").Append(view.GetZDO()?.m_uid)
                    .Append(" owner=").Append(view.GetZDO()?.GetOwner()).Append(" pos=").Append(P(drop.transform.position)).Append('\n');
            }
            if (GameCamera.instance != null)
                s.Append("camera: pos=").Append(P(GameCamera.instance.transform.position)).Append(" yaw=").Append(F(GameCamera.instance.transform.rotation.eulerAngles.y))
                    .Append(" placedistance=").Append(Player.m_localPlayer != null ? F(Player.m_localPlayer.m_maxPlaceDistance) : "-").Append('\n');
            s.Append("gui: inventory=").Append(InventoryGui.IsVisible() ? "open" : "closed").Append(" weight=\"").Append(InventoryGui.instance?.m_weight.text)
                .Append("\" map=").Append(Minimap.instance?.m_mode).Append(" menu=").Append(Menu.IsVisible() ? "open" : "closed")
                .Append(" pieceselection=").Append(Hud.IsPieceSelectionVisible() ? "open" : "closed").Append(" buildmenu=").Append(BuildUi.instance?.m_opened)
                .Append(" radial=").Append(Hud.InRadial() ? "open" : "closed")
                .Append(" store=").Append(StoreGui.IsVisible() ? "open" : "closed").Append(" textinput=").Append(TextInput.IsVisible() ? "open" : "closed")
                .Append(" textviewer=\"").Append(TextViewer.instance?.m_shown).Append('"').Append(" cursor=").Append(ZCursor.LockState).Append('\n');
            var publicPlayers = new List<ZNet.PlayerInfo>();
            net.GetOtherPublicPlayers(publicPlayers);
            s.Append("map public players: ").Append(string.Join(", ", publicPlayers.Select(i => i.m_name + P(i.m_position)))).Append('\n');
            s.Append("public position: ").Append(net.IsReferencePositionPublic() ? "on" : "off").Append('\n');
            s.Append("player list: ").Append(string.Join(", ", net.GetPlayerList().Select(i => i.m_name + (i.m_publicPosition ? " public" : " private") + P(i.m_position)))).Append('\n');
            if (net.IsServer())
            {
                s.Append("bans: ").Append(string.Join(", ", net.Banned)).Append('\n');
                foreach (ZNetPeer peer in net.GetPeers())
                    s.Append("peer uid=").Append(peer.m_uid).Append(" name=").Append(peer.m_playerName).Append(" account=").Append(peer.m_socket.GetHostName())
                        .Append(" character=").Append(peer.m_characterID).Append(peer.IsReady() ? " ready" : " held").Append(net.IsAdmin(peer.m_socket.GetHostName()) ? " admin" : "").Append('\n');
            }
            return s.Append("=== end ===\n").ToString();
        }

        static void DescribePlayer(StringBuilder s, Player p)
        {
            ZNetView view = p.m_nview;
            ZDO zdo = view.GetZDO();
            bool local = (object)p == Player.m_localPlayer;
            s.Append("player ").Append(p.GetPlayerName()).Append(local ? " (local)" : "").Append(" pid=").Append(p.GetPlayerID()).Append(" zdo=").Append(p.GetZDOID())
                .Append(" owner=").Append(zdo?.GetOwner()).Append(" pos=").Append(P(p.transform.position)).Append(" yaw=").Append(F(p.m_lookYaw))
                .Append(" health=").Append(F(p.GetHealth())).Append('/').Append(F(p.GetMaxHealth()))
                .Append(" stamina=").Append(F(local ? p.GetStamina() : zdo.GetFloat("stamina")))
                .Append(" carry=").Append(local ? F(p.GetMaxCarryWeight()) : F(zdo.GetFloat("carry")))
                .Append(" god=").Append(p.InGodMode() ? 1 : 0).Append(" ghost=").Append(p.InGhostMode() ? 1 : 0).Append(" fly=").Append(p.IsDebugFlying() ? 1 : 0).Append(" nocost=").Append(p.NoCostCheat() ? 1 : 0)
                .Append(" constraints=").Append(p.m_body.constraints).Append(" status=[").Append(zdo.GetString("status")).Append(']')
                .Append(" hover=\"").Append(p.GetHoverName()).Append("\" hovertext=\"").Append(p.GetHoverText().Replace("\n", " ")).Append('"')
                .Append(" hud=").Append(EnemyHud.instance != null && EnemyHud.instance.m_shown.Contains(p) ? 1 : 0);
            GameObject visual = p.GetVisual();
            if (visual != null)
            {
                Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
                s.Append(" renderers=").Append(string.Join(",", renderers.Select(r => r.name + ":" + (r.forceRenderingOff ? "hidden" : "shown"))));
                s.Append(" light=").Append(string.Join(",", visual.GetComponentsInChildren<Light>(true).Select(l => l.enabled ? "on" : "off")));
                s.Append(" sound=").Append(string.Join(",", visual.GetComponentsInChildren<AudioSource>(true).Select(a => F(a.volume))));
            }
            Transform chicken = p.transform.Find("AdminManager_ChickenQuarantine");
            s.Append(" chicken=").Append(chicken != null && chicken.gameObject.activeSelf ? "shown" : "none");
            s.Append(" actions: attack=").Append(p.m_attacks).Append(" jump=").Append(p.m_jumps).Append(" dodge=").Append(p.m_dodges).Append(" block=").Append(p.m_blocks)
                .Append(" use=").Append(p.m_interacts).Append(" hotbar=").Append(p.m_hotbarUses).Append(" gp=").Append(p.m_guardianUses).Append(" placed=").Append(p.m_placed)
                .Append(" removed=").Append(p.m_removed).Append(" teleports=").Append(p.m_teleports).Append(" autorun=").Append(p.m_autoRun ? 1 : 0).Append('\n');
            if (!local || p.GetInventory() == null) return;
            Inventory inv = p.GetInventory();
            s.Append("  inventory ").Append(inv.GetWidth()).Append('x').Append(inv.GetHeight()).Append(" weight=").Append(F(inv.GetTotalWeight())).Append(':');
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                s.Append(' ').Append(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name).Append(" x").Append(item.m_stack).Append(" @").Append(item.m_gridPos.x).Append(',').Append(item.m_gridPos.y)
                    .Append(item.m_equipped ? " E" : "").Append(item.GetMaxDurability() > 0f ? " dur=" + F(item.m_durability) + "/" + F(item.GetMaxDurability()) : "").Append(';');
            s.Append('\n');
        }
    }
}
