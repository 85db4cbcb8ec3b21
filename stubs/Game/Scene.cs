// Stand-in for the game's scene side: the prefab registry that turns ZDOs into objects (ZNetScene),
// the component that ties an object to its ZDO (ZNetView), the item/piece/status database
// (ObjectDB), the Game object that spawns and respawns the local player, and the content the
// stand-in defines (prefabs, blank placeholder art).
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.m_owner == ZDOMan.GetSessionID();
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    /// <summary>
    /// In this stub ZNetView itself copies position and rotation between the transform and the ZDO:
    /// the owner writes them in LateUpdate and every other peer reads them here. In the game,
    /// ZNetView does not move the object; a separate sync component does that.
    /// </summary>
    void Update()
    {
        if (!IsValid() || IsOwner()) return;
        transform.position = m_zdo.GetPosition();
        transform.rotation = m_zdo.GetRotation();
    }

    void LateUpdate()
    {
        if (!IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> m_prefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    void Awake()
    {
        instance = this;
        foreach (GameObject prefab in Content.Prefabs()) m_prefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    void OnDestroy() { if (instance == this) instance = null; }

    internal const float ActiveArea = 128f;
    static bool InActiveArea(ZDO zdo) =>
        zdo.IsOwner() || Player.m_localPlayer == null || Vector3.Distance(zdo.GetPosition(), Player.m_localPlayer.transform.position) <= ActiveArea;

    public GameObject GetPrefab(int hash) => m_prefabs.TryGetValue(hash, out var prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) { m_instances.Remove(view.m_zdo); ZDOMan.instance.DestroyZDO(view.m_zdo); }
        Object.Destroy(go);
    }

    internal GameObject SpawnObject(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.name.GetStableHashCode());
        zdo.m_rotation = rotation;
        return CreateObject(zdo);
    }

    GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        go.name = prefab.name;
        ZNetView view = go.GetComponent<ZNetView>();
        view.m_zdo = zdo;
        m_instances[zdo] = view;
        go.SetActive(true);
        return go;
    }

    // Objects come and go with their ZDOs; another's object loads only near the local player.
    void Update()
    {
        foreach (ZDO zdo in ZDOMan.instance.m_objects.Values.ToList())
            if (!m_instances.ContainsKey(zdo) && InActiveArea(zdo)) CreateObject(zdo);
        foreach (var entry in m_instances.ToList())
            if (!entry.Key.IsValid() || entry.Value == null || !InActiveArea(entry.Key))
            {
                m_instances.Remove(entry.Key);
                if (entry.Value != null) Object.Destroy(entry.Value.gameObject);
            }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    void Awake()
    {
        instance = this;
        m_items = Content.Prefabs().Where(p => p.GetComponent<ItemDrop>() != null).ToList();
        m_StatusEffects = Content.StatusEffects();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
    public List<Piece> GetAllBuildPieces(bool includeDisabled) =>
        Content.Prefabs().Select(p => p.GetComponent<Piece>()).Where(p => p != null && p.GetComponent<Character>() == null).ToList();
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.name.GetStableHashCode() == nameHash);
}

public class Game : MonoBehaviour
{
    public static Game instance;
    float m_respawnAt = -1f;
    internal Inventory m_profileInventory;

    void Awake() { instance = this; m_profileInventory = new Inventory(8, 4); }
    void OnDestroy() { if (instance == this) instance = null; }

    public void RequestRespawn(float delay, bool afterDeath) { m_respawnAt = Time.unscaledTime + delay; }

    void Update()
    {
        if (m_respawnAt < 0f || Time.unscaledTime < m_respawnAt) return;
        m_respawnAt = -1f;
        if (Player.m_localPlayer != null) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
        SpawnPlayer();
    }

    internal void SpawnPlayer()
    {
        float angle = (GameRuntime.PlayerId % 360) * Mathf.Deg2Rad;
        Vector3 spawn = new Vector3(Mathf.Cos(angle) * 4f, 0f, Mathf.Sin(angle) * 4f);
        GameObject prefab = ZNetScene.instance.GetPrefab("Player");
        GameObject go = ZNetScene.instance.SpawnObject(prefab, spawn, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer(m_profileInventory);
        ZNet.instance.SendCharacterID(player.GetZDOID());
        GameLog.Info("Spawned " + GameRuntime.PlayerName + " (player id " + GameRuntime.PlayerId + ", character " + player.GetZDOID() + ")");
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name;
    public Sprite m_icon;
    public float m_ttl;
}

// What the stand-in game holds: prefabs built once (inactive, so they never run) and blank
// placeholder art in place of the game's icons and UI sprites.
static class Content
{
    static List<GameObject> s_prefabs;
    static List<StatusEffect> s_statusEffects;
    static readonly List<Sprite> s_uiSprites = new List<Sprite>();

    internal static readonly string[] UiSpriteNames = { "trash_icon", "repair2", "hammer_icon", "health_icon_walknut", "sneak_hidden", "windicon", "CorpseRun", "x_no", "infinity" };

    internal static List<GameObject> Prefabs()
    {
        if (s_prefabs != null) return s_prefabs;
        s_prefabs = new List<GameObject> { PlayerPrefab(), Creature("Greyling", 20f, hostile: true), Creature("Boar", 40f, tameable: true), Hen() };
        s_prefabs.Add(PiecePrefab("piece_workbench", station: true));
        foreach (string piece in new[] { "wood_wall", "bed", "guard_stone", "portal_wood" }) s_prefabs.Add(PiecePrefab(piece));
        GameObject dummy = PiecePrefab("piece_trainingdummy");
        dummy.AddComponent<Character>().m_health = 1000f;
        s_prefabs.Add(dummy);
        foreach (var item in Items) s_prefabs.Add(ItemPrefab(item.Item1, item.Item2, item.Item3, item.Item4, item.Item5));
        foreach (var (name, kind) in new[] { ("Haldor", Interactable.Kind.Trader), ("sign", Interactable.Kind.Sign), ("Runestone", Interactable.Kind.RuneStone) })
        {
            GameObject go = NewPrefab(name);
            go.AddComponent<SphereCollider>();
            go.AddComponent<Interactable>().m_kind = kind;
            s_prefabs.Add(go);
        }
        // The atlas of UI sprites is loaded with the game's assets.
        var atlas = new Texture2D(64 * UiSpriteNames.Length, 64) { name = "UIAtlas" };
        Fill(atlas, new Color(0.5f, 0.5f, 0.5f, 1f));
        for (int i = 0; i < UiSpriteNames.Length; i++)
        {
            Sprite sprite = Sprite.Create(atlas, new Rect(i * 64, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = UiSpriteNames[i];
            s_uiSprites.Add(sprite);
        }
        return s_prefabs;
    }

    internal static List<StatusEffect> StatusEffects()
    {
        if (s_statusEffects != null) return s_statusEffects;
        s_statusEffects = new List<StatusEffect>();
        foreach (string name in new[] { "Rested", "CorpseRun", "Poison", "Burning" })
        {
            var se = new StatusEffect();
            se.name = name; se.m_name = name; se.m_icon = Blank("status_" + name); se.m_ttl = 120f;
            s_statusEffects.Add(se);
        }
        return s_statusEffects;
    }

    // name, display name, max stack, weight, kind (0 material, 1 weapon/tool, 2 armour, 3 food)
    static readonly (string, string, int, float, int)[] Items =
    {
        ("Wood", "Wood", 50, 2f, 0), ("Stone", "Stone", 50, 2f, 0), ("Coins", "Coins", 999, 0.01f, 0), ("Coal", "Coal", 50, 2f, 0),
        ("ChickenEgg", "Egg", 20, 0.5f, 0), ("FreezeGland", "Freeze gland", 20, 0.5f, 0), ("TrophyGhost", "Ghost trophy", 20, 1f, 0),
        ("Charredskull", "Charred skull", 20, 1f, 0), ("Blueberries", "Blueberries", 50, 0.1f, 3), ("Carrot", "Carrot", 50, 0.3f, 3),
        ("MeadHealthMajor", "Major healing mead", 10, 1f, 3), ("MeadFrostResist", "Frost resistance mead", 10, 1f, 3), ("MeadTasty", "Tasty mead", 10, 1f, 3),
        ("SwordIron", "Iron sword", 1, 1.5f, 1), ("Hammer", "Hammer", 1, 2f, 1), ("SwordNiedhoggBlood", "Blood sword", 1, 1.5f, 1),
        ("SwordNiedhoggNature", "Nature sword", 1, 1.5f, 1), ("SledgeDemolisher", "Demolisher", 1, 10f, 1), ("Tankard", "Tankard", 1, 1f, 1),
        ("HelmetLeather", "Leather helmet", 1, 1f, 2), ("HelmetPointyHat", "Pointy hat", 1, 1f, 2), ("HelmetYule", "Yule hat", 1, 1f, 2),
        ("HelmetTrollLeather", "Troll leather helmet", 1, 1f, 2), ("CapeFeather", "Feather cape", 1, 1f, 2), ("BeltStrength", "Megingjord", 1, 1f, 2),
    };

    static Sprite Blank(string name)
    {
        var texture = new Texture2D(64, 64) { name = name };
        Fill(texture, new Color(0.5f, 0.5f, 0.5f, 1f));
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    static void Fill(Texture2D texture, Color color)
    {
        var pixels = new Color[texture.width * texture.height];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        texture.SetPixels(pixels);
        texture.Apply();
    }

    static GameObject NewPrefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static GameObject PlayerPrefab()
    {
        GameObject go = NewPrefab("Player");
        go.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation;
        go.AddComponent<SphereCollider>().radius = 0.5f;
        GameObject visual = Child(go, "Visual");
        Child(visual, "Body").AddComponent<Renderer>();
        Child(visual, "Hair").AddComponent<Renderer>();
        GameObject torch = Child(visual, "Torch");
        torch.AddComponent<Renderer>(); torch.AddComponent<Light>(); torch.AddComponent<AudioSource>().volume = 0.8f;
        Player player = go.AddComponent<Player>();
        player.m_visual = visual;
        go.AddComponent<PlayerController>();
        return go;
    }

    static GameObject Creature(string name, float health, bool hostile = false, bool tameable = false)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>();
        GameObject visual = Child(go, "Visual");
        visual.AddComponent<Renderer>();
        Humanoid creature = go.AddComponent<Humanoid>();
        creature.m_name = name; creature.m_health = health; creature.m_visual = visual;
        if (hostile) go.AddComponent<MonsterAI>();
        if (tameable) go.AddComponent<Tameable>();
        return go;
    }

    // The hen's visual carries what a live model has (animator, audio, collider, body, a behaviour),
    // so a copy of it has something to strip.
    static GameObject Hen()
    {
        GameObject go = Creature("Hen", 10f, tameable: true);
        GameObject visual = go.transform.Find("Visual").gameObject;
        Child(visual, "Feathers").AddComponent<Renderer>();
        Animator animator = visual.AddComponent<Animator>();
        animator.AddParameter("forward", AnimatorControllerParameterType.Float);
        animator.AddParameter("speed", AnimatorControllerParameterType.Float);
        animator.AddParameter("attack", AnimatorControllerParameterType.Trigger);
        visual.AddComponent<AudioSource>();
        visual.AddComponent<SphereCollider>();
        visual.AddComponent<Rigidbody>();
        visual.AddComponent<CharacterAnimEvent>();
        return go;
    }

    static GameObject PiecePrefab(string name, bool station = false)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<SphereCollider>().radius = 1f;
        Piece piece = go.AddComponent<Piece>();
        piece.m_icon = Blank("piece_" + name);
        if (station) go.AddComponent<CraftingStation>();
        return go;
    }

    static GameObject ItemPrefab(string name, string display, int maxStack, float weight, int kind)
    {
        GameObject go = NewPrefab(name);
        go.AddComponent<SphereCollider>().radius = 0.3f;
        ItemDrop drop = go.AddComponent<ItemDrop>();
        var shared = new ItemDrop.ItemData.SharedData
        {
            m_name = display, m_maxStackSize = maxStack, m_weight = weight, m_icons = new[] { Blank("icon_" + name) },
            m_maxDurability = kind == 1 || kind == 2 ? 200f : 0f, m_equipable = kind == 1 || kind == 2, m_consumable = kind == 3
        };
        drop.m_itemData = new ItemDrop.ItemData { m_shared = shared, m_stack = 1, m_quality = 1, m_durability = shared.m_maxDurability, m_dropPrefab = go };
        return go;
    }
}

// Part of a creature's visual in the game; here only something for the quarantine copy to strip.
public class CharacterAnimEvent : MonoBehaviour { }
