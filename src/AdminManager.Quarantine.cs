/*
 * Quarantined players are held back by Harmony prefixes that cancel or rewrite their input, menus,
 * actions, chat and server-side native command RPCs. Per-player carry-weight and stamina overrides
 * follow a round trip: a client requests a change, the server validates and stores it, then pushes
 * a snapshot back that patched getters read. The server re-audits stored overrides every quarter
 * second, and each client audits its own copy every update, dropping any mode its holder may no
 * longer use. World settings are gathered into a catalog from fixed toggles and captured KeySlider
 * presets, translated into global-key sets, and hashed into a fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AdminManager
{
    public partial class Plugin
    {
        /// <summary>
        /// Clears every quarantine collection, flag and timer. The received revision is set to -1,
        /// below the starting local revision of 0.
        /// </summary>
        private void ResetQuarantine()
        {
            ResetChickenEggs();
            // The keys are snapshotted with ToArray so the loop stays valid if RemoveChickenVisual
            // changes the dictionary.
            foreach (ZDOID id in m_chickenVisuals.Keys.ToArray()) RemoveChickenVisual(id);
            m_quarantineAccounts.Clear();
            m_quarantineBots.Clear();
            m_quarantineCharacters.Clear();
            m_quarantineProfiles.Clear();
            m_quarantinePending.Clear();
            m_localQuarantined = false;
            m_nextQuarantineSync = 0f;
            m_nextQuarantineVisual = 0f;
            m_quarantineRevision = 0;
            m_receivedQuarantineRevision = -1;
            m_nextQuarantineVisualWarning = 0f;
        }

        /// <summary>
        /// Yields (declaring type, method name, patch name) triples, and ApplyQuarantinePatches
        /// feeds each one to PatchMethod. Because PatchMethod defaults to a prefix, every target
        /// here becomes a prefix.
        /// </summary>
        private static IEnumerable<Tuple<Type, string, string>>
                QuarantinePatchTargets()
        {
            yield return Tuple.Create(typeof(Player), nameof(Player.SetControls),
                              nameof(QuarantineControlsPrefix));
            foreach (string name in new[] {
                nameof(Player.Interact), nameof(Player.PlacePiece),
                nameof(Player.Repair), nameof(Player.AutoPickup),
                nameof(Player.UseHotbarItem)
            })
                yield return Tuple.Create(typeof(Player), name,
                                  nameof(QuarantinePlayerActionPrefix));
            yield return Tuple.Create(typeof(Player), nameof(Player.RemovePiece),
                              nameof(QuarantinePlayerActionPrefix));
            // Looked up by literal name; PatchMethod throws MissingMethodException if no method of
            // that name exists on Player.
            yield return Tuple.Create(typeof(Player), "StartGuardianPower",
                              nameof(QuarantinePlayerActionPrefix));
            foreach (string name in new[] {
                nameof(Humanoid.StartAttack), nameof(Humanoid.OnAttackTrigger),
                nameof(Humanoid.Pickup), nameof(Humanoid.DropItem),
                nameof(Humanoid.UseItem)
            })
                yield return Tuple.Create(typeof(Humanoid), name,
                                  nameof(QuarantineHumanoidActionPrefix));
            yield return Tuple.Create(typeof(InventoryGui), nameof(InventoryGui.Show),
                              nameof(QuarantineMenuPrefix));
            yield return Tuple.Create(typeof(StoreGui), nameof(StoreGui.Show),
                              nameof(QuarantineMenuPrefix));
            yield return Tuple.Create(typeof(TextInput), nameof(TextInput.Show),
                              nameof(QuarantineMenuPrefix));
            yield return Tuple.Create(typeof(TextViewer), nameof(TextViewer.ShowText),
                              nameof(QuarantineMenuPrefix));
            yield return Tuple.Create(typeof(Hud), nameof(Hud.TogglePieceSelection),
                              nameof(QuarantineMenuPrefix));
            yield return Tuple.Create(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu),
                              nameof(QuarantineMenuPrefix));
            yield return Tuple.Create(typeof(Minimap), nameof(Minimap.SetMapMode),
                              nameof(QuarantineMapPrefix));
            yield return Tuple.Create(typeof(Chat), nameof(Chat.InputText),
                              nameof(QuarantineChatPrefix));
            // Uses the menu prefix, so local console commands are skipped entirely while the local
            // player is quarantined.
            yield return Tuple.Create(typeof(Terminal), nameof(Terminal.TryRunCommand),
                              nameof(QuarantineMenuPrefix));
            // Vanilla RPCs must be authenticated server-side. Cancel the full
            // native command pipeline, not only Admin Manager admin commands.
            foreach (string name in new[] {
                nameof(ZNet.RPC_RemoteCommand), nameof(ZNet.RPC_Kick),
                nameof(ZNet.RPC_Ban), nameof(ZNet.RPC_Unban),
                nameof(ZNet.RPC_PrintBanned)
            })
                yield return Tuple.Create(typeof(ZNet), name,
                                  nameof(QuarantineNativeRpcPrefix));
        }

        /// <summary>
        /// A missing target makes PatchMethod throw, which stops the remaining targets and the
        /// button patches from being applied.
        /// </summary>
        private void ApplyQuarantinePatches()
        {
            foreach (Tuple<Type, string, string> target in QuarantinePatchTargets())
                PatchMethod(target.Item1, target.Item2, target.Item3);
            // GetButton and GetButtonDown are overloaded, so the string overload is picked
            // explicitly. PatchMethod looks methods up by name only.
            foreach (string name in new[] { nameof(ZInput.GetButton),
                                            nameof(ZInput.GetButtonDown) })
            {
                // Passing the parameter type array selects the single-string overload, whose first
                // argument QuarantineButtonPrefix reads as __0.
                MethodInfo original = AccessTools.Method(typeof(ZInput), name,
                                                         new[] { typeof(string) });
                m_harmony.Patch(original,
                    prefix: new HarmonyMethod(AccessTools.Method(
                        typeof(Plugin), nameof(QuarantineButtonPrefix))));
            }
        }

        /// <summary>
        /// Returning false skips the original method, so every menu target does nothing while
        /// LocalQuarantined is set.
        /// </summary>
        private static bool QuarantineMenuPrefix() => !LocalQuarantined;

        private static bool QuarantinePlayerActionPrefix(Player __instance) =>
                !QuarantinedCharacter(__instance);

        /// <summary>
        /// Humanoid methods also run for non-player creatures; the cast yields null for those, and
        /// they always pass through.
        /// </summary>
        private static bool QuarantineHumanoidActionPrefix(Humanoid __instance)
        {
            var player = __instance as Player;
            return player == null || !QuarantinedCharacter(player);
        }

        /// <summary>
        /// SetControls itself still runs; only the attack, block, jump, crouch, run, auto-run and
        /// dodge flags are cleared, and the movement arguments are left untouched.
        /// </summary>
        private static void QuarantineControlsPrefix(Player __instance,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack,
                ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
                ref bool jump, ref bool crouch, ref bool run, ref bool autoRun,
                ref bool dodge)
        {
            if (!QuarantinedCharacter(__instance)) return;
            // Jump is read before it is zeroed below, so a quarantined local player pressing jump
            // still triggers RequestChickenEgg.
            if (jump && __instance == Player.m_localPlayer)
                m_instance.RequestChickenEgg();
            attack = attackHold = secondaryAttack = secondaryAttackHold =
                block = blockHold = false;
            jump = crouch = run = autoRun = dodge = false;
            // The field is cleared as well as the argument, so an auto-run that started before
            // quarantine also stops.
            __instance.m_autoRun = false;
        }

        /// <summary>
        /// Lets every button through while the menu is open or chat has focus, so a quarantined
        /// player can still navigate and type. Listed buttons otherwise read as not pressed.
        /// </summary>
        private static bool QuarantineButtonPrefix(string __0, ref bool __result)
        {
            if (!LocalQuarantined || Menu.IsVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()) ||
                !QuarantineBlockedButtons.Contains(__0)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Rewrites the argument instead of cancelling the call: a request for the large map opens
        /// the small one, and other modes pass unchanged.
        /// </summary>
        private static void QuarantineMapPrefix(ref Minimap.MapMode mode)
        {
            if (LocalQuarantined && mode == Minimap.MapMode.Large)
                mode = Minimap.MapMode.Small;
        }

        /// <summary>
        /// Always cancels the original InputText while quarantined. Allowed text is sent as normal
        /// chat, other non-blank text only gets a local notice, and blank input does nothing.
        /// </summary>
        private static bool QuarantineChatPrefix(Chat __instance)
        {
            if (!LocalQuarantined) return true;
            string text = __instance.m_input.text;
            if (QuarantineChatAllowed(text))
                __instance.SendText(Talker.Type.Normal, text);
            else if (!string.IsNullOrWhiteSpace(text))
                __instance.AddString("Quarantine: chat is available, commands are disabled.");
            return false;
        }

        /// <summary>
        /// Acts only on the server once the plugin instance exists. On clients, or when the RPC is
        /// null, the original runs. The socket host name serves as the account, and calls from
        /// quarantined accounts are skipped.
        /// </summary>
        private static bool QuarantineNativeRpcPrefix(ZRpc __0)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                m_instance == null || __0 == null) return true;
            string account = __0.GetSocket()?.GetHostName();
            return !ValidQuarantineAccount(account) ||
                   !m_instance.m_quarantineAccounts.Contains(account);
        }

        /// <summary>
        /// Tears down in this order: features are reset and input blocking and the build camera are
        /// released first, then all Harmony patches are removed. The static instance is cleared
        /// only when it still points at this object, so a newer instance is not wiped.
        /// </summary>
        private void OnDestroy()
        {
            ResetFeatures();
            m_clientGates.Clear();
            AdminManager.Patches.InputBlock.Set(false);
            AdminManager.Patches.BuildCam.Reset(Player.m_localPlayer);
            if (m_harmony != null) m_harmony.UnpatchSelf();
            if (m_instance == this) m_instance = null;
        }

        private void RegisterResources()
        {
            // The generic argument types must match the order used by InvokeRoutedRPC: (string
            // action, bool enabled, float capacity) for requests, and (int mode, float capacity,
            // bool stamina) for applies.
            ZRoutedRpc.instance.Register<string, bool, float>(
                    "AdminManager_ResourceRequest", RPC_ResourceRequest);
            ZRoutedRpc.instance.Register<int, float, bool>(
                    "AdminManager_ResourceApply", RPC_ResourceApply);
        }

        /// <summary>
        /// The carry-weight and HaveStamina patches are postfixes because they adjust an already
        /// computed result. UseStamina and inventory-weight patches are prefixes so they can skip
        /// the original.
        /// </summary>
        private void ApplyResourcePatches()
        {
            PatchMethod(typeof(Player), nameof(Player.GetMaxCarryWeight),
                          nameof(CarryWeightPostfix), false);
            PatchMethod(typeof(Player), nameof(Player.UseStamina),
                          nameof(StaminaUsePrefix));
            PatchMethod(typeof(Player), nameof(Player.RPC_UseStamina),
                          nameof(StaminaUsePrefix));
            PatchMethod(typeof(Player), nameof(Player.HaveStamina),
                          nameof(StaminaAvailablePostfix), false);
            PatchMethod(typeof(InventoryGui),
                          nameof(InventoryGui.UpdateInventoryWeight),
                          nameof(InventoryWeightPrefix));
        }

        /// <summary>
        /// Finds the method by name alone and throws MissingMethodException when it is absent. The
        /// patch goes into the prefix slot when prefix is true, otherwise into the postfix slot.
        /// </summary>
        private void PatchMethod(Type owner, string name, string patch,
                                   bool prefix = true)
        {
            var original = AccessTools.Method(owner, name);
            if (original == null)
                throw new MissingMethodException(owner.FullName, name);
            var method = new HarmonyMethod(AccessTools.Method(typeof(Plugin), patch));
            m_harmony.Patch(original,
                            prefix ? method : null,
                            prefix ? null : method);
        }

        /// <summary>
        /// Accepts only finite whole numbers from 300 to 100000 inclusive: 300 passes, while 299,
        /// 450.5 and 100001 fail.
        /// </summary>
        private static bool ValidCarryCapacity(float capacity) =>
            !float.IsNaN(capacity) && !float.IsInfinity(capacity) &&
            capacity >= 300f && capacity <= 100000f && capacity == Math.Floor(capacity);

        /// <summary>
        /// Enabling custom carry needs a valid capacity plus admin or the carryweight permission,
        /// and disabling it needs capacity exactly 0. The unlimited actions always need capacity 0,
        /// and anyone may disable them. Normalweight is valid only as a disable with capacity 0,
        /// and unknown actions are refused. For example, ("carryweight", true, 500, not admin,
        /// customCarry) is allowed, while capacity 250 is refused.
        /// </summary>
        private static bool ResourceChangeAllowed(string action, bool enabled,
                float capacity, bool admin, bool customCarry, bool unlimitedCarry,
                bool stamina)
        {
            switch (action)
            {
                case "carryweight":
                    return enabled ? ValidCarryCapacity(capacity) &&
                                     (admin || customCarry) : capacity == 0f;
                case "unlimitedweight":
                    return capacity == 0f && (!enabled || admin || unlimitedCarry);
                case "unlimitedstamina":
                    return capacity == 0f && (!enabled || admin || stamina);
                case "normalweight":
                    return !enabled && capacity == 0f;
                default: return false;
            }
        }

        /// <summary>
        /// Checks a server snapshot: mode 1 needs a valid capacity, modes 0 and 2 need capacity 0,
        /// and any other mode is rejected.
        /// </summary>
        private static bool ValidResourceSnapshot(int mode, float capacity) =>
            mode == 1 ? ValidCarryCapacity(capacity) : (mode == 0 || mode == 2) && capacity == 0f;

        /// <summary>
        /// Mode 2 is infinite. Mode 1 only raises the limit and never lowers it: with vanilla 350,
        /// a capacity of 300 gives 350 and a capacity of 1000 gives 1000. Mode 0, or an invalid
        /// capacity, keeps the vanilla value.
        /// </summary>
        private static float CalculateCarryWeight(float vanilla, int mode,
                                                  float capacity)
        {
            if (mode == 2) return float.PositiveInfinity;
            if (mode != 1 || !ValidCarryCapacity(capacity)) return vanilla;
            return Math.Max(vanilla, capacity);
        }

        /// <summary>
        /// The server keys states by player ID. A client holds only its own state, so the patches
        /// leave every other player's values untouched there.
        /// </summary>
        private static ResourceState ResourcesFor(Player player)
        {
            if (m_instance == null || player == null || ZNet.instance == null)
                return null;
            if (ZNet.instance.IsServer())
                return m_instance.m_resourceStates.TryGetValue(
                        player.GetPlayerID(), out ResourceState state) ? state : null;
            return player == Player.m_localPlayer ? m_instance.m_localResources : null;
        }

        private static void CarryWeightPostfix(Player __instance, ref float __result)
        {
            ResourceState state = ResourcesFor(__instance);
            if (state != null)
                __result = CalculateCarryWeight(__result, state.CarryMode, state.Capacity);
        }

        /// <summary>
        /// Skipping the original prevents any stamina drain; this prefix is installed on both
        /// UseStamina and RPC_UseStamina.
        /// </summary>
        private static bool StaminaUsePrefix(Player __instance)
        {
            ResourceState state = ResourcesFor(__instance);
            return state == null || !state.UnlimitedStamina;
        }

        private static void StaminaAvailablePostfix(Player __instance, ref bool __result)
        {
            ResourceState state = ResourcesFor(__instance);
            if (state != null && state.UnlimitedStamina) __result = true;
        }

        /// <summary>
        /// In unlimited mode this replaces the weight label with the total rounded up plus "/∞", so
        /// 152.3 shows as "153/∞". In other cases the original label code runs.
        /// </summary>
        private static bool InventoryWeightPrefix(InventoryGui __instance, Player player)
        {
            ResourceState state = ResourcesFor(player);
            if (state == null || state.CarryMode != 2 || __instance.m_weight == null) return true;
            __instance.m_weight.text = Math.Ceiling(player.GetInventory().GetTotalWeight())
                .ToString("0", CultureInfo.InvariantCulture) + "/∞";
            return false;
        }

        /// <summary>
        /// On a hosting server the request handler is called directly with the server's own peer
        /// ID; clients route the request to the server instead.
        /// </summary>
        private void SendResourceChange(string action, bool enabled,
                                        float capacity = 0f)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                { Feedback("Load a world first.", true); return; }
            Feedback("Requesting resource setting...", false);
            if (ZNet.instance.IsServer())
                RPC_ResourceRequest(ServerPeerId(), action, enabled, capacity);
            else
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(),
                        "AdminManager_ResourceRequest", action, enabled, capacity);
        }

        /// <summary>
        /// Quarantined senders are turned away before anything else. A sender without a player ID
        /// gets an error, and the permission check then uses the sender's admin status and the
        /// three per-player permissions.
        /// </summary>
        private static void RPC_ResourceRequest(long sender, string action,
                                                bool enabled, float capacity)
        {
            if (DenyQuarantined(sender)) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                m_instance == null) return;
            long id = PlayerIdOfPeer(sender);
            if (id == 0L)
            {
                Reply(sender, "Your character is not ready.", true);
                return;
            }
            bool allowed = ResourceChangeAllowed(action, enabled, capacity,
                                                 IsAdminSender(sender),
                                                 HasPerm(id, "carryweight"),
                                                 HasPerm(id, "unlimitedweight"),
                                                 HasPerm(id, "unlimitedstamina"));
            if (!allowed)
            {
                Reply(sender, "Permission denied or invalid carry capacity (300-100000).", true);
                return;
            }
            // A state is created on the first accepted request and records the requesting peer,
            // which later audits use for connectivity and delivery.
            if (!m_instance.m_resourceStates.TryGetValue(id, out ResourceState state))
            {
                state = new ResourceState { Peer = sender };
                m_instance.m_resourceStates[id] = state;
            }
            // The carry actions leave the stamina flag alone, and the stamina action leaves the
            // carry mode and capacity alone.
            switch (action)
            {
                case "carryweight":
                    state.CarryMode = enabled ? 1 : 0;
                    state.Capacity = enabled ? capacity : 0f;
                    break;
                case "unlimitedweight":
                    state.CarryMode = enabled ? 2 : 0;
                    state.Capacity = 0f;
                    break;
                case "normalweight":
                    state.CarryMode = 0; state.Capacity = 0f;
                    break;
                case "unlimitedstamina": state.UnlimitedStamina = enabled; break;
            }
            SendResourceState(sender, state);
            // The reply describes the resulting carry mode rather than the action, so an
            // unlimitedweight disable reports "Normal carry capacity restored."
            Reply(sender, action == "unlimitedstamina"
                ? (enabled ? "Unlimited stamina enabled." : "Normal stamina restored.")
                : (state.CarryMode == 2
                   ? "Unlimited carry enabled."
                   : state.CarryMode == 1
                   ? "Carry capacity set to at least " + state.Capacity.ToString("0") + "."
                   : "Normal carry capacity restored."), false);
        }

        /// <summary>
        /// When the target is the host itself, the snapshot is applied locally instead of being
        /// sent over RPC.
        /// </summary>
        private static void SendResourceState(long peer, ResourceState state)
        {
            if (peer == ServerPeerId())
            {
                m_instance.SetLocalResources(state.CarryMode, state.Capacity,
                                             state.UnlimitedStamina);
                return;
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer,
                    "AdminManager_ResourceApply", state.CarryMode,
                    state.Capacity, state.UnlimitedStamina);
        }

        /// <summary>
        /// Snapshots are ignored unless they come from the server and pass ValidResourceSnapshot; a
        /// rejected snapshot is dropped silently.
        /// </summary>
        private static void RPC_ResourceApply(long sender, int mode,
                                              float capacity, bool stamina)
        {
            if (!IsServerMessage(sender) || m_instance == null ||
                !ValidResourceSnapshot(mode, capacity)) return;
            m_instance.SetLocalResources(mode, capacity, stamina);
        }

        /// <summary>
        /// Replaces the whole local state. Enabling unlimited stamina also refills the local player
        /// to maximum at once.
        /// </summary>
        private void SetLocalResources(int mode, float capacity, bool stamina)
        {
            m_localResources = new ResourceState
            {
                CarryMode = mode, Capacity = capacity, UnlimitedStamina = stamina
            };
            if (stamina && Player.m_localPlayer != null)
                Player.m_localPlayer.AddStamina(
                        Player.m_localPlayer.GetMaxStamina());
        }

        /// <summary>
        /// The client-side counterpart of EnforceServerResources, auditing the local copy against
        /// the locally known permissions.
        /// </summary>
        private void EnforceLocalResources() =>
            ConstrainResources(m_localResources, IsLocalAdmin(), CanUse("carryweight"),
                               CanUse("unlimitedweight"), CanUse("unlimitedstamina"));

        /// <summary>
        /// Mutates the given state in place and reports whether anything was reset. Admins are
        /// never constrained. &amp;&amp; binds tighter than ||, so the carry is reset when mode 1
        /// lacks the custom permission or mode 2 lacks the unlimited permission.
        /// </summary>
        private static bool ConstrainResources(
                ResourceState state, bool admin, bool custom, bool unlimited,
                bool stamina)
        {
            if (admin) return false;
            bool changed = false;
            if (state.CarryMode == 1 && !custom ||
                state.CarryMode == 2 && !unlimited)
            {
                state.CarryMode = 0; state.Capacity = 0f; changed = true;
            }
            if (state.UnlimitedStamina && !stamina)
            {
                state.UnlimitedStamina = false; changed = true;
            }
            return changed;
        }

        /// <summary>
        /// Iterates over a copy of the keys because entries are removed during the loop. It drops
        /// states of disconnected peers (except the host) and resends only the states that
        /// ConstrainResources changed.
        /// </summary>
        private void EnforceServerResources()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            foreach (long id in new List<long>(m_resourceStates.Keys))
            {
                ResourceState state = m_resourceStates[id];
                if (state.Peer != ServerPeerId() &&
                    ZNet.instance.GetPeer(state.Peer) == null)
                    { m_resourceStates.Remove(id); continue; }
                bool changed = ConstrainResources(state, IsAdminSender(state.Peer),
                                                  HasPerm(id, "carryweight"),
                                                  HasPerm(id, "unlimitedweight"),
                                                  HasPerm(id, "unlimitedstamina"));
                if (changed) SendResourceState(state.Peer, state);
            }
        }

        private void UpdateResources(bool server)
        {
            // The server audit is throttled to once per 0.25 s of unscaled time, so time scaling
            // does not affect it. The client audit runs on every call.
            if (server && Time.unscaledTime >= m_nextResourceAudit)
            {
                m_nextResourceAudit = Time.unscaledTime + 0.25f;
                EnforceServerResources();
            }
            if (!server) EnforceLocalResources();
            Player player = Player.m_localPlayer;
            // While unlimited stamina is active, the local player is refilled whenever stamina
            // falls below maximum.
            if (m_localResources.UnlimitedStamina && player != null &&
                player.GetStamina() < player.GetMaxStamina())
                player.AddStamina(player.GetMaxStamina());
        }

        private void ResetResources()
        {
            m_resourceStates.Clear();
            m_localResources = new ResourceState();
            m_nextResourceAudit = 0f;
        }

        /// <summary>
        /// NumberStyles.None rejects signs, whitespace, group separators and decimals, so "1,000",
        /// " 500" and "500.0" fail before the range check.
        /// </summary>
        private void ApplyCustomCarry()
        {
            int value;
            if (!int.TryParse(m_carryCapacityText, NumberStyles.None,
                               CultureInfo.InvariantCulture, out value) ||
                !ValidCarryCapacity(value))
            { Feedback("Enter a whole carry capacity from 300 to 100000.", true); return; }
            SendResourceChange("carryweight", true, value);
        }

        /// <summary>
        /// The section is hidden only when the user has neither carry permission and the carry is
        /// normal. A user whose permission was removed while a custom carry was still active can
        /// therefore still reset it.
        /// </summary>
        private void DrawResourceTools()
        {
            if (!CanUse("carryweight") && !CanUse("unlimitedweight") &&
                m_localResources.CarryMode == 0) return;
            GUILayout.Space(10f);
            GUILayout.Label("Carry weight", m_centerLabel);
            GUILayout.Label(m_localResources.CarryMode == 2 ? "Capacity: Unlimited" :
                     m_localResources.CarryMode == 1
                     ? "Capacity: at least " + m_localResources.Capacity.ToString("0")
                     : "Capacity: normal", m_centerLabel);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (CanUse("carryweight"))
            {
                // The text field accepts at most 6 characters, enough for the upper limit of
                // 100000.
                m_carryCapacityText = GUILayout.TextField(m_carryCapacityText, 6,
                        GUILayout.Width(92f), GUILayout.Height(30f));
                GUILayout.Space(6f);
                if (GUILayout.Button("Apply cap", PlayerControlStyle,
                        GUILayout.Width(110f), GUILayout.Height(30f))) ApplyCustomCarry();
                GUILayout.Space(6f);
            }
            if (GUILayout.Button("Reset weight", PlayerControlStyle,
                    GUILayout.Width(120f), GUILayout.Height(30f)))
                SendResourceChange("normalweight", false);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Reduces a key to its lowercased first space-separated token, so "PlayerDamage 50"
        /// becomes "playerdamage". Null becomes an empty string.
        /// </summary>
        private static string WorldKeyName(string key) =>
            (key ?? "").Trim().Split(' ')[0].ToLowerInvariant();

        /// <summary>
        /// Collects the key names used by any choice of the setting, ignoring any values after the
        /// name.
        /// </summary>
        private static HashSet<string> ManagedWorldKeys(WorldSetting setting) =>
            new HashSet<string>(setting.Choices.SelectMany(c => c.Keys).Select(WorldKeyName),
                                StringComparer.Ordinal);

        /// <summary>
        /// Filters the current keys to those this setting manages. No such keys means the default;
        /// an exact set match with a choice's full keys gives that choice's ID, and any other mix
        /// gives "". For passive creatures, {"passivemobs"} gives "on" and no key gives the default
        /// "off".
        /// </summary>
        private static string DetectWorldChoice(WorldSetting setting, IEnumerable<string> keys)
        {
            HashSet<string> managed = ManagedWorldKeys(setting);
            var current = new HashSet<string>(keys.Where(k => managed.Contains(WorldKeyName(k)))
                                         .Select(k => k.ToLowerInvariant()), StringComparer.Ordinal);
            if (current.Count == 0) return setting.Default;
            foreach (WorldChoice choice in setting.Choices)
                if (current.SetEquals(choice.Keys.Select(k => k.ToLowerInvariant())))
                    return choice.Id;
            return "";
        }

        /// <summary>
        /// Applies one to nine changes. For each, all keys managed by that setting are removed and
        /// the chosen keys added, while unmanaged keys pass through. For example, current
        /// {"nomap","playerevents"} with map set to "on" yields {"playerevents"}. Any preset key is
        /// dropped at the end.
        /// </summary>
        private static HashSet<string> BuildWorldKeyChanges(IEnumerable<string> current,
                Dictionary<string, WorldSetting> catalog, Dictionary<string, string> changes)
        {
            if (changes.Count < 1 || changes.Count > 9)
                throw new FormatException("Choose between one and nine world settings.");
            var result = new HashSet<string>(current.Select(k => k.ToLowerInvariant()), StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> entry in changes)
            {
                if (!catalog.TryGetValue(entry.Key, out WorldSetting setting))
                    throw new FormatException("Unknown world setting.");
                WorldChoice choice = setting.Choices.Find(c => c.Id == entry.Value);
                if (choice == null)
                    throw new FormatException("Unsupported world setting value.");
                HashSet<string> managed = ManagedWorldKeys(setting);
                result.RemoveWhere(k => managed.Contains(WorldKeyName(k)));
                result.UnionWith(choice.Keys.Select(k => k.ToLowerInvariant()));
            }
            result.RemoveWhere(k => WorldKeyName(k) == "preset");
            return result;
        }

        /// <summary>
        /// Hashes the world name and the managed keys plus any preset key, lowercased and sorted
        /// ordinally, so input order and unmanaged keys do not change the result. The output is 64
        /// lowercase hex characters of SHA-256.
        /// </summary>
        private static string WorldSettingsFingerprint(IEnumerable<string> keys,
                IEnumerable<WorldSetting> catalog, string world)
        {
            var managed = new HashSet<string>(catalog.SelectMany(ManagedWorldKeys),
                                              StringComparer.Ordinal) { "preset" };
            String text = world + "\n" + string.Join("\n",
                keys.Where(k => managed.Contains(WorldKeyName(k)))
                    .Select(k => k.ToLowerInvariant())
                    .OrderBy(k => k, StringComparer.Ordinal));
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text)))
                                   .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Resolves the global-key methods on ZoneSystem by name and fails if any is absent. It
        /// then hooks KeySlider.Awake so slider presets are captured as they are created, and
        /// registers the four toggles before capturing the catalog.
        /// </summary>
        private void InitializeWorldSettings()
        {
            m_addWorldKey = AccessTools.Method(typeof(ZoneSystem), "GlobalKeyAdd");
            m_removeWorldKey = AccessTools.Method(typeof(ZoneSystem), "GlobalKeyRemove");
            m_sendWorldKeys = AccessTools.Method(typeof(ZoneSystem), "SendGlobalKeys");
            if (m_addWorldKey == null || m_removeWorldKey == null || m_sendWorldKeys == null)
                throw new MissingMethodException("Valheim global-key APIs unavailable.");
            m_harmony.Patch(AccessTools.Method(typeof(KeySlider), "Awake"),
                postfix: new HarmonyMethod(typeof(Plugin).GetMethod(nameof(CaptureWorldSliderPostfix),
                                                    BindingFlags.Static | BindingFlags.NonPublic)));
            AddWorldToggle("passive", "Passive creatures", "passivemobs", false);
            AddWorldToggle("freebuild", "Free building", "nobuildcost", false);
            AddWorldToggle("map", "Map available", "nomap", true);
            AddWorldToggle("playerraids", "Player-based raids", "playerevents", false);
            CaptureWorldCatalog();
        }

        /// <summary>
        /// For an inverted toggle the key means "off", so the map setting's "off" holds {"nomap"}
        /// and its default "on" holds no key.
        /// </summary>
        private void AddWorldToggle(string id, string name, string key, bool inverted)
        {
            m_worldCatalog[id] = new WorldSetting {
                Id = id, Name = name, Default = inverted ? "on" : "off",
                Choices = new List<WorldChoice> {
                    new WorldChoice { Id = "off", Name = "Off",
                        Keys = inverted ? new[] { key } : new string[0] },
                    new WorldChoice { Id = "on", Name = "On",
                        Keys = inverted ? new string[0] : new[] { key } }
                }};
        }

        /// <summary>
        /// Harmony needs a static postfix, so this forwards to the live instance and does nothing
        /// when there is none.
        /// </summary>
        private static void CaptureWorldSliderPostfix(KeySlider __instance)
        {
            m_instance?.CaptureWorldSlider(__instance);
        }

        /// <summary>
        /// Captures a slider only when it has 2 to 16 settings, its lowercased modifier is among
        /// the first five IDs of WorldSettingOrder, and its default index is in range. A later
        /// capture of the same ID replaces the earlier entry.
        /// </summary>
        private void CaptureWorldSlider(KeySlider slider)
        {
            if (slider == null || slider.m_settings == null ||
                slider.m_settings.Count < 2 || slider.m_settings.Count > 16) return;
            string id = slider.m_modifier.ToString().ToLowerInvariant();
            if (!WorldSettingOrder.Take(5).Contains(id) ||
                slider.m_defaultIndex < 0 || slider.m_defaultIndex >= slider.m_settings.Count)
                return;
            var setting = new WorldSetting {
                Id = id, Default = slider.m_defaultIndex.ToString(CultureInfo.InvariantCulture),
                Name = id == "resources" ? "Resource / drop rate" :
                       id == "deathpenalty" ? "Death penalty" :
                       id == "raids" ? "Raid frequency" :
                       id == "portals" ? "Portal restrictions" : "Combat difficulty" };
            // Choice IDs are the setting indices as invariant strings, matching the default index
            // format. Keys are trimmed and lowercased, and blank keys are dropped.
            for (int index = 0; index < slider.m_settings.Count; index++)
            {
                KeySlider.SliderSetting choice = slider.m_settings[index];
                setting.Choices.Add(new WorldChoice {
                    Id = index.ToString(CultureInfo.InvariantCulture),
                    Name = choice.m_name ?? choice.m_modifierValue.ToString(),
                    Keys = choice.m_keys.Where(k => !string.IsNullOrWhiteSpace(k))
                                    .Select(k => k.Trim().ToLowerInvariant()).ToArray()
                });
            }
            m_worldCatalog[id] = setting;
        }
    }
}
