// Stand-in for the game's characters, items and building: creatures and players (health,
// stamina, carry weight, status effects, god/ghost/fly/no-cost, input, movement, teleport,
// death), the player controller and camera, inventories and item drops, build pieces, crafting
// stations and taming. The owner of a character moves it and writes its state into its ZDO;
// every other instance reads it from there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    /// <summary>
    /// A single float here, whereas the game's HitData carries its damage as a set of damage types.
    /// </summary>
    public float m_damage;
    public HitData(float damage) { m_damage = damage; }
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public GameObject m_visual;
    internal ZNetView m_nview;
    internal Rigidbody m_body;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat("health", -1f) < 0f) m_nview.GetZDO().Set("health", m_health);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;
    internal static Character Find(ZDOID id) => s_characters.FirstOrDefault(c => c != null && c.GetZDOID() == id);

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool("tamed");
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetHealth() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : 0f;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) { if (m_nview.IsOwner()) m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth())); }
    public bool IsDead() => GetHealth() <= 0f;
    public bool IsDebugFlying() => m_nview.IsValid() && m_nview.GetZDO().GetBool("debugfly");
    public GameObject GetVisual() => m_visual;

    public void Message(MessageHud.MessageType type, string msg)
    {
        if ((object)this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !IsDead();

    // Damage is dealt by the owner; anyone else sends it there.
    public void Damage(HitData hit)
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner()) ApplyDamage(hit.m_damage);
        else ZRoutedRpc.instance.InvokeRoutedRPC(m_nview.GetZDO().GetOwner(), "StandIn_Damage", GetZDOID(), hit.m_damage);
    }

    internal virtual void ApplyDamage(float damage)
    {
        if (IsDead() || !m_nview.IsOwner()) return;
        SetHealth(GetHealth() - damage);
        if (IsDead()) OnDeath();
    }

    public virtual void OnDeath()
    {
        GameLog.Info(m_name + " died");
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    internal Inventory m_inventory;
    internal int m_attacks;

    protected override void Awake() { base.Awake(); m_inventory = new Inventory(8, 4); }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Damage is fixed at 10 from a player and 5 otherwise, and it reaches the target at once, with
    /// no weapon, stamina cost or animation; in the game the equipped weapon's attack decides all
    /// of these.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        m_attacks++;
        if (target == null)
            target = GetAllCharacters().Where(c => c != null && c != this && !c.IsPlayer() && !c.IsDead() && Vector3.Distance(c.transform.position, transform.position) < 2.5f)
                .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        if (target != null) target.Damage(new HitData(IsPlayer() ? 10f : 5f));
        OnAttackTrigger();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { } // the blow itself lands in StartAttack

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || m_inventory == null) return false;
        ZNetView view = go.GetComponent<ZNetView>();
        view.ClaimOwnership();
        if (!m_inventory.AddItem(drop.m_itemData.m_dropPrefab, drop.m_itemData.m_stack)) return false;
        ZNetScene.instance.Destroy(go);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || !inventory.GetAllItems().Contains(item) || amount < 1 || amount > item.m_stack) return false;
        if (amount == item.m_stack && item.m_equipped) UnequipItem(item, false);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up * 0.5f, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return false;
        // Eating here removes one item and heals 20 at once; in the game food raises maximum
        // health and stamina for a while instead.
        if (item.m_shared.m_consumable) { inventory.RemoveItem(item, 1); SetHealth(GetHealth() + 20f); }
        else if (item.m_shared.m_equipable) { if (item.m_equipped) UnequipItem(item); else EquipItem(item); }
        return true;
    }

    /// <summary>
    /// Only sets the flag; the game also unequips whatever holds the same slot and applies the
    /// item's equip effects.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item) { item.m_equipped = true; }
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { if (item != null) item.m_equipped = false; }
    internal bool HasEquipped(string prefab) => m_inventory != null && m_inventory.GetAllItems().Any(i => i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
}

// Status effects on a character, with their remaining time.
public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void AddStatusEffect(string name)
    {
        if (m_statusEffects.Any(s => s.m_name == name)) return;
        StatusEffect template = ObjectDB.instance.m_StatusEffects.FirstOrDefault(s => s.m_name == name);
        if (template != null) m_statusEffects.Add(new StatusEffect { name = name, m_name = name, m_icon = template.m_icon, m_ttl = template.m_ttl });
    }

    public void RemoveAllStatusEffects() => m_statusEffects.Clear();

    internal void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects) se.m_ttl -= dt;
        // Effects whose time reaches zero are dropped, including any that start with no time at
        // all; in the game a time of zero means the effect never runs out.
        m_statusEffects.RemoveAll(s => s.m_ttl <= 0f);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public float m_maxPlaceDistance = 8f;
    public float m_maxCarryWeight = 300f;
    public bool m_autoRun;
    internal float m_lookYaw;
    internal bool m_enableAutoPickup;
    GameObject m_placementGhost;
    Vector3 m_moveDir;
    bool m_run;
    float m_stamina = 100f;
    float m_maxStamina = 100f;
    SEMan m_seman;
    internal int m_jumps, m_dodges, m_blocks, m_interacts, m_placed, m_removed, m_hotbarUses, m_guardianUses, m_teleports;

    protected override void Awake()
    {
        base.Awake();
        m_seman = new SEMan();
        m_name = "Player";
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost != null) Object.Destroy(m_placementGhost);
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;

    internal void SetLocalPlayer(Inventory inventory)
    {
        m_localPlayer = this;
        m_inventory = inventory;
        m_nview.GetZDO().Set("playerID", GameRuntime.PlayerId);
        m_nview.GetZDO().Set("playerName", GameRuntime.PlayerName);
    }

    public long GetPlayerID() => m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID") : 0L;
    public string GetPlayerName() => m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "...";
    public SEMan GetSEMan() => m_seman;

    /// <summary>
    /// God, ghost and no-cost states are kept in the ZDO here, so other instances can read them;
    /// the game keeps them as fields of the local player.
    /// </summary>
    public bool InGodMode() => Flag("god");
    public void SetGodMode(bool enabled) => SetFlag("god", enabled);
    public bool InGhostMode() => Flag("ghost");
    public void SetGhostMode(bool enabled) => SetFlag("ghost", enabled);
    public void SetDebugFly(bool enabled) => SetFlag("debugfly", enabled);
    public bool NoCostCheat() => Flag("nocost");
    public void SetNoPlacementCost(bool enabled) => SetFlag("nocost", enabled);
    bool Flag(string name) => m_nview.IsValid() && m_nview.GetZDO().GetBool(name);
    void SetFlag(string name, bool value) { if (m_nview.IsOwner()) m_nview.GetZDO().Set(name, value); }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseStamina(long sender, float v) { UseStamina(v); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;

    /// <summary>
    /// The belt bonus is fixed at 150 and is found by the equipped item's name; the game adds carry
    /// weight through status effects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight + (HasEquipped("BeltStrength") ? 150f : 0f);

    internal bool IsEncumbered() => m_inventory != null && m_inventory.GetTotalWeight() > GetMaxCarryWeight();

    /// <summary>
    /// Only the menu and console block input here; the game also blocks it while other windows,
    /// such as the inventory, are open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new bool TakeInput() => base.TakeInput() && (object)this == m_localPlayer && m_nview.IsOwner() && !Menu.IsVisible() && !Console.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        if (autoRun) m_autoRun = !m_autoRun;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
        if (block) m_blocks++;
        if (jump) { m_jumps++; RPC_UseStamina(0L, 10f); }
        if (dodge && HaveStamina(15f)) { m_dodges++; UseStamina(15f); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!m_nview.IsOwner() || (object)this != m_localPlayer) return;
        float dt = Time.deltaTime;
        bool take = TakeInput();
        UpdatePlacement(take, dt);
        if (take)
        {
            if (ZInput.GetButtonDown("Use"))
            {
                ZNetView nearest = Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(v => (v.GetComponent<ItemDrop>() != null || v.GetComponent<Interactable>() != null) && Vector3.Distance(v.transform.position, transform.position) < 2.5f)
                    .OrderBy(v => Vector3.Distance(v.transform.position, transform.position)).FirstOrDefault();
                Interact(nearest != null ? nearest.gameObject : null, false, false);
            }
            for (int i = 1; i <= 8; i++) if (ZInput.GetButtonDown("Hotbar" + i)) UseHotbarItem(i);
            if (ZInput.GetButtonDown("GP")) StartGuardianPower();
            if (ZInput.GetButtonDown("AutoPickup")) m_enableAutoPickup = !m_enableAutoPickup;
        }
        AutoPickup(dt);
        m_seman.Update(dt);
        if (!m_run) AddStamina(10f * dt);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("status", string.Join(",", m_seman.GetStatusEffects().Select(s => s.m_name)));
        zdo.Set("stamina", Mathf.Round(m_stamina));
        zdo.Set("carry", GetMaxCarryWeight());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        Vector3 dir = m_autoRun ? Vector3.forward : m_moveDir;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        bool moving = dir.sqrMagnitude > 0.01f;
        bool running = m_run && moving && !IsEncumbered() && HaveStamina(dt * 10f);
        if (running) UseStamina(dt * 10f);
        float speed = running ? m_runSpeed : IsEncumbered() ? m_walkSpeed * 0.5f : m_walkSpeed;
        Vector3 velocity = Quaternion.Euler(0f, m_lookYaw, 0f) * dir * speed;
        if (m_body != null)
        {
            if ((m_body.constraints & RigidbodyConstraints.FreezePosition) == RigidbodyConstraints.FreezePosition) velocity = Vector3.zero;
            m_body.linearVelocity = velocity;
        }
        transform.position += velocity * dt;
        if (moving) transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        m_interacts++;
        Interactable target = go != null ? go.GetComponent<Interactable>() : null;
        if (target == null) return go != null && Pickup(go);
        // A trader opens the store, a sign the text input, a runestone the text viewer.
        if (target.m_kind == Interactable.Kind.Trader) StoreGui.instance.Show();
        else if (target.m_kind == Interactable.Kind.Sign) TextInput.instance.Show("Sign", "", 50);
        else TextViewer.instance.ShowText("Runestone", "Here lies a stand-in.");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup) return;
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (drop != null && Vector3.Distance(drop.transform.position, transform.position) < 1.5f) Pickup(drop.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        m_hotbarUses++;
        ItemDrop.ItemData item = m_inventory?.GetAllItems().FirstOrDefault(i => i.m_gridPos.y == 0 && i.m_gridPos.x == index - 1);
        if (item != null) UseItem(m_inventory, item, false);
    }

    /// <summary>
    /// Only counts the use and activates no power, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool StartGuardianPower() { m_guardianUses++; return true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    // Pieces take no damage in the stand-in, so a repair has nothing to restore.
    public bool Repair(ItemDrop.ItemData toolItem, Piece repairPiece) => repairPiece != null;

    internal bool InPlacementMode() => HasEquipped("Hammer");

    // The ghost follows the point on the ground the camera looks at, within the place distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlacementMode() || GameCamera.instance == null)
        {
            if (m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        if (m_placementGhost == null) m_placementGhost = new GameObject("ghost_wood_wall");
        Transform cam = GameCamera.instance.transform;
        Vector3 forward = cam.forward;
        // The ghost is always a wood wall, placed where the view meets the plane y = 0, or 8 units
        // ahead when looking level or up; the game takes the piece from the build menu and
        // raycasts onto the surface.
        Vector3 point = forward.y < -0.01f ? cam.position + forward * (-cam.position.y / forward.y) : cam.position + forward * m_maxPlaceDistance;
        bool valid = Vector3.Distance(point, transform.position) <= m_maxPlaceDistance;
        m_placementGhost.SetActive(valid);
        m_placementGhost.transform.position = point;
        if (!takeInput) return;
        if (ZInput.GetButtonDown("Attack"))
        {
            if (valid) TryPlacePiece(ZNetScene.instance.GetPrefab("wood_wall").GetComponent<Piece>());
            else Message(MessageHud.MessageType.Center, "Too far away to place");
        }
        if (ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TryPlacePiece(Piece piece) => PlacePiece(piece);

    /// <summary>
    /// Nothing is charged, whether or not the no-cost flag is set; the game takes the piece's
    /// resources unless that flag is on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlacePiece(Piece piece)
    {
        if (piece == null || m_placementGhost == null) return false;
        ZNetScene.instance.SpawnObject(piece.gameObject, m_placementGhost.transform.position, Quaternion.identity);
        m_placed++;
        GameLog.Info("Placed " + piece.name + " at " + m_placementGhost.transform.position);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        if (GameCamera.instance == null) return false;
        Transform cam = GameCamera.instance.transform;
        if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece")) || hit.collider == null) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null) return false;
        m_removed++;
        GameLog.Info("Removed " + piece.name + " at " + piece.transform.position);
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    /// <summary>
    /// Moves the player at once; the game only starts the teleport here and moves the player later,
    /// once the target area has loaded.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsAttached() || !m_nview.IsOwner()) return false;
        transform.position = pos;
        transform.rotation = rot;
        m_lookYaw = rot.eulerAngles.y;
        m_teleports++;
        GameLog.Info(GetPlayerName() + " teleported to " + pos);
        return true;
    }

    internal override void ApplyDamage(float damage)
    {
        if (InGodMode() || IsDead() || !m_nview.IsOwner()) return;
        // Every hit poisons here, whatever deals it; in the game only poison damage does.
        m_seman.AddStatusEffect("Poison");
        SetHealth(GetHealth() - damage);
        if (!IsDead()) return;
        OnDeath();
        Game.instance.RequestRespawn(10f, true);
    }

    /// <summary>
    /// No tombstone is created; the game leaves one holding the dead player's items.
    /// </summary>
    public override void OnDeath()
    {
        if (!m_nview.IsOwner()) return;
        GameLog.Info(GetPlayerName() + " died");
        Message(MessageHud.MessageType.Center, "You died");
        ZNetScene.instance.Destroy(gameObject);
    }

    // Nothing in the stand-in world can be sat on, steered or attached to.
    public void StopDoodadControl() { }
    public bool IsAttached() => false;
    public void AttachStop() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName() => GetPlayerName();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => GetPlayerName() + "\n[E] Wave";
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 2f;
    public static bool m_invertMouse;
    Player m_player;

    void Awake() { m_player = GetComponent<Player>(); }

    bool Local() => m_player != null && (object)m_player == Player.m_localPlayer && m_player.m_nview.IsOwner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) =>
        !Console.IsVisible() && !Menu.IsVisible() && (look || (!InventoryGui.IsVisible() && !Minimap.IsOpen()));

    void FixedUpdate()
    {
        if (!Local()) return;
        Vector3 move = Vector3.zero;
        bool attack = false, attackHold = false, secondary = false, secondaryHold = false, block = false, blockHold = false;
        bool jump = false, crouch = false, run = false, autoRun = false, dodge = false;
        if (TakeInput(false))
        {
            if (ZInput.GetButton("Forward")) move += Vector3.forward;
            if (ZInput.GetButton("Backward")) move -= Vector3.forward;
            if (ZInput.GetButton("Left")) move -= Vector3.right;
            if (ZInput.GetButton("Right")) move += Vector3.right;
            attack = ZInput.GetButtonDown("Attack"); attackHold = ZInput.GetButton("Attack");
            secondary = ZInput.GetButtonDown("SecondaryAttack"); secondaryHold = ZInput.GetButton("SecondaryAttack");
            block = ZInput.GetButtonDown("Block"); blockHold = ZInput.GetButton("Block");
            jump = ZInput.GetButtonDown("Jump"); crouch = ZInput.GetButton("Crouch"); run = ZInput.GetButton("Run");
            autoRun = ZInput.GetButtonDown("AutoRun"); dodge = ZInput.GetButtonDown("Dodge");
        }
        m_player.SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, autoRun, dodge);
    }

    void LateUpdate()
    {
        if (Local() && TakeInput(true)) m_player.m_lookYaw += Input.GetAxis("Mouse X") * m_mouseSens;
    }
}

// A hostile creature attacks the nearest visible player in reach.
public class MonsterAI : MonoBehaviour
{
    float m_nextAttack;

    void Update()
    {
        Humanoid self = GetComponent<Humanoid>();
        if (self == null || !self.m_nview.IsOwner() || Time.unscaledTime < m_nextAttack) return;
        Player target = Player.GetAllPlayers().Where(p => p != null && !p.IsDead() && !p.InGhostMode() && Vector3.Distance(p.transform.position, transform.position) < 2.5f)
            .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
        if (target == null) return;
        m_nextAttack = Time.unscaledTime + 1.5f;
        self.StartAttack(target, false);
    }
}

public class Tameable : MonoBehaviour
{
    static readonly List<Tameable> s_all = new List<Tameable>();
    void Awake() { s_all.Add(this); }
    void OnDestroy() { s_all.Remove(this); }

    internal void Tame()
    {
        Character c = GetComponent<Character>();
        if (!c.m_nview.IsOwner() || c.IsTamed()) return;
        c.m_nview.GetZDO().Set("tamed", true);
        GameLog.Info(c.m_name + " tamed");
    }

    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (Tameable t in s_all.ToList())
        {
            Character c = t != null ? t.GetComponent<Character>() : null;
            if (c == null || c.IsTamed() || Vector3.Distance(c.transform.position, point) > radius) continue;
            if (c.m_nview.IsOwner()) t.Tame();
            else ZRoutedRpc.instance.InvokeRoutedRPC(c.m_nview.GetZDO().GetOwner(), "StandIn_Tame", c.GetZDOID());
        }
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    float m_distance = 3f;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void LateUpdate()
    {
        UpdateCamera(Time.deltaTime);
        UpdateMouseCapture();
    }

    // Follows the local player from behind and above, looking slightly down; the wheel zooms.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, 8f);
        Quaternion look = Quaternion.Euler(20f, player.m_lookYaw, 0f);
        transform.rotation = look;
        transform.position = player.transform.position + Vector3.up * 2f - Quaternion.Euler(0f, player.m_lookYaw, 0f) * Vector3.forward * m_distance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        ZCursor.LockState = Menu.IsVisible() || InventoryGui.IsVisible() ? CursorLockMode.None : CursorLockMode.Locked;
    }
}

// Something in the world the player interacts with by pressing Use next to it.
public class Interactable : MonoBehaviour
{
    /// <summary>
    /// In the game Interactable is an interface that objects implement; here it is a component
    /// whose kind picks a fixed response in Player.Interact.
    /// </summary>
    public enum Kind { Trader, Sign, RuneStone }
    public Kind m_kind;
}

public class Piece : MonoBehaviour
{
    public Sprite m_icon;
}

public class CraftingStation : MonoBehaviour
{
    static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public float m_rangeBuild = 20f;
    void Awake() { m_allStations.Add(this); }
    void OnDestroy() { m_allStations.Remove(this); }
    public float GetStationBuildRange() => m_rangeBuild;
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    readonly int m_width, m_height;

    public Inventory(int width, int height) { m_width = width; m_height = height; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    // Fills stacks of the same item first, then free cells row by row.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop template = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (template == null || amount < 1) return false;
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_dropPrefab == prefab && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int add = Math.Min(amount, item.m_shared.m_maxStackSize - item.m_stack);
            item.m_stack += add; amount -= add;
            if (amount == 0) return true;
        }
        while (amount > 0)
        {
            Vector2i? cell = FreeCell();
            if (cell == null) return false;
            ItemDrop.ItemData item = template.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_gridPos = cell.Value;
            item.m_stack = Math.Min(amount, item.m_shared.m_maxStackSize);
            amount -= item.m_stack;
            m_inventory.Add(item);
        }
        return true;
    }

    Vector2i? FreeCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount < 1) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData != null) m_itemData = m_itemData.Clone();
        if (m_nview.IsOwner()) Save(); else Load();
    }

    void Update() { if (!m_nview.IsOwner()) Load(); else Save(); }

    internal void Save()
    {
        if (!m_nview.IsValid()) return;
        m_nview.GetZDO().Set("stack", (long)m_itemData.m_stack);
        m_nview.GetZDO().Set("durability", m_itemData.m_durability);
    }

    void Load()
    {
        if (!m_nview.IsValid()) return;
        m_itemData.m_stack = (int)m_nview.GetZDO().GetLong("stack", 1L);
        m_itemData.m_durability = m_nview.GetZDO().GetFloat("durability", m_itemData.m_durability);
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null || ZNetScene.instance == null) return null;
        ItemData data = item.Clone();
        data.m_stack = amount; data.m_equipped = false;
        GameObject go = ZNetScene.instance.SpawnObject(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = data;
        drop.Save();
        GameLog.Info("Dropped " + amount + " " + item.m_dropPrefab.name + " at " + position);
        return drop;
    }

    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public bool m_equipped;
        public SharedData m_shared;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        /// <summary>
        /// Always the first icon; the game picks the icon that matches the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        public float GetMaxDurability() => m_shared.m_maxDurability;

        public void Save(ZPackage pkg)
        {
            pkg.Write(m_stack); pkg.Write(m_durability); pkg.Write(m_gridPos.x); pkg.Write(m_gridPos.y); pkg.Write(m_equipped); pkg.Write(m_quality);
        }

        public class SharedData
        {
            public string m_name;
            public Sprite[] m_icons;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_maxDurability;
            public bool m_equipable, m_consumable;
        }
    }
}
