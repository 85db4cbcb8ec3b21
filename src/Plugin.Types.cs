/*
 * Declares the plugin's shared static tables and the small record types that the rest of the
 * partial Plugin class fills and reads. The static collections are readonly references, so their
 * contents can change but every part of the class works on the same instances. The permission keys
 * and their display labels are two separate tables that must be kept in step by hand. The nested
 * classes hold fields only, apart from two constructors that set every field. Nothing here
 * controls when entries are added or removed; the code that uses these types decides that.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AdminManager
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Ten minutes in TimeSpan ticks (100-nanosecond units), which is 6,000,000,000. Compare it
        /// only with other tick counts, not with Unity float seconds.
        /// </summary>
        static readonly long ChickenEggWindow = TimeSpan.FromMinutes(10).Ticks;
        /// <summary>
        /// A HashSet, so adding the same id twice still leaves one entry.
        /// </summary>
        static readonly HashSet<long> m_serverAllowed = new HashSet<long>();
        static readonly List<string> m_bans = new List<string>();
        /// <summary>
        /// Uses the default string comparer, so permission names are matched case-sensitively.
        /// </summary>
        static readonly Dictionary<string, bool> m_permGlobal = new Dictionary<string, bool>();
        /// <summary>
        /// A player with no entry has no set at all, so lookups must handle a missing key rather
        /// than expect an empty set.
        /// </summary>
        static readonly Dictionary<long, HashSet<string>> m_permPlayers = new Dictionary<long, HashSet<string>>();
        static readonly HashSet<long> m_admins = new HashSet<long>();
        static readonly Dictionary<string, string> m_banNames = new Dictionary<string, string>();
        /// <summary>
        /// Twenty-three permission keys in a fixed order. Because this is a List, iterating it
        /// keeps that order, which the label dictionary does not promise.
        /// </summary>
        static readonly List<string> PermKeys = new List<string>{
            "god","fly","freefly","ghost","nocost","freebuild","heal","repairall","removedrops","clearstatus","tame","stopevent",
            "sleep","killall","killenemies","time","kill","respawn","kick","ban","carryweight","unlimitedweight","unlimitedstamina"
        };
        /// <summary>
        /// Gives display text for each of the 23 keys in PermKeys, spelled the same way. A key
        /// added to only one of the two tables either has no label or is never listed.
        /// </summary>
        static readonly Dictionary<string, string> PermLabels = new Dictionary<string, string>{
            {"god","God"},{"fly","Fly"},{"freefly","Free Fly"},{"ghost","Ghost"},{"nocost","No Cost"},{"freebuild","Build Cam"},
            {"heal","Heal"},{"repairall","Repair"},{"removedrops","Remove Drops"},{"clearstatus","Clear Status"},{"tame","Tame"},
            {"stopevent","Stop Event"},{"sleep","Sleep"},{"killall","Kill All"},{"killenemies","Kill Enemies"},{"time","Skip Time"},
            {"kill","Kill"},{"respawn","Respawn"},{"kick","Kick"},{"ban","Ban"},{"carryweight","Carry Cap"},{"unlimitedweight","Unlimited Carry"},
            {"unlimitedstamina","Unlimited Stamina"}
        };
        /// <summary>
        /// Input button names compared with StringComparer.Ordinal, so case and spelling must match
        /// exactly. Most actions appear both plain and with a Joy prefix.
        /// </summary>
        static readonly HashSet<string> QuarantineBlockedButtons = new HashSet<string>(StringComparer.Ordinal)
        {
            "Inventory", "JoyInventory", "Map", "JoyMap", "Use", "JoyUse", "Attack", "JoyAttack",
            "SecondaryAttack", "JoySecondaryAttack", "Block", "JoyBlock", "Remove", "JoyRemove",
            "BuildMenu", "JoyBuildMenu", "OpenRadial", "OpenEmote", "JoyRadial", "GP", "JoyGP",
            "Sit", "Hide", "AutoPickup", "JoyAutoPickup", "RadialSecondaryInteract", "JoyRadialSecondaryInteract",
            "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8"
        };
        /// <summary>
        /// Nine world-setting ids. They are kept in an array so that the order is fixed.
        /// </summary>
        static readonly string[] WorldSettingOrder = { "resources", "combat", "raids", "deathpenalty", "portals", "passive", "freebuild", "map", "playerraids" };

        /// <summary>
        /// Per-player record keyed by component, so each renderer, light or audio source is stored
        /// at most once, paired with a bool or a float.
        /// </summary>
        sealed class InvisibleVisual
        {
            public Player Player;
            public readonly Dictionary<Renderer, bool> Renderers = new Dictionary<Renderer, bool>();
            public readonly Dictionary<Light, bool> Lights = new Dictionary<Light, bool>();
            public readonly Dictionary<AudioSource, float> Sounds = new Dictionary<AudioSource, float>();
        }

        /// <summary>
        /// Per-peer connection record. Required, Verified, Rejected and Admitted are independent
        /// bools, so nothing here stops several of them being true at once.
        /// </summary>
        sealed class ClientGate
        {
            public ZNet Net;
            public ZNetPeer Peer;
            public string Nonce;
            public bool Required;
            public bool Verified;
            public bool Rejected;
            public bool Admitted;
            public ZPackage Pending;
            public float Deadline;
            public float DisconnectAt;
        }

        /// <summary>
        /// LastSeen and Online are stored separately, and neither is derived from the other here.
        /// </summary>
        sealed class KnownPlayer
        {
            public long Id;
            public string Name;
            public string Host;
            public long LastSeen;
            public bool Online;
        }

        sealed class PendingTeleport
        {
            public long Requester;
            public long Peer;
            public string Description;
            public float Expires;
        }

        /// <summary>
        /// Keeps a rigidbody together with a constraints value, a position and a rotation for one
        /// player.
        /// </summary>
        sealed class OwnedFreeze
        {
            public Player Player;
            public Rigidbody Body;
            public RigidbodyConstraints Constraints;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        sealed class FreezeRequest
        {
            public long Owner;
            public long Requester;
            public bool Frozen;
            public bool Confirmed;
            public float Expires;
        }

        sealed class ItemToken
        {
            public ZDOID Character;
            public Inventory Inventory;
            public ItemDrop.ItemData Item;
            public string Fingerprint;
            public float Expires;
        }

        /// <summary>
        /// Tokens is a set, so a token string is held once however often it is added.
        /// </summary>
        sealed class InventoryAccess
        {
            public ZDOID Character;
            public int ClientRequest;
            public float Expires;
            public readonly HashSet<string> Tokens = new HashSet<string>();
        }

        sealed class ItemOperation
        {
            public long Requester;
            public long Owner;
            public int ClientRequest;
            public float Expires;
        }

        /// <summary>
        /// Token starts as an empty string rather than null.
        /// </summary>
        sealed class InventoryEntry
        {
            public string Prefab;
            public string Name;
            public int Stack;
            public int X;
            public int Y;
            public bool Equipped;
            public string Token = "";
        }

        /// <summary>
        /// Items is created with the snapshot and never replaced. Nothing here checks each entry's
        /// X and Y against Width and Height.
        /// </summary>
        sealed class InventorySnapshot
        {
            public int Width;
            public int Height;
            public readonly List<InventoryEntry> Items = new List<InventoryEntry>();
        }

        sealed class InventoryRequest
        {
            public long Requester;
            public int ClientRequest;
            public ZDOID Character;
            public long Peer;
            public float Expires;
        }

        sealed class PlayerPanelAction
        {
            public string Label;
            public Action Run;
            public bool Enabled;
            public bool Active;
            public string Icon;
            /// <summary>
            /// By default the action is enabled, not active, and has no icon.
            /// </summary>
            public PlayerPanelAction(string label, Action run, bool enabled = true, bool active = false, string icon = null)
            {
                Label = label;
                Run = run;
                Enabled = enabled;
                Active = active;
                Icon = icon;
            }
        }

        /// <summary>
        /// All fields are readonly and set once in the constructor. State is a delegate, so it
        /// returns the current value each time it is called rather than a stored one.
        /// </summary>
        sealed class CardDef
        {
            public readonly string Label;
            public readonly string Command;
            public readonly Func<bool> State;
            public readonly bool Toggle;
            public readonly string Perm;
            public CardDef(string label, string command, Func<bool> state, bool toggle, string perm)
            {
                Label = label;
                Command = command;
                State = state;
                Toggle = toggle;
                Perm = perm;
            }
        }

        sealed class QuarantinePending
        {
            public long Requester;
            public bool Active;
            public float Expires;
        }

        /// <summary>
        /// Characters and Profiles are sets, so duplicate ZDOIDs or profile ids collapse to one
        /// entry.
        /// </summary>
        sealed class QuarantineSnapshot
        {
            public int Revision;
            public bool Local;
            public readonly HashSet<ZDOID> Characters = new HashSet<ZDOID>();
            public readonly HashSet<long> Profiles = new HashSet<long>();
        }

        sealed class ChickenVisual
        {
            public Player Player;
            public GameObject Model;
            public Animator Animator;
            public readonly Dictionary<Renderer, bool> Hidden = new Dictionary<Renderer, bool>();
            public readonly List<int> SpeedParameters = new List<int>();
        }

        sealed class ResourceState
        {
            public long Peer;
            public int CarryMode;
            public float Capacity;
            public bool UnlimitedStamina;
        }

        sealed class WorldChoice
        {
            public string Id;
            public string Name;
            /// <summary>
            /// Defaults to Array.Empty, a shared empty array, so Keys is never null unless it is
            /// assigned null.
            /// </summary>
            public string[] Keys = Array.Empty<string>();
        }

        sealed class WorldSetting
        {
            public string Id;
            public string Name;
            public string Default;
            public string Current;
            /// <summary>
            /// Starts as an empty list, so a setting with no choices still has a non-null Choices.
            /// </summary>
            public List<WorldChoice> Choices = new List<WorldChoice>();
        }
    }
}
