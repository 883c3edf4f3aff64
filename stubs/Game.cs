// Stand-in for the game's own classes: only the members the plug-in calls, holding plain state
// so the patched methods can run. It keeps none of the game's rules beyond what the patches need.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public static class Utils
{
    public static string GetPrefabName(string name) => name.Replace("(Clone)", "").Trim();
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => Vector3.Distance(new Vector3(v0.x, 0f, v0.z), new Vector3(v1.x, 0f, v1.z));
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
    /// <summary>
    /// The search type is ignored, so this stub always searches depth first in child order; the
    /// game can search breadth first when asked, which may find a shallower match with the same
    /// name first.
    /// </summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType) => FindChild(aParent, aName);
    /// <summary>Nothing is drawn, so nothing leaves the screen.</summary>
    public static void ClampUIToScreen(RectTransform transform) { }
    public static Transform FindChild(Transform aParent, string aName)
    {
        foreach (Transform child in aParent)
        {
            if (child.gameObject.name == aName) return child;
            var found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }
}

public class Game : MonoBehaviour
{
    public PlayerProfile m_playerProfile = new();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public static Game instance;
    public static bool isModded = true;
    public static int m_worldLevel;
    public static float m_enemyDamageRate = 1f;
    public int m_difficultyScaleMaxPlayers = 5;
    public float m_damageScalePerPlayer = 0.04f;
    /// <summary>
    /// This is always 1 here, while the game counts the players near the position, up to
    /// m_difficultyScaleMaxPlayers.
    /// </summary>
    public int GetPlayerDifficulty(Vector3 pos) => 1;
    public static bool m_noMap;
    public List<int> PortalPrefabHash = new();
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f, bool cheated = false) => m_playerProfile.m_playerStats[0][stat] += amount;
    /// <summary>A kill the server tells about; the game counts it in the profile's stats.</summary>
    public void RPC_RegisterKill(long sender, string enemyName) => m_playerProfile.m_playerStats[0][PlayerStatType.EnemyKills]++;
    public static float m_durabilityRate = 1f, m_skillReductionRate = 1f;
    public GameObject CheckDropConversion(HitData hitData, ItemDrop itemDrop, GameObject dropPrefab, ref int dropCount) => dropPrefab;
    public int m_profileSaves;
    /// <summary>
    /// This only counts calls, while the game writes the profile out to storage here.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint) => m_profileSaves++;
}

/// <summary>The game's popup stack; the newest popup is the one shown.</summary>
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;
    /// <summary>
    /// Popups are only stacked and never shown, so a YesNoPopup's answer runs only when a caller
    /// invokes its m_yes or m_no directly; the game shows the newest popup and runs them on a
    /// button press.
    /// </summary>
    public static readonly Stack<PopupBase> s_popups = new();
    public TMPro.TMP_Text buttonRightText, buttonLeftText;
    public string okText = "$menu_ok", cancelText = "$menu_cancel";
    public static bool IsAvailable() => instance != null;
    public static void Push(PopupBase popup) => s_popups.Push(popup);
    public static void Pop() => s_popups.Pop();
}

public class PopupBase { }

public class YesNoPopup : PopupBase
{
    public readonly string m_header, m_text;
    public readonly Action m_yes, m_no;
    public YesNoPopup(string header, string text, Action yes, Action no) => (m_header, m_text, m_yes, m_no) = (header, text, yes, no);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    public int SavedCount { get; private set; }
    public void Save() => SavedCount++;

    public void SetStack(int amount) => m_itemData.m_stack = Math.Clamp(amount, 1, m_itemData.m_shared.m_maxStackSize);
    public static void OnCreateNew(ItemDrop item) { }
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // The game instantiates the item's m_dropPrefab, but this stub makes a bare object named
        // after the item's shared name, carrying only an ItemDrop with a clone of the data.
        var drop = new GameObject(item.m_shared.m_name).AddComponent<ItemDrop>();
        drop.transform.position = position;
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.Save();
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6,
            Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14,
            Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21,
            TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24,
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public float m_foodBurnTime = 1800f;
            public float m_useDurabilityDrain = 1f, m_durabilityDrain = 1f;
            public Attack m_attack = new();
            public float m_placementDurabilityMax;
            public float m_timedBlockBonus = 1.5f, m_perfectBlockStaminaRegen, m_blockPower = 10f;
            public bool m_blockable = true;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public HitData.DamageTypes m_damages;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public bool m_teleportable = true;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_cheated;
        public enum AiTarget { Enemy, FriendHurt, Friends }
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower * (1f + skillFactor);
        public int m_worldLevel;
        public Dictionary<string, string> m_customData = new();
        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality && m_worldLevel == other.m_worldLevel;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() { var c = (ItemData)MemberwiseClone(); c.m_customData = new(m_customData); return c; }
        public bool IsWeapon() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeapon
            or ItemType.TwoHandedWeaponLeft or ItemType.Torch;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.Bow or ItemType.Shield
            or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Hands or ItemType.TwoHandedWeapon
            or ItemType.Torch or ItemType.Shoulder or ItemType.Utility or ItemType.Tool or ItemType.Attach_Atgeir
            or ItemType.TwoHandedWeaponLeft or ItemType.Trinket;
        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Math.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }
}

/// <summary>A grid of items; what the patches need of the game's inventory and nothing more.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_bkg = bkg; m_width = w; m_height = h; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public string GetName() => m_name;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float m_totalWeight;
    /// <summary>
    /// This only raises m_onChanged; the game's Changed also recomputes the total weight first, so
    /// here GetTotalWeight keeps its old value until UpdateTotalWeight is called.
    /// </summary>
    public void Changed(bool isEquipmentChange = false, bool isPositionChange = false) => m_onChanged?.Invoke();
    public void SetHeight(int height) => m_height = height;
    public void UpdateTotalWeight() => m_totalWeight = m_inventory.Sum(i => i.GetWeight());
    public float GetTotalWeight() => m_totalWeight;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int NrOfItems() => m_inventory.Count;

    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_name == name && i.m_quality == quality && i.m_worldLevel == (int)worldLevel && i.m_stack < i.m_shared.m_maxStackSize);
    public int FindFreeStackSpace(string name, float worldLevel) =>
        m_inventory.Where(i => i.m_shared.m_name == name && i.m_worldLevel == (int)worldLevel).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);

    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.All(i => i.m_shared.m_teleportable);
    public bool ItemCheated(Piece.Requirement[] requirements) =>
        m_inventory.Any(i => i.m_cheated && requirements.Any(r => r.m_resItem.m_itemData.m_shared.m_name == i.m_shared.m_name));
    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int space = FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize;
        return space >= stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        while (item.m_stack > 0)
        {
            var stack = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (stack != null)
            {
                int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
                stack.m_stack += moved;
                item.m_stack -= moved;
                continue;
            }
            var cell = FindEmptySlot(true);
            if (cell.x < 0) { Changed(); return false; }
            return AddItem(item, cell);
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        var there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck = false)
    {
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return false;
        var part = item.Clone();
        part.m_stack = amount;
        return AddItem(part, new Vector2i(x, y));
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!fromInventory.ContainsItem(item)) return;
        foreach (var stack in m_inventory.Where(i => i.IsSameType(item)).ToList())
        {
            int move = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (move <= 0) continue;
            stack.m_stack += move;
            item.m_stack -= move;
        }
        if (item.m_stack > 0 && HaveEmptySlot())
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = FindEmptySlot(false);
            m_inventory.Add(item);
        }
        else if (item.m_stack <= 0) fromInventory.m_inventory.Remove(item);
        fromInventory.Changed();
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!fromInventory.ContainsItem(item) || GetItemAt(x, y) != null) return;
        if (amount >= item.m_stack) { fromInventory.m_inventory.Remove(item); item.m_gridPos = new Vector2i(x, y); m_inventory.Add(item); }
        else { var part = item.Clone(); part.m_stack = amount; item.m_stack -= amount; part.m_gridPos = new Vector2i(x, y); m_inventory.Add(part); }
        fromInventory.Changed();
        Changed();
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (var item in fromInventory.GetAllItems().ToList())
        {
            if (AddItem(item, item.m_gridPos) || AddItem(item)) fromInventory.m_inventory.Remove(item);
        }
        fromInventory.Changed();
        Changed();
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab?.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }
}

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new();
    public ZNetView m_nview;
    public string m_name = "";
    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool sound = false) { }
    public bool m_swimming;
    public bool IsSwimming() => m_swimming;
    public bool m_dead;
    public bool IsDead() => m_dead;
    public float m_health = 100f;
    /// <summary>
    /// The total damage comes straight off health here, while the game runs the hit through
    /// resistances, armour and blocking, on the character's owner, before health drops.
    /// </summary>
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
    public float m_maxHealth = 100f, m_staggerDamage;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_health / m_maxHealth;
    public float GetStaggerTreshold() => m_maxHealth * 0.4f;
    public HitData.DamageModifiers m_damageModifiers;
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public SEMan m_seman = new();
    public SEMan GetSEMan() => m_seman;
    /// <summary>
    /// This is always 0, even for players, so anything scaled by skill stays at its lowest:
    /// Mathf.Lerp(2, 3, factor) gives 2 here, while the game's Player returns the skill level over
    /// 100 and gets 2.5 at level 50.
    /// </summary>
    public float GetSkillFactor(Skills.SkillType skill) => 0f;
    public bool m_tamed;
    public int m_level = 1;
    public Collider m_collider;
    public Rigidbody m_body;
    public bool IsTamed() => m_tamed;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public string GetHoverName() => m_name;
    public virtual string GetHoverText() => "";
}

/// <summary>Sight and hearing reach as far as their ranges; a monster goes for the nearest other creature in sight.</summary>
public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public float m_viewRange = 30f, m_hearRange = 20f;
    public DateTime m_spawnTime = new(2026, 1, 1);
    bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
    public TimeSpan GetTimeSinceSpawned() => ZNet.instance.GetTime() - m_spawnTime;
    /// <summary>Players and untamed creatures are each other's enemies.</summary>
    public static bool IsEnemy(Character a, Character b) => a.IsPlayer() != b.IsPlayer() && !a.IsTamed() && !b.IsTamed();
    /// <summary>
    /// This checks distance alone, against the larger of the two ranges; the game's sight also
    /// needs a clear line and the target inside the view angle, and its hearing depends on the
    /// target's noise.
    /// </summary>
    public bool CanSenseTarget(Character target) =>
        Vector3.Distance(transform.position, target.transform.position) <= Math.Max(m_viewRange, m_hearRange);
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;
    public Character m_targetCreature;
    public GameObject GetFollowTarget() => m_follow;
    public bool UpdateAI(float dt)
    {
        // This picks the nearest sensed character whatever its side, players, tamed creatures and
        // fellow monsters alike, while the game's monsters choose only among their enemies.
        m_targetCreature = Character.GetAllCharacters().Where(c => c != m_character && CanSenseTarget(c))
            .OrderBy(c => Vector3.Distance(c.transform.position, transform.position)).FirstOrDefault();
        SetAlerted(m_targetCreature != null);
        return true;
    }
}

/// <summary>Taming time runs down while fed; the hover names the creature.</summary>
public class Tameable : MonoBehaviour
{
    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    public float m_tamingTime = 1800f, m_tamingSpeedMultiplierRange = 60f, m_tamingBoostMultiplier = 2f, m_unsummonDistance;
    public bool m_hungry;
    public bool IsHungry() => m_hungry;
    public void Awake() { }
    /// <summary>Petting a tamed creature; saddles and commands are not modelled.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => IsTamed();
    public void UpdateSummon() { }
    public Sadle m_saddle;
    public bool IsTamed() => m_character.IsTamed();
    public float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    public void DecreaseRemainingTime(float time) => m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Math.Max(0f, GetRemainingTime() - time));
    public string GetHoverText() => m_character.GetHoverName() + "\n[E] Pet";
}

/// <summary>One love point per call; at the required number the creature gets pregnant.</summary>
public class Procreation : MonoBehaviour
{
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public GameObject m_offspring, m_seperatePartner, m_noPartnerOffspring;
    public float m_pregnancyDuration = 60f, m_totalCheckRange = 10f, m_partnerCheckRange = 3f;
    public int m_maxCreatures = 4, m_requiredLovePoints = 4;
    public bool IsPregnant() => m_nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L;
    public int GetLovePoints() => m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints);
    public void MakePregnant() => m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks);
    public void Procreate()
    {
        if (!m_nview.IsOwner() || IsPregnant()) return;
        int love = GetLovePoints() + 1;
        m_nview.GetZDO().Set(ZDOVars.s_lovePoints, love >= m_requiredLovePoints ? 0 : love);
        if (love >= m_requiredLovePoints) MakePregnant();
    }
}

/// <summary>Once older than its grow time, the young is replaced by its adult.</summary>
public class Growup : MonoBehaviour
{
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public float m_growTime = 3000f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public GameObject GetPrefab() => m_grownPrefab;
    public void GrowUpdate()
    {
        if (!m_nview.IsOwner() || m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        var adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        adult.SetTamed(m_inheritTame && GetComponent<Character>().IsTamed());
        m_nview.Destroy();
    }
}

/// <summary>Damage by type. Armour takes its amount off the total, shared out over the types; a
/// modifier scales a type (resistant halves, weak adds half, immune drops it).</summary>
public class HitData
{
    [Flags] public enum DamageType { Damage = 1, Blunt = 2, Slash = 4, Pierce = 8, Chop = 16, Pickaxe = 32, Fire = 64, Frost = 128, Lightning = 256, Poison = 512, Spirit = 1024 }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public DamageTypes Clone() => this;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalBlockableDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalStaggerDamage() => m_blunt + m_slash + m_pierce + m_lightning;
        /// <summary>
        /// Armour comes off as a flat amount spread over the types, so 10 damage against 8 armour
        /// leaves 2. The game subtracts armour only while it is below half the damage, and
        /// otherwise scales the damage to damage² / (4 × armour), so the same hit leaves 3.125
        /// there.
        /// </summary>
        public void ApplyArmor(float ac)
        {
            float total = GetTotalDamage();
            if (total > 0f) Modify(Math.Max(0f, total - ac) / total);
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (var pair in modifiers)
            {
                if ((pair.m_type & DamageType.Blunt) != 0) m_blunt = pair.m_modifier;
                if ((pair.m_type & DamageType.Slash) != 0) m_slash = pair.m_modifier;
                if ((pair.m_type & DamageType.Pierce) != 0) m_pierce = pair.m_modifier;
                if ((pair.m_type & DamageType.Fire) != 0) m_fire = pair.m_modifier;
                if ((pair.m_type & DamageType.Frost) != 0) m_frost = pair.m_modifier;
                if ((pair.m_type & DamageType.Lightning) != 0) m_lightning = pair.m_modifier;
                if ((pair.m_type & DamageType.Poison) != 0) m_poison = pair.m_modifier;
                if ((pair.m_type & DamageType.Spirit) != 0) m_spirit = pair.m_modifier;
            }
        }
    }

    static float Factor(DamageModifier modifier) => modifier switch
    {
        DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f,
        DamageModifier.VeryWeak => 2f, DamageModifier.Immune => 0f, _ => 1f,
    };

    public DamageTypes m_damage = new() { m_damage = 10f };
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= Factor(modifiers.m_blunt); m_damage.m_slash *= Factor(modifiers.m_slash); m_damage.m_pierce *= Factor(modifiers.m_pierce);
        m_damage.m_fire *= Factor(modifiers.m_fire); m_damage.m_frost *= Factor(modifiers.m_frost); m_damage.m_lightning *= Factor(modifiers.m_lightning);
        m_damage.m_poison *= Factor(modifiers.m_poison); m_damage.m_spirit *= Factor(modifiers.m_spirit);
        // This is always Normal, while the game reports the modifier that mattered most, so its
        // damage text can show the hit as resistant, weak or immune.
        significantModifier = DamageModifier.Normal;
    }
    /// <summary>A block takes the blocked amount off the blockable types, shared out over them.</summary>
    public void BlockDamage(float damage)
    {
        float blockable = GetTotalBlockableDamage();
        if (blockable <= 0f) return;
        float keep = Math.Max(0f, blockable - damage) / blockable;
        m_damage.m_blunt *= keep; m_damage.m_slash *= keep; m_damage.m_pierce *= keep; m_damage.m_fire *= keep;
        m_damage.m_frost *= keep; m_damage.m_lightning *= keep; m_damage.m_poison *= keep; m_damage.m_spirit *= keep;
    }
    public Vector3 m_point;
    public Character m_attacker;
    public Character GetAttacker() => m_attacker;
}

/// <summary>An attack with the held weapon: each kind wears the weapon by its drain; a swing hurts its target.</summary>
public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_hitTarget;
    public float m_attackStamina = 10f, m_attackEitr, m_harvestRadius, m_harvestRadiusMaxLevel, m_attackHeight = 1f, m_attackOffset, m_attackRange = 1.5f;
    public bool m_harvest;
    public static int m_harvestRayMask;
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = m_character.transform;
        attackDir = m_character.transform.forward;
    }
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
    public AttackType m_attackType;
    public float m_staggerMultiplier = 1f, m_burstInterval, m_damageMultiplier = 1f, m_damageMultiplierPerMissingHP,
        m_damageMultiplierByTotalHealthMissing, m_lastChainDamageMultiplier = 2f;
    public int m_projectiles = 1, m_projectileBursts = 1, m_attackChainLevels;
    public GameObject m_attackProjectile, m_spawnOnHit, m_spawnOnTrigger;
    public string m_attackAnimation = "swing";
    void Wear() => m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    public void DoMeleeAttack()
    {
        Wear();
        // Every swing deals a default HitData of 10 plain damage whatever the weapon, while the
        // game builds the hit from the weapon's damages, the skill and status effects.
        m_hitTarget?.Damage(new HitData());
    }
    public void ProjectileAttackTriggered() => Wear();
    public void DoAreaAttack() => Wear();
    public void DoNonAttack() => Wear();
}

public class Humanoid : Character
{
    public Inventory m_inventory = new("Inventory", null, 8, 4);
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;
    public float m_perfectBlockStaminaDrain = 0f, m_blockStaminaDrain = 10f;
    public float GetEquipmentBlockStaminaModifier() => 0f;
    /// <summary>The armour of the worn pieces.</summary>
    public float m_bodyArmor;
    public float GetBodyArmor() => m_bodyArmor;
    /// <summary>Wear as the game takes it: the blocker per block, a held item over time.</summary>
    public bool BlockAttack(HitData hit, Character attacker)
    {
        var blocker = GetCurrentBlocker();
        if (blocker == null) return false;
        blocker.m_durability -= blocker.m_shared.m_useDurabilityDrain;
        return true;
    }
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt) => item.m_durability -= item.m_shared.m_durabilityDrain * dt;

    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        // Hands stay empty in water.
        if (IsSwimming() && item.m_shared.m_itemType is not (ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
            or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder or ItemDrop.ItemData.ItemType.Utility)) return false;
        item.m_equipped = true;
        // Only helmet, chest, legs and shoulder fill a slot here; a weapon, shield, utility item
        // or trinket is flagged equipped without setting m_rightItem, m_leftItem, m_utilityItem or
        // m_trinketItem, as the game would.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: m_shoulderItem = item; break;
        }
        return true;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped;

    /// <summary>Called each frame by the game; in water the hand items are put away.</summary>
    public void UpdateEquipment(float dt)
    {
        if (!IsSwimming()) return;
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
    }
    /// <summary>Shows what is worn: each piece by its prefab name's hash, 0 for none.</summary>
    public virtual bool SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        static int Hash(ItemDrop.ItemData item) => item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        // Only the four armour pieces are passed on, while the game also hands the visuals its
        // hand and utility items, among others.
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new();
    public bool m_isLoading;
    public readonly Dictionary<string, string> m_customData = new();
    public readonly List<(MessageHud.MessageType type, string text)> Messages = new();

    public long m_playerID = 1;
    public float GetStamina() => m_stamina;
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) < range));
    public Skills m_skills = new();
    public override bool IsPlayer() => true;
    public bool m_riding;
    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }
    public List<Food> m_foods = new();
    public List<Food> GetFoods() => m_foods;
    public bool m_inCutscene, m_placeMode;
    public bool InCutscene() => m_inCutscene;
    public bool InPlaceMode() => m_placeMode;
    public bool ToggleBlock { get; set; }
    /// <summary>Eats a consumable: its food entry is refilled and one is taken from the stack; anything else is refused.</summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        var food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable || food == null) return false;
        food.m_time = item.m_shared.m_foodBurnTime;
        (inventory ?? m_inventory).RemoveItem(item, 1);
        return true;
    }
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => false;
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_equipped) { UnequipItem(item); if (m_rightItem == item) m_rightItem = null; }
        else if (EquipItem(item) && item.IsWeapon()) { UnequipItem(m_rightItem); m_rightItem = item; }
        return true;
    }
    public override bool SetupVisEquipment(VisEquipment visEq, bool isRagdoll) => base.SetupVisEquipment(visEq, isRagdoll);
    /// <summary>The input of one frame, kept as the character would act on it.</summary>
    public bool m_attack, m_attackHold, m_blocking;
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_attack = attack;
        m_attackHold = attackHold;
        m_blocking = blockHold;
    }
    public bool m_inInterior;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public Ship m_controlledShip;
    public bool InInterior() => m_inInterior;
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public Ship GetControlledShip() => m_controlledShip;
    public bool IsRiding() => m_riding;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    /// <summary>Placing and repairing wear the tool in hand; a hit wears every armour piece worn. A press of
    /// Attack places the chosen piece where its ghost stands.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!m_placeMode || !takeInput) return;
        UpdatePlacementGhost(false);
        if (m_placementGhost != null && ZInput.GetButtonDown("Attack") && m_buildPieces?.GetSelectedPiece() is Piece piece)
            PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        m_rightItem.m_durability -= m_rightItem.m_shared.m_useDurabilityDrain;
    }
    /// <summary>The ghost is a still copy of the chosen piece; it stays where it is put, as nothing aims here.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) UnityEngine.Object.Destroy(m_placementGhost);
        var piece = m_buildPieces?.GetSelectedPiece();
        if (piece == null) return;
        m_placementGhost = UnityEngine.Object.Instantiate(piece.gameObject);
        m_placementGhost.name = piece.gameObject.name;
    }
    public void UpdatePlacementGhost(bool flashGuardStone) { }
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece) => toolItem.m_durability -= toolItem.m_shared.m_useDurabilityDrain;
    public void DamageArmorDurability(HitData hit)
    {
        foreach (var armor in new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Where(a => a != null))
            armor.m_durability -= 1f;
    }
    public CraftingStation m_currentStation;
    public PieceTable m_buildPieces;
    public int m_placeRayMask, m_buildRemoveDebt;
    public float m_deepSnowBuildHeight = 0.1f, m_scrollCurrAmount, m_scrollAmountThreshold = 0.1f, m_placeRotationDegrees = 22.5f;
    public float GetPlaceDurability(ItemDrop.ItemData tool) => tool.m_shared.m_useDurabilityDrain;
    public bool m_noPlacementCost;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool NoCostCheat() => m_noPlacementCost;
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    /// <summary>
    /// The mode is ignored and only item counts are compared; the game also requires the piece's
    /// crafting station in range and treats each mode differently.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) =>
        piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel = 0, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount * multiplier);
    }
    public void ShowPickupMessage(ItemDrop.ItemData item, int amount) => Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount);

    /// <summary>Building: the aimed piece is removed, a piece is placed where asked.</summary>
    public int m_removeRayMask;
    public Transform m_eye;
    public float m_maxPlaceDistance = 8f;
    public Piece m_selectedPiece;
    public GameObject m_placementGhost;
    public bool m_placementGhostValid;
    public ZSyncAnimation m_zanim = new();
    public Piece GetSelectedPiece() => m_selectedPiece;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public float GetBuildStamina() => 10f;
    public void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;
    public bool RemovePiece()
    {
        var eye = GameCamera.instance.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out var hit, 50f, m_removeRayMask)) return false;
        var piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null || !piece.m_canBeRemoved || !piece.CanBeRemoved()) return false;
        piece.GetComponent<WearNTear>().Remove();
        return true;
    }
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool keepItem = false)
    {
        // Here the copy is only placed and given its creator, with no resources taken and no place
        // effects played, while the game's placement takes the piece's resources unless building
        // costs nothing.
        var placed = UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
        placed.name = piece.gameObject.name;
        placed.GetComponent<Piece>().SetCreator(GetPlayerID());
        foreach (var done in placed.GetComponentsInChildren<IPlaced>()) done.OnPlaced();
        return true;
    }

    /// <summary>No season is running: the season's pieces and recipes are known only while one is set.</summary>
    public List<SeasonalItemGroup> m_seasonalItemGroups = new();
    public SeasonalItemGroup m_currentSeason;
    public List<Recipe> m_knownRecipes = new();
    public List<GameObject> m_availablePieces = new();
    public void UpdateCurrentSeason() => m_currentSeason = null;
    public void UpdateKnownRecipesList() => m_knownRecipes = m_currentSeason?.Recipes.ToList() ?? new();
    public void UpdateAvailablePiecesList() => m_availablePieces = m_currentSeason?.Pieces.ToList() ?? new();
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1) =>
        recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);
    /// <summary>What the game takes and raises, applied as asked.</summary>
    public float m_stamina = 100f, m_eitr = 100f, m_maxCarryWeight = 300f;
    public void UseStamina(float v) => m_stamina -= v;
    public void UseEitr(float v) => m_eitr -= v;
    /// <summary>
    /// The value is added straight to the level, so RaiseSkill(Farming, 1) takes a new skill from 0
    /// to 1. The game adds it to the skill's accumulator instead, and the level rises only once
    /// enough has gathered.
    /// </summary>
    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (!m_skills.m_skillData.TryGetValue(skill, out var s)) m_skills.m_skillData[skill] = s = new Skills.Skill { m_info = new Skills.SkillDef { m_skill = skill } };
        s.m_level += value;
    }
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    /// <summary>Called each frame by the host; the game's swim check here only feeds the equipment update.</summary>
    public void Update() { if (IsSwimming()) UpdateEquipment(Time.deltaTime); }
    public string m_playerName = "Stranger";
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    public bool RemoveEquipAction(ItemDrop.ItemData item) => false;
    public static List<Player> GetAllPlayers() => s_players;
    /// <summary>
    /// Messages are stored in Messages and never shown, while the game passes them to its message
    /// display.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool sound = false) => Messages.Add((type, msg));

    public void SetInventorySize(int rows)
    {
        m_inventory.m_height = rows;
        DropInvalidItems();
    }

    public void DropInvalidItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToList())
            if (item.m_gridPos.y >= m_inventory.GetHeight() || item.m_gridPos.x >= m_inventory.GetWidth())
                m_inventory.RemoveItem(item);
    }

    public void AddUniqueKeyValue(string key, string value) => m_customData[key] = value;
    public bool TryGetUniqueKeyValue(string key, out string value) => m_customData.TryGetValue(key, out value);

    public void OnSpawned(bool spawnValkyrie) { }
    public bool m_intro, m_teleporting;
    public float m_hardDeathCooldown = 600f, m_timeSinceDeath = 999999f, m_swimStaminaDrainMinSkill = 5f, m_swimStaminaDrainMaxSkill = 2f;
    public bool InIntro() => m_intro;
    /// <summary>A trip fades out, waits for the game's 8 seconds and arrives at the target.</summary>
    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportTargetPos;
    public Quaternion m_teleportTargetRot = Quaternion.identity;
    public Rigidbody m_body;
    public bool IsTeleportable(bool allowAllItems) => allowAllItems || m_inventory.GetAllItems().All(i => i.m_shared.m_teleportable);
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        (m_teleporting, m_distantTeleport, m_teleportTargetPos, m_teleportTargetRot, m_teleportTimer) = (true, distantTeleport, pos, rot, 0f);
        return true;
    }
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting || (m_teleportTimer += dt) <= 8f || !ZNetScene.instance.IsAreaReady(m_teleportTargetPos)) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }
    public bool IsTeleporting() => m_teleporting;
    /// <summary>Called by the game each frame and on a skill's level-up; nothing of its own here.</summary>
    public void UpdateStats(float dt) { }
    public void OnSkillLevelup(Skills.SkillType skill, float level) { }
    public void OnDeath()
    {
        m_dead = true;
        CreateTombStone();
    }
    /// <summary>On waking, the player follows its inventory's changes, as in the game.</summary>
    void Awake() => m_inventory.m_onChanged += OnInventoryChanged;
    public void OnInventoryChanged() { }
    public void CreateTombStone()
    {
        var go = new GameObject("Player_tombstone");
        var tomb = go.AddComponent<TombStone>();
        tomb.m_owner = GetPlayerID();
        tomb.m_container = go.AddComponent<Container>();
        tomb.m_container.m_inventory = new Inventory("Grave", null, m_inventory.GetWidth(), m_inventory.GetHeight());
        tomb.m_container.m_inventory.MoveAll(m_inventory);
    }
}

public class VisEquipment : MonoBehaviour
{
    public int m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;
    public Transform m_helmet;
    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) => m_shoulderItem = hash;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public Inventory m_inventory;
    public ZNetView m_nview;
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, null, m_width, m_height);
    public bool m_inUse;
    public enum PrivacySetting { Private, Group, Public }
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public long m_creator;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public bool CheckAccess(long playerID) => m_privacy == PrivacySetting.Public || m_creator == playerID;
    public int SavedCount { get; private set; }
    public void Save() => SavedCount++;
    public void Load() { }
    public void CheckForChanges() { }
    /// <summary>The owner's answer to a stack request: when granted, the player's items the chest already holds go in.</summary>
    public void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        var from = Player.m_localPlayer.GetInventory();
        foreach (var item in from.GetAllItems().Where(i => GetInventory().CountItems(i.m_shared.m_name) > 0).ToList())
            GetInventory().MoveItemToThis(from, item);
    }
        public void RPC_TakeAllResponse(long uid, bool granted)
    {
        if (granted && Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().MoveAll(GetInventory());
    }
}

public class TombStone : MonoBehaviour
{
    public Container m_container;
    public long m_owner;
    public bool IsOwner() => Player.m_localPlayer != null && m_owner == Player.m_localPlayer.GetPlayerID();
    public bool EasyFitInInventory(Player player)
    {
        int free = player.GetInventory().GetEmptySlots();
        return m_container.GetInventory().NrOfItems() <= free;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public SkillsDialog m_skillsDialog;
    public TextsDialog m_textsDialog;
    public GameObject m_trophiesPanel;
    public RectTransform m_achievementsPanel;
    public UIGroupHandler[] m_uiGroups = Array.Empty<UIGroupHandler>();
    public SplitDialog m_splitDialog;
    public void SetActiveGroup(UIGroupHandler group, bool gamepad) { }
    public void OnCloseAchievements() => m_achievementsPanel?.gameObject.SetActive(false);
    public void OnOpenSkills() => m_skillsDialog?.gameObject.SetActive(true);
    public void OnOpenTexts() => m_textsDialog?.gameObject.SetActive(true);
    public void OnOpenTrophies() => m_trophiesPanel?.SetActive(true);
    public void OnOpenAchievements() => m_achievementsPanel?.gameObject.SetActive(true);
    public void UpdateCraftingPanel(bool focusView = false) => UpdateRecipeList(new List<Recipe>(m_availableRecipes));
    public InventoryGrid m_containerGrid;
    public TMPro.TMP_Text m_containerName;
    public Container m_currentContainer;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount;
    public Button m_stackAllButton;
    public Button m_takeAllButton;
    public RectTransform m_player_rect;
    bool _visible;

    public static bool IsVisible() => instance != null && instance._visible;
    public void Show(Container container, int activeGroup = 1) { _visible = true; m_currentContainer = container; }
    public void Hide() => _visible = false;
    /// <summary>Called by the host each frame.</summary>
    public void Update() { }
    public bool IsContainerOpen() => m_currentContainer != null;

    public void SetInventorySize(int rows)
    {
        if (m_playerGrid != null) m_playerGrid.m_height = rows;
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        m_dragGo = item == null ? null : m_dragGo ?? new GameObject("drag");
    }

    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        // The modifier is ignored, and the whole dragged item always goes to pos, while the game
        // splits, quick-moves or drops depending on the modifier.
        if (m_dragItem == null) return;
        var target = grid.GetInventory();
        if (m_dragInventory != target) m_dragInventory.RemoveItem(m_dragItem);
        else target.m_inventory.Remove(m_dragItem);
        target.AddItem(m_dragItem, pos);
        SetupDragItem(null, null, 1);
    }

    /// <summary>The crafting side: the selected recipe, and the craft running on its timer (-1 when idle).</summary>
    public class RecipeDataPair { public Recipe Recipe; public ItemDrop.ItemData ItemData; }
    public RecipeDataPair m_selectedRecipe = new();
    public int m_selectedVariant, m_craftVariant, m_multiCraftAmount = 1;
    public float m_craftTimer = -1f, m_craftDuration = 2f, m_recipeListBaseSize;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public EffectList m_craftItemEffects = new();
    public Button m_craftButton;
    public RectTransform m_craftProgressPanel, m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public List<Recipe> m_availableRecipes = new(), m_recipeList = new();
    public void Awake() { }
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f || (m_craftTimer += dt) < m_craftDuration) return;
        m_craftTimer = -1f;
        int quality = m_craftUpgradeItem == null ? 1 : m_craftUpgradeItem.m_quality + 1;
        int times = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality, times)) return;
        foreach (var need in m_craftRecipe.m_resources)
            player.GetInventory().RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, need.m_amount * times);
        if (m_craftUpgradeItem != null) { m_craftUpgradeItem.m_quality = quality; return; }
        var made = m_craftRecipe.m_item.m_itemData.Clone();
        made.m_stack = m_craftRecipe.m_amount * times;
        player.GetInventory().AddItem(made);
    }
    public void OnCraftCancelPressed() => m_craftTimer = -1f;
    public GameObject m_recipeElementPrefab;
    public float m_craftBonusChance = 0.1f, m_craftDurationSkillMaxDecrease = 0.5f;
    /// <summary>The repair button mends one worn item while the player stands at a station.</summary>
    public bool HaveRepairableItems() => Player.m_localPlayer?.GetCurrentCraftingStation() != null && Player.m_localPlayer.GetInventory().GetAllItems().Any(Worn);
    static bool Worn(ItemDrop.ItemData item) => item.m_shared.m_useDurability && item.m_durability < item.m_shared.m_maxDurability;
    public void RepairOneItem()
    {
        if (!HaveRepairableItems()) return;
        var item = Player.m_localPlayer.GetInventory().GetAllItems().First(Worn);
        item.m_durability = item.m_shared.m_maxDurability;
    }
    public void UpdateRecipeList(List<Recipe> recipes) => m_recipeList = recipes;

    public void OnTakeAll()
    {
        if (m_currentContainer != null && Player.m_localPlayer != null)
            m_currentContainer.RPC_TakeAllResponse(0L, true);
    }
}

public class EffectList
{
    public int m_created;
    /// <summary>
    /// This only counts calls, while the game instantiates each effect prefab of the list at the
    /// position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        m_created++;
        return Array.Empty<GameObject>();
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation;
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class CraftingStation : MonoBehaviour
{
    public EffectList m_craftItemEffects = new();
    public bool m_upgrader, m_usable = true;
    public string m_name = "";
    public float m_rangeBuild = 20f;
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
    /// <summary>
    /// This returns the flag alone, while the game also checks the station's needs, such as a roof
    /// or a nearby fire, and can show the reason it is unusable.
    /// </summary>
    public bool CheckUsable(Player player, bool showMessage) => m_usable;
}

public enum GlobalKeys { NoWorkbench, NoBuildCost, DeathSkillsReset, NoPortals, NoBossPortals, TempNoMapAndPortals }

public class ZoneSystem : MonoBehaviour
{
    /// <summary>The world is cut into zones of 64 metres.</summary>
    public static Vector2s GetZone(Vector3 point) => new(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static ZoneSystem instance;
    public HashSet<GlobalKeys> m_globalKeys = new();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public Dictionary<GlobalKeys, float> m_globalKeyValues = new();
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeyValues.TryGetValue(key, out value);
    /// <summary>
    /// This is always true, while the game reports whether the zone has finished loading.
    /// </summary>
    public bool IsZoneLoaded(Vector2s zone) => true;
    public int m_blockRayMask;
    public float m_waterLevel = 30f;
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        // Here the generator's ground height is returned and the call always succeeds, while the
        // game casts a ray down against solid objects, so its height can land on rocks or
        // buildings and the call can fail when nothing is hit.
        height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return true;
    }
}

public class BuildUi : MonoBehaviour
{
    public TMPro.TMP_InputField m_searchField;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Inventory m_inventory;
    public int m_width = 8, m_height = 4;
    public float m_elementSpace = 70f;
    public Vector2i m_selected;
    public List<InventoryElement> m_elements = new();
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        // Here only missing cells are added, never removed or redrawn, while the game rebuilds its
        // cells when the inventory size changes and shows each item's icon, stack and durability.
        int count = m_inventory.GetWidth() * m_inventory.GetHeight();
        while (m_elements.Count < count)
        {
            int i = m_elements.Count;
            var go = new GameObject("Element", typeof(RectTransform));
            go.transform.SetParent(m_gridRoot != null ? m_gridRoot : transform);
            var element = go.AddComponent<InventoryElement>();
            element.m_pos = new Vector2i(i % m_inventory.GetWidth(), i / m_inventory.GetWidth());
            m_elements.Add(element);
        }
    }

    public void UpdateGamepad() { }

    public InventoryElement GetElement(int x, int y, int width) => m_elements.FirstOrDefault(e => e.m_pos.x == x && e.m_pos.y == y);
    /// <summary>The game's left click on a cell; here it only hands the cell to the inventory screen.</summary>
    public void OnLeftDown(UIInputHandler clickHandler)
    {
        var element = clickHandler.GetComponent<InventoryElement>();
        if (element != null) InventoryGui.instance?.OnSelectedItem(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, Modifier.Select);
    }
    public Vector2i GetButtonPos(GameObject go)
    {
        var element = go.GetComponent<InventoryElement>();
        return element != null ? element.m_pos : new Vector2i(-1, -1);
    }
    public InventoryElement m_hovered;
    public InventoryElement GetHoveredElement() => m_hovered;
    public InventoryElement GetGamepadSelectedElement() => GetElement(m_selected.x, m_selected.y, m_width);
}

public class UIInputHandler : MonoBehaviour { }

public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Vector2i Position => m_pos;
    public GameObject m_go => gameObject;
    public Image m_icon;
    public TMPro.TMP_Text m_amount;
    public TMPro.TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public bool m_used;
}

public class UITooltip : MonoBehaviour
{
    /// <summary>The shown tooltip and whose it is; hovering shows this one's text in it.</summary>
    public static GameObject m_tooltip;
    public static UITooltip m_current;
    public void OnHoverStart(GameObject go)
    {
        m_current = this;
        if (m_tooltip == null && m_tooltipPrefab != null) m_tooltip = Instantiate(m_tooltipPrefab);
        var text = m_tooltip != null ? Utils.FindChild(m_tooltip.transform, "Text") : null;
        if (text != null) text.GetComponent<TMPro.TMP_Text>().text = m_text;
    }
    public void LateUpdate() { }
    public GameObject m_tooltipPrefab;
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;
    public void Set(string topic, string text, RectTransform anchor, Vector2 fixedPosition = default) { Set(topic, text); m_anchor = anchor; m_fixedPosition = fixedPosition; }
    public string m_topic = "";
    public string m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_defaultElement;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new();
    public bool m_isOwner = true;
    /// <summary>Each new instance gets its own ZDO.</summary>
    internal override Component CloneFor(GameObject owner)
    {
        var copy = (ZNetView)base.CloneFor(owner);
        copy.m_zdo = new ZDO();
        return copy;
    }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_isOwner;
    public void ClaimOwnership()
    {
        m_isOwner = true;
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
    public void Destroy() => UnityEngine.Object.Destroy(gameObject);
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;
    public ZDO GetZDO() => m_zdo;
    public readonly List<(string method, object[] args)> SentRPCs = new();
    /// <summary>Sent calls are kept; one this view registered is also run, as its owner's game would.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        SentRPCs.Add((method, parameters));
        if (m_functions.TryGetValue(method, out var function)) function(ZNet.GetUID());
    }
    readonly Dictionary<string, Action<long>> m_functions = new();
    public void Register(string name, Action<long> f) => m_functions[name] = f;
}

public class ZDO
{
    static uint s_lastID;
    public ZDOID m_uid = new() { UserID = 1, ID = ++s_lastID };
    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out var v) ? (bool)v : defaultValue;
    /// <summary>
    /// Here all value types share one dictionary, so reading a key with a getter of a type other
    /// than the one it was set with throws InvalidCastException; the game keeps each type apart and
    /// returns the default.
    /// </summary>
    readonly Dictionary<int, object> _values = new();
    public float GetFloat(int hash, float defaultValue = 0f) => _values.TryGetValue(hash, out var v) ? (float)v : defaultValue;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(int hash, bool value) => _values[hash] = value;
    public int GetInt(int hash, int defaultValue = 0) => _values.TryGetValue(hash, out var v) ? (int)v : defaultValue;
    public void Set(int hash, int value) => _values[hash] = value;
    public string GetString(int hash, string defaultValue = "") => _values.TryGetValue(hash, out var v) ? (string)v : defaultValue;
    public void Set(int hash, string value) => _values[hash] = value;
    public long GetLong(int hash, long defaultValue = 0) => _values.TryGetValue(hash, out var v) ? (long)v : defaultValue;
    public void Set(int hash, long value) => _values[hash] = value;
    public bool GetBool(string name, bool defaultValue = false) => _values.TryGetValue(name.GetStableHashCode(), out var v) ? (bool)v : defaultValue;
    public void Set(string name, bool value) => _values[name.GetStableHashCode()] = value;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => _values.TryGetValue(name.GetStableHashCode(), out var v) ? (Vector3)v : defaultValue;
    public void Set(string name, Vector3 value) => _values[name.GetStableHashCode()] = value;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(string name, string value) => _values[name.GetStableHashCode()] = value;
    public long m_owner = ZDOMan.s_sessionID;
    public long GetOwner() => m_owner;
    public int m_prefab;
    public int GetPrefab() => m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void SetOwner(long uid) => m_owner = uid;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public bool IsValid() => true;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var id) ? id : ZDOID.None;
}

/// <summary>A connection's keep-alive: a ping goes out each interval, and its answer resets the time since the last one.</summary>
public class ZRpc
{
    public float m_pingTimer, m_timeSinceLastPing, m_pingInterval = 1f;
    public void UpdatePing(float dt)
    {
        m_timeSinceLastPing += dt;
        m_pingTimer += dt;
        // This only restarts the timer, while the game also sends a ping to the peer each time the
        // interval passes.
        if (m_pingTimer > m_pingInterval) m_pingTimer = 0f;
    }
    public void ReceivePing(ZPackage package) => m_timeSinceLastPing = 0f;
}

public class ZPackage { }

public interface ISocket
{
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
}

/// <summary>A socket that reports the quality it was given.</summary>
public class ZPlainSocket : ISocket
{
    public float m_localQuality = 1f, m_remoteQuality = 1f;
    public int m_ping;
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec) =>
        (localQuality, remoteQuality, ping, outByteSec, inByteSec) = (m_localQuality, m_remoteQuality, m_ping, 0f, 0f);
}

public class ZNetPeer
{
    public ISocket m_socket = new ZPlainSocket();
    public ZRpc m_rpc = new();
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

/// <summary>The world's objects: those of loaded views and those kept for unloaded places.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1;
    public static long GetSessionID() => s_sessionID;
    public readonly List<ZDO> m_unloaded = new();
    IEnumerable<ZDO> All() => UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Select(v => v.GetZDO()).Concat(m_unloaded);
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : All().FirstOrDefault(z => z.m_uid.Equals(id));
    public List<ZDO> GetPortalList() => All().Where(z => Game.instance.PortalPrefabHash.Contains(z.GetPrefab())).ToList();
    /// <summary>
    /// Here distantSectorObjects is left untouched and out-of-area settings are ignored, while the
    /// game fills both lists.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects) =>
        sectorObjects.AddRange(All().Where(z => Math.Abs(ZoneSystem.GetZone(z.GetPosition()).x - sector.x) <= distance.m_area && Math.Abs(ZoneSystem.GetZone(z.GetPosition()).y - sector.y) <= distance.m_area));
    public void HandleDestroyedZDO(ZDOID uid) => m_unloaded.RemoveAll(z => z.m_uid.Equals(uid));
}

public struct SimulationDistance
{
    public int m_area;
    public SimulationDistance(int area, int distantArea, bool includeOutOfArea) => m_area = area;
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public class RandEventSystem
{
    public static RandEventSystem instance = new();
    public object m_bossEvent;
    public object GetBossEvent() => m_bossEvent;
}

/// <summary>The ground is flat at height 0.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance = new();
    public float GetHeight(float wx, float wy) => 0f;
}

/// <summary>A portal: its connection names the other portal, whose exit the trip goes to.</summary>
public class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public void Awake() { }
    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag, "");
    public bool HaveTarget() => !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
    public string GetHoverText() => "Portal";
    public bool Interact(Humanoid human, bool hold, bool alt) => false;
    public void Teleport(Player player)
    {
        var target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        if (target == null || !player.IsTeleportable(m_allowAllItems)) return;
        var rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected }
    public static ConnectionStatus s_connectionStatus = ConnectionStatus.Connected;
    public static ConnectionStatus GetConnectionStatus() => s_connectionStatus;
    public bool m_isServer, m_badConnection;
    public List<ZNetPeer> m_peers = new();
    public bool IsServer() => m_isServer;
    public int GetNrOfPlayers() => Player.s_players.Count;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();
    public bool HasBadConnection() => m_badConnection;
    public static ZNet instance;
    public static long s_uid = 1;
    public static long GetUID() => s_uid;
    public DateTime m_time = new(2026, 1, 1);
    public DateTime GetTime() => m_time;
}

public class Ship : MonoBehaviour
{
    public bool m_hasPlayers;
    public bool CanBeRemoved() => !m_hasPlayers;
    public enum Speed { Stop, Back, Slow, Half, Full }
    public Speed m_speed;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Vector3 m_sailForce;
    public float m_backwardForce = 1f, m_rudderValue, m_waterLevelOffset, m_disableLevel = 0.5f;
    public List<Player> m_players = new();
    /// <summary>The game's physics step; here it applies no force of its own.</summary>
    public void CustomFixedUpdate(float fixedDeltaTime) { }
}

public class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    public string GetHoverText() => "$piece_ship_helm";
}

public class WaterVolume { }

public static class Floating
{
    /// <summary>A flat sea at the game's water height.</summary>
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => 30f;
}

/// <summary>A square of ground of one biome, tilled or not, as wide as m_width around its transform.</summary>
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public float m_width = 64f, m_vegetation = 1f, m_snow;
    public Biome m_biome = Biome.Meadows;
    public bool m_cultivated;
    public static Heightmap FindHeightmap(Vector3 point) => FindObjectsByType<Heightmap>(FindObjectsSortMode.None).FirstOrDefault(h =>
        Math.Abs(point.x - h.transform.position.x) <= h.m_width / 2f && Math.Abs(point.z - h.transform.position.z) <= h.m_width / 2f);
    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.m_biome ?? Biome.None;
    /// <summary>
    /// The point is ignored here, and IsCultivated below ignores it too; the game reads the biome
    /// and the cultivation at the given point, and both can vary across one heightmap.
    /// </summary>
    public Biome GetBiome(Vector3 point) => m_biome;
    public bool IsCultivated(Vector3 point) => m_cultivated;
    public float GetVegetationMask(Vector3 point) => m_vegetation;
    public float GetCultivationMask(Vector3 point) => m_snow;
}

/// <summary>Shields what lies within its radius.</summary>
public class ShieldGenerator : MonoBehaviour
{
    public float m_radius = 10f;
    public static bool IsInsideShield(Vector3 point) => FindObjectsByType<ShieldGenerator>(FindObjectsSortMode.None).Any(s => Vector3.Distance(s.transform.position, point) < s.m_radius);
}

/// <summary>A place of the world; one marked no-build refuses building within its radius.</summary>
public class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        FindObjectsByType<Location>(FindObjectsSortMode.None).Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) < l.m_exteriorRadius);
}

public class EnvSetup
{
    public string m_name = "";
}

public class EnvEntry
{
    public string m_environment = "";
    public EnvSetup m_env;
    public float m_weight = 1f;
    public bool m_ashlandsOverride, m_deepnorthOverride;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay, m_debugWind;
    public float m_debugTime, m_debugWindAngle, m_debugWindIntensity = 1f;
    public long m_dayLengthSec = 1200;
    public List<EnvSetup> m_environments = new();
    public string m_environmentOverride = "";
    /// <summary>Called by the host each physics step; the sky is not drawn here.</summary>
    public void FixedUpdate() { }
    /// <summary>The clock-to-day map, left even here.</summary>
    public float RescaleDayFraction(float fraction) => fraction;
    public double GetMorningStartSec(int day) => day * (double)m_dayLengthSec + m_dayLengthSec * 0.15;
    public string GetEnvironmentOverride() => m_environmentOverride;
    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    /// <summary>The game draws by weight; this stand-in takes the heaviest entry, so a pick is repeatable.</summary>
    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments) =>
        environments.OrderByDescending(e => e.m_weight).Select(e => e.m_env).FirstOrDefault();
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Hud : MonoBehaviour
{
    public static bool s_pieceSelection;
    public static bool InRadial() => false;
    public int m_staminaFlashes;
    public void StaminaBarEmptyFlash() => m_staminaFlashes++;
    public static Hud instance;
    public BuildUi m_buildUi;
    public RectTransform m_statusEffectListRoot, m_staminaBar2Root, m_eitrBarRoot, m_adrenalineBarRoot;
    public GameObject m_rootObject, m_shipHudRoot, m_buildHud;
    public TMPro.TMP_Text m_hoverName;
    /// <summary>Called each frame by the game; nothing of its own is drawn here.</summary>
    public void Update() { }
    public static bool IsPieceSelectionVisible() => s_pieceSelection;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_randomSkillFactor = "RandomSkillFactor".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i + 1 < str.Length) h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

/// <summary>Word table: "$key" tokens in a text are replaced by the words added for them.</summary>
public class Localization
{
    public class Cache
    {
        readonly Dictionary<string, string> _entries = new();
        public bool TryGet(string key, out string value) => _entries.TryGetValue(key, out value);
        public void Put(string key, string value) => _entries[key] = value;
        public void EvictAll() => _entries.Clear();
    }

    static Localization _instance;
    public static Localization instance => _instance ??= new Localization();
    public readonly Dictionary<string, string> m_translations = new();
    public readonly Cache m_cache = new();
    string _language = "English";

    public string GetSelectedLanguage() => _language;

    /// <summary>
    /// Here the name is recorded and the cache cleared, but no words load, so m_translations keeps
    /// only what AddWord put in; the game loads that language's word table here.
    /// </summary>
    public bool SetupLanguage(string language)
    {
        _language = language;
        m_cache.EvictAll();
        return true;
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        if (m_cache.TryGet(text, out var done)) return done;
        string result = System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
        m_cache.Put(text, result);
        return result;
    }

    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("$" + (i + 1), Localize(words[i])).Replace("{" + i + "}", Localize(words[i]));
        return result;
    }

    public void Localize(Transform root)
    {
        foreach (var text in root.GetComponentsInChildren<TMPro.TMP_Text>(true))
            text.text = Localize(text.text);
    }
}

public enum PlayerStatType
{
    Deaths, Builds, EnemyKills, PlayerKills, BossKills, Days, LongestLife, TimeInBase, TimeOutOfBase,
    ItemsPlanted, ItemsPlantedSkill, PortalsUsed, Teleports, Cheats,
}

public class PlayerProfile
{
    public static bool s_bypassCheatChecks;
    public bool m_usedCheats;
    public int m_saves;
    /// <summary>
    /// This only counts calls, while the game writes the profile file here.
    /// </summary>
    public bool Save()
    {
        m_saves++;
        return true;
    }

    public class PlayerStats
    {
        public Dictionary<string, float>[] m_enemyStats = { new(), new() };
        public Dictionary<PlayerStatType, float> m_stats = Enum.GetValues<PlayerStatType>().ToDictionary(t => t, _ => 0f);
        public float this[PlayerStatType type] { get => m_stats[type]; set => m_stats[type] = value; }
    }

    public PlayerStats[] m_playerStats = { new(), new() };
    public string m_playerName = "Player";
    public long m_playerID = 1;

    public Dictionary<string, float> m_builds = new();
    public void IncrementStatBuildPiecePlaced(string name, float amount, bool cheated) => m_builds[name] = m_builds.GetValueOrDefault(name) + amount;
    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public class Switch : MonoBehaviour { }

public interface IProjectile { }

public class Projectile : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public bool m_blockable = true, m_onlySpawnedProjectilesDealDamage, m_projectilesInheritHitData, m_divideDamageBetweenProjectiles, m_oneOfEachRandomSpawn;
    public GameObject m_spawnOnHit;
    public int m_spawnCount = 1, m_randomSpawnOnHitCount = 1;
    public List<GameObject> m_randomSpawnOnHit = new();
}

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public bool m_useAttackSettings = true, m_blockable = true;
    public HitData.DamageTypes GetDamage(int itemQuality) => m_damage;
}

/// <summary>The name tags over creatures; the game updates them each frame.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TMPro.TextMeshProUGUI m_name;
        public bool m_isMount;
    }
    public readonly Dictionary<Character, HudData> m_huds = new();
    public void UpdateHuds(Player player, Sadle sadle, float dt) { }
}

public class Sadle : MonoBehaviour
{
    public Player m_user;
    public bool HaveValidUser() => m_user != null;
    public bool IsLocalUser() => m_user != null && m_user == Player.m_localPlayer;
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }
    public static DamageText instance;
    public readonly List<(TextType type, Vector3 pos)> m_shown = new();
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => m_shown.Add((type, pos));
}

/// <summary>Gives its item when picked; one that respawns is picked until its time has passed and its
/// spawn check, if any, allows it.</summary>
public class Pickable : MonoBehaviour
{
    public float m_maxLevelBonusChance = 0.25f;
    public delegate bool SpawnCheck(Pickable p);
    public SpawnCheck m_spawnCheck;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public bool m_harvestable;
    ZNetView m_nview;
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_respawnTimeMinutes > 0f) InvokeRepeating(nameof(UpdateRespawn), 1f, 1f);
    }
    public bool GetPicked() => m_nview.GetZDO().GetBool(ZDOVars.s_picked);
    public void SetPicked(bool picked)
    {
        m_nview.GetZDO().Set(ZDOVars.s_picked, picked);
        if (picked) m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
    }
    public bool CanBePicked() => !GetPicked();
    void UpdateRespawn()
    {
        long picked = m_nview.GetZDO().GetLong(ZDOVars.s_pickedTime);
        if (GetPicked() && (ZNet.instance.GetTime() - new DateTime(picked)).TotalMinutes >= m_respawnTimeMinutes &&
            (m_spawnCheck == null || m_spawnCheck(this)))
            SetPicked(false);
    }
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (!CanBePicked()) return false;
        // The pick runs right here and does nothing unless this game owns the view (m_isOwner),
        // while the game sends RPC_Pick to the owner so any player can pick.
        RPC_Pick(ZNet.GetUID());
        return true;
    }
    /// <summary>The owner drops the item and marks it picked.</summary>
    public void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || GetPicked()) return;
        ItemDrop.DropItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData, m_amount, transform.position, Quaternion.identity);
        SetPicked(true);
    }
    public string GetHoverText() => GetPicked() ? "" : Localization.instance.Localize(name);
}

/// <summary>How a planted piece fares where it stands.</summary>
public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, NoAttachPiece, TooWet, TooHot, TooCold }
    public float m_growTime = 10f, m_growTimeMax = 2000f, m_growRadius = 1f, m_attachDistance;
    public Status m_status;
    public Status GetStatus() => m_status;
}

/// <summary>A tree: hits wear it down; the grow call only plays its growing.</summary>
public class TreeBase : MonoBehaviour
{
    public EffectList m_hitEffect = new();
    public float m_health = 100f;
    public int m_grown;
    void Awake() { }
    public void Grow() => m_grown++;
    public void Damage(HitData hit) => m_health -= hit.GetTotalDamage();
}

/// <summary>What a tool builds; the piece at m_selected is the one chosen.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public Skills.SkillType m_skill;
    public int m_selected;
    public Piece GetSelectedPiece() => m_selected < m_pieces.Count ? m_pieces[m_selected]?.GetComponent<Piece>() : null;
}

/// <summary>A name shown when looked at.</summary>
public class HoverText : MonoBehaviour
{
    public string m_text = "";
    public string GetHoverText() => Localization.instance.Localize(m_text);
}

public interface IPlaced
{
    void OnPlaced();
}

public class FishingFloat : MonoBehaviour
{
    public float m_hookedStaminaPerSec = 1f, m_hookedStaminaPerSecMaxSkill = 0.2f;
}

public class SeasonalItemGroup : ScriptableObject
{
    public List<GameObject> Pieces = new();
    public List<Recipe> Recipes = new();
}

public class ZSyncAnimation
{
    public readonly List<string> m_triggers = new();
    public void SetTrigger(string name) => m_triggers.Add(name);
}

/// <summary>A cart: used plainly it is attached to the user, or let go.</summary>
public class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new();
    public ZNetView m_nview;
    public Container m_container;
    public Rigidbody m_body;
    public Rigidbody[] m_bodies = Array.Empty<Rigidbody>();
    public bool m_attached, m_inUse;
    public bool IsAttached() => m_attached;
    void Awake() => m_instances.Add(this);
    void OnDestroy() => m_instances.Remove(this);
    public Character m_attachedTo;
    public bool IsAttached(Character character) => m_attached && m_attachedTo == character;
    public bool InUse() => m_inUse;
    public string GetHoverName() => "Cart";
    public string GetHoverText() => "Cart";
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        m_attached = !m_attached;
        return true;
    }
}

public interface IRemoved
{
    void OnRemoved();
}

public class Feast : MonoBehaviour
{
    public float m_stackPercentage = 1f;
    public float GetStackPercentige() => m_stackPercentage;
}

public static class ShaderProps
{
    public static readonly int _Color = "_Color".GetStableHashCode();
    public static readonly int _EmissionColor = "_EmissionColor".GetStableHashCode();
}

/// <summary>Keeps the colours set on each object; nothing is drawn.</summary>
public class MaterialMan
{
    public static MaterialMan instance = new();
    public readonly Dictionary<(GameObject, int), Color> m_values = new();
    public void SetValue(GameObject go, int nameID, Color value) => m_values[(go, nameID)] = value;
    public readonly Dictionary<(GameObject, int), float> m_floats = new();
    public void SetValue(GameObject go, int nameID, float value, bool forceOverride) => m_floats[(go, nameID)] = value;
    public void ResetValue(GameObject go, int nameID)
    {
        m_values.Remove((go, nameID));
        m_floats.Remove((go, nameID));
    }
}

public class PrivateArea : MonoBehaviour
{
    /// <summary>
    /// This always allows, while the game refuses points covered by another player's active ward
    /// and can flash that ward.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class Fireplace : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public bool m_infiniteFuel;
    public float m_secPerFuel = 3f;
    public float m_maxFuel = 10f;

    /// <summary>The game's own use: one fuel from the inventory, sent to the fire's owner.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (user.GetInventory().CountItems(fuel) == 0) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    public string GetHoverText() => "Fire";

    public void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_infiniteFuel) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Math.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - Time.deltaTime / m_secPerFuel));
    }
}

public class CookingStation : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public bool m_useFuel;
    public float m_secPerFuel = 5000f;
    public List<ItemConversion> m_conversion = new();
    [Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; public float m_cookTime = 10f; }
    public int m_maxFuel = 10;
    public Transform[] m_slots = new Transform[4];
    public float m_fuel;
    public bool m_doneItem;
    public float GetFuel() => m_fuel;
    public bool HaveDoneItem() => m_doneItem;
    public bool IsItemAllowed(ItemDrop.ItemData item) => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) => inventory.GetAllItems().FirstOrDefault(IsItemAllowed);
    /// <summary>The game's own adds: one fuel or one food into the first empty slot.</summary>
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() >= m_maxFuel || user.GetInventory().CountItems(fuel) == 0) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    public bool OnAddFoodSwitch(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= FindCookableItem(user.GetInventory());
        int slot;
        for (slot = 0; slot < m_slots.Length && m_nview.GetZDO().GetString("slot" + slot) != ""; slot++) { }
        if (item == null || slot == m_slots.Length) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }
    public string OnHoverFuelSwitch() => "Fuel";
    public string GetHoverText() => "Cooking station";

    public void UpdateFuel(float dt)
    {
        if (!m_useFuel || m_nview == null || !m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_fuel, Math.Max(0f, zdo.GetFloat(ZDOVars.s_fuel) - dt / m_secPerFuel));
    }
}

public class Smelter : MonoBehaviour
{
    public ZNetView m_nview;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 3;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new();
    [Serializable] public class ItemConversion { public ItemDrop m_from; public ItemDrop m_to; }
    public void Awake() { }
    public float m_addedOreTime, m_addOreAnimationDuration, m_fuel;
    public int m_queueSize;
    public int GetQueueSize() => m_queueSize;
    public float GetFuel() => m_fuel;
    public void SetAnimation(bool active) { }
    public bool IsItemAllowed(string itemName) => m_conversion.Any(c => c.m_from.gameObject.name == itemName);
    public ItemDrop.ItemData FindCookableItem(Inventory inventory) =>
        inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));
    /// <summary>The game's own adds: one ore or one fuel from the inventory.</summary>
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        item ??= FindCookableItem(user.GetInventory());
        if (item == null || GetQueueSize() >= m_maxOre) return false;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
        return true;
    }
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() >= m_maxFuel || user.GetInventory().CountItems(fuel) == 0) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
    public string OnHoverAddOre() => "Add ore";
    public string OnHoverAddFuel() => "Add fuel";
}

public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_rainTimer;
    public float m_health = 100f, m_healthMax = 100f;
    public bool m_underWater;
    /// <summary>Support comes from the fields; a piece rests on another at that one's position.</summary>
    public bool m_supports = true, m_forceCorrectCOMCalculation;
    public float m_support = 100f, m_maxSupport = 100f, m_minSupport = 10f, m_horizontalLoss = 0.1f, m_verticalLoss = 0.1f;
    public void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss) =>
        (maxSupport, minSupport, horizontalLoss, verticalLoss) = (m_maxSupport, m_minSupport, m_horizontalLoss, m_verticalLoss);
    public Vector3 GetCOM() => transform.position;
    public float GetSupport() => m_support;
    public static Vector3 FindSupportPoint(Vector3 com, WearNTear wnt, Collider otherCollider) => wnt.transform.position;
    public void Damage(HitData hit) => ApplyDamage(hit.GetTotalDamage(), hit);
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        m_health -= damage;
        return true;
    }
    public bool Repair()
    {
        if (m_health >= m_healthMax) return false;
        m_health = m_healthMax;
        return true;
    }
    public void Remove(bool blockDrop = false)
    {
        if (!blockDrop) GetComponent<Piece>()?.DropResources();
        Destroy(gameObject);
    }
    public bool IsUnderWater() => m_underWater;

    public void UpdateWear(float time)
    {
        if (m_rainTimer > 0f && !IsUnderWater()) m_health -= 5f;
    }
}

public class Fermenter : MonoBehaviour
{
    public enum Status { Empty, Fermenting, Exposed, Ready }

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public ZNetView m_nview;
    public float m_fermentationDuration = 2400f;
    public bool m_hasRoof = true;
    public bool m_exposed;
    public List<ItemConversion> m_conversion = new();
    public int m_content = -1;
    public double m_fermentationTime;

    void Awake() { }
    public int GetContent() => m_content + 1;
    public ItemConversion GetItemConversion(int item) => item > 0 && item <= m_conversion.Count ? m_conversion[item - 1] : null;
    public double GetFermentationTime() => m_fermentationTime;
    public Status GetStatus() => m_content < 0 ? Status.Empty : m_fermentationTime >= m_fermentationDuration ? Status.Ready : Status.Fermenting;
    public string GetHoverText() => m_content < 0 ? "Fermenter (empty)" : "Fermenter";
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
        public bool m_default;
        public UnityEngine.Events.UnityEvent m_onClick;
    }

    public List<Tab> m_tabs = new();
}

public class Settings : MonoBehaviour
{
    public static Settings instance;
    public Button m_backButton;
    public Button m_okButton;

    /// <summary>The game sets up its tabs when the window opens; the patch adds the mod's tab here.</summary>
    public void InitializeTabs()
    {
        // OK and Back reach every tab's page, ours included once the patch adds it.
        m_okButton?.onClick.RemoveListener(OnOk);
        m_okButton?.onClick.AddListener(OnOk);
        m_backButton?.onClick.RemoveListener(OnBack);
        m_backButton?.onClick.AddListener(OnBack);
        foreach (var tab in Tabs()) tab.Initialize();
    }
    IEnumerable<Valheim.SettingsGui.ISettingsTab> Tabs() => GetComponentsInChildren<TabHandler>(true)
        .SelectMany(h => h.m_tabs).Select(t => t.m_page?.GetComponent<Valheim.SettingsGui.ISettingsTab>()).Where(t => t != null);
    void OnOk() { foreach (var tab in Tabs()) tab.OnOkAsync(null); }
    void OnBack() { foreach (var tab in Tabs()) tab.OnBack(); }
}

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    public interface ISettingsTab
    {
        event Action<string, int> SharedSettingChanged;
        void Initialize();
        void Terminate();
        void OnTabOpen(Button backButton, Button okButton);
        void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback);
        void OnBack();
        void OnSharedSettingChanged(string setting, int value);
    }

    public class GameplaySettings : MonoBehaviour { }

    public class SettingsTooltip : MonoBehaviour
    {
        public GameObject m_tooltip;
        public Selectable m_selectableOverride;
        public RectTransform m_positionOverride;
        public string m_topic = "";
        public string m_text = "";
        public void SetTexts(string topic, string text) { m_topic = topic; m_text = text; }
    }
}

public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    public RectTransform m_tooltipAnchor;
    public float m_spacing = 80f;
    public float m_baseListSize = 400f;
    public TMPro.TMP_Text m_totalSkillText;
    public List<GameObject> m_elements = new();
    /// <summary>One row per skill, copied from the element prefab.</summary>
    public void Setup(Player player)
    {
        foreach (var element in m_elements) Destroy(element);
        m_elements.Clear();
        foreach (var skill in player.GetSkills().GetSkillList())
        {
            var element = Instantiate(m_elementPrefab, m_listRoot);
            element.SetActive(true);
            Utils.FindChild(element.transform, "name").GetComponent<TMPro.TMP_Text>().text = skill.m_info.m_skill.ToString();
            m_elements.Add(element);
        }
    }
}

public class TextsDialog : MonoBehaviour { }

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeSelf;
    public Button m_splitOkButton;
    public Button m_splitCancelButton;
    public Slider m_splitSlider;
    public TMPro.TMP_Text m_splitIconName;
    public Image m_splitIcon;
    public TMPro.TMP_Text m_splitAmount;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, Dodge = 111, All = 999 }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;
        /// <summary>The share of the way to the next level; the stand-in needs level + 1 points for it.</summary>
        public float GetLevelPercentage() => Mathf.Clamp01(m_accumulator / (m_level + 1f));
    }

    public float m_DeathLowerFactor = 0.25f;
    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out var skill) ? skill.m_level : 0f;

    public List<SkillDef> m_skills = new();
    public readonly Dictionary<SkillType, Skill> m_skillData = new();
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();
    public SkillDef GetSkillDef(SkillType type) => m_skills.FirstOrDefault(d => d.m_skill == type);
}

public class StatusEffect : MonoBehaviour
{
    public enum StatusAttribute { None, ColdResistance, DoubleImpactDamage, SailingPower, TamingBoost }
    public string m_name = "";
    public Sprite m_icon;
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public readonly HashSet<StatusEffect.StatusAttribute> m_attributes = new();
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => m_attributes.Contains(value);
    /// <summary>No status effect changes blocks, stagger or attacks here.</summary>
    public void ModifyTimedBlockBonus(ref float timedBlockBonus) { }
    public void ModifyStagger(float baseValue, ref float use) { }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero = true) { }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<StatusEffect> m_StatusEffects = new();
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(s => s.name.GetStableHashCode() == nameHash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    public bool m_areaReady = true;
    /// <summary>
    /// This returns the flag, while the game checks that the zones around the point are loaded and
    /// their objects created.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => m_areaReady;
    /// <summary>Zones up to two away from the reference zone are active.</summary>
    public static bool InActiveArea(Vector3 point, Vector2s refCenterZone)
    {
        var zone = ZoneSystem.GetZone(point);
        return Math.Abs(zone.x - refCenterZone.x) <= 2 && Math.Abs(zone.y - refCenterZone.y) <= 2;
    }
    public ZNetView FindInstance(ZDO zdo) =>
        FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.GetZDO() == zdo);
    public GameObject FindInstance(ZDOID id) =>
        FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.GetZDO().m_uid.Equals(id))?.gameObject;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();
    /// <summary>Rolls each drop's chance once; each that passes drops one.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Where(d => UnityEngine.Random.value < d.m_chance).Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, 1)).ToList();
}

/// <summary>Each spawn entry that has waited its interval adds its largest group, up to its cap.</summary>
public class SpawnSystem : MonoBehaviour
{
    /// <summary>Creatures of the prefab within range.</summary>
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false) =>
        Character.GetAllCharacters().Count(c => Utils.GetPrefabName(c.gameObject) == prefab.name && Vector3.Distance(c.transform.position, center) <= maxRange);
    public class SpawnData
    {
        public float m_spawnInterval = 100f, m_waited;
        public int m_maxSpawned = 1, m_groupSizeMin = 1, m_groupSizeMax = 1, m_spawned;
    }
    public void UpdateSpawnList(List<SpawnData> spawners, bool eventSpawners)
    {
        foreach (var s in spawners.Where(s => s.m_waited >= s.m_spawnInterval))
        {
            s.m_waited = 0f;
            s.m_spawned = Math.Min(s.m_maxSpawned, s.m_spawned + s.m_groupSizeMax);
        }
    }
}

/// <summary>A nest: one creature per interval while under both caps.</summary>
public class SpawnArea : MonoBehaviour
{
    public float m_spawnIntervalSec = 30f, m_waited;
    public int m_maxNear = 3, m_maxTotal = 20, m_spawned;
    public void UpdateSpawn()
    {
        if (m_waited < m_spawnIntervalSec || m_spawned >= Math.Min(m_maxNear, m_maxTotal)) return;
        m_waited = 0f;
        m_spawned++;
    }
}

/// <summary>A spawn point: its creature comes back once the respawn time has passed.</summary>
public class CreatureSpawner : MonoBehaviour
{
    public float m_respawnTimeMinuts = 20f, m_deadMinutes;
    public bool m_spawned;
    public void UpdateSpawner() => m_spawned |= m_deadMinutes >= m_respawnTimeMinuts;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public static Minimap instance;
    public GameObject m_largeRoot;
    public enum MapMode { None, Small, Large }
    public class PinNameData { public TMPro.TMP_Text PinNameText; }
    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public Image m_iconElement;
        public PinNameData m_NamePinData;
    }
    /// <summary>The map's pins; the screen is the world's ground plane here.</summary>
    public MapMode m_mode = MapMode.Small;
    public readonly List<PinData> m_pins = new();
    public float PinInteractRadius = 20f;
    public void SetMapMode(MapMode mode) => m_mode = mode;
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    public Vector3 ScreenToWorldPoint(Vector3 mousePos) => new(mousePos.x, 0f, mousePos.y);
    public void OnMapLeftClick() { }
    public void ShowPinNameInput(Vector3 pos) { }
    public void UpdatePins() { }
    public GameObject m_smallRoot, m_mapSmall;
    public TMPro.TMP_Text m_biomeNameSmall;
    public RawImage m_mapImageSmall;
    /// <summary>The game starts the minimap once and updates it each frame; the map itself is not drawn.</summary>
    public void Start() { }
    public void Update() { }
    public Sprite GetSprite(PinType type) => null;
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    public bool HasFocus() => m_focus;
}

public class Console : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public static class ZInput
{
    public static Vector3 pointerPosition => Input.mousePosition;
    public static readonly HashSet<string> s_held = new(), s_pressed = new();
    public static bool GetButtonDown(string name) => s_pressed.Contains(name);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButton(string name) => s_held.Contains(name);
    public static float s_scroll;
    public static float GetMouseScrollWheel() => s_scroll;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public ZNetView m_nview;
    public Requirement[] m_resources = Array.Empty<Requirement>();
    public CraftingStation m_craftingStation;
    public bool m_canBeRemoved = true, m_repairPiece, m_removePiece;
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }
    public PieceCategory m_category;
    public string m_description = "";
    public Sprite m_icon;
    public EffectList m_placeEffect = new();
    public bool m_enabled = true, m_groundOnly, m_cultivatedGroundOnly, m_vegetationGroundOnly, m_notOnTiltingSurface, m_noInWater,
        m_allowedInDeepSnow, m_requireDeepSnow, m_randomInitBuildRotation;
    public Heightmap.Biome m_onlyInBiome;
    public float m_blockRadius;
    public List<Piece> m_blockingPieces = new();
    public float m_returnResourceHeightOffset = 1f;
    public long m_creator;
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;
    public bool IsPlacedByPlayer() => m_creator != 0;
    /// <summary>
    /// This is always true, while the game refuses, for example, a container piece that still holds
    /// items or a ship with players aboard.
    /// </summary>
    public bool CanBeRemoved() => true;
    public void SetCreator(long uid) => m_creator = uid;
    /// <summary>The resources fall at the piece's foot.</summary>
    public void DropResources(HitData hitData = null)
    {
        foreach (var r in m_resources.Where(r => r.m_recover))
            ItemDrop.DropItem(r.m_resItem.m_itemData, r.m_amount, transform.position, Quaternion.identity);
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces) =>
        pieces.AddRange(FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(x => Vector3.Distance(x.transform.position, p) < radius));
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    /// <summary>Called each frame by the host; the camera is not moved here.</summary>
    public void UpdateCamera(float dt) { }
}

namespace Splatform
{
    /// <summary>The game's platform layer: who placed a map pin.</summary>
    public struct PlatformUserID { }
}
