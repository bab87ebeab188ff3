// Stand-in for the game's containers: an Inventory is a grid of cells holding items (stacks of one kind up to
// their stack size), and a Container is a chest in the world with its inventory and network view.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A grid of cells, each holding at most one stack.</summary>
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    public int m_width;
    public int m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>The items as the grid shows them: row by row from the top, each row from the left.</summary>
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(m_inventory);
        items.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y ? a.m_gridPos.y.CompareTo(b.m_gridPos.y) : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
        return items;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);
    /// <summary>The first item of that name (and quality, unless -1).</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
        => m_inventory.Find(i => (isPrefabName ? i.m_dropPrefab != null && i.m_dropPrefab.name == name : i.m_shared.m_name == name) && (quality < 0 || i.m_quality == quality));
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() { float total = 0f; foreach (ItemDrop.ItemData item in m_inventory) total += item.GetWeight(); return total; }

    /// <summary>
    /// Moves <paramref name="amount"/> of the item from the other inventory into the cell: onto a stack of its kind
    /// there as far as it has room, or as a new stack into an empty cell.
    /// </summary>
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || !fromInventory.ContainsItem(item) || x < 0 || y < 0 || x >= m_width || y >= m_height) return;
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there == item) return;
        if (there != null)
        {
            if (!there.IsSameType(item)) return;
            amount = Mathf.Min(amount, there.m_shared.m_maxStackSize - there.m_stack);
            if (amount <= 0) return;
        }
        if (AddItem(item, amount, x, y)) fromInventory.RemoveItem(item, amount);
    }

    /// <summary>The first empty cell, searched from the top row or from the bottom one; (-1, -1) when the inventory is full.</summary>
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
        {
            int y = topFirst ? row : m_height - 1 - row;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    /// <summary>Whether the item goes into the top rows first: weapons, tools, shields, utility, misc and trinkets.</summary>
    private bool TopFirst(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return item.IsWeapon() || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Shield
            || type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Misc || type == ItemDrop.ItemData.ItemType.Trinket;
    }

    /// <summary>How many of the named item the inventory holds, of one quality or all; with the world level matched, only those made at this world's level or above.</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name, -1, matchWorldLevel) > 0;

    /// <summary>The stack of the named item, of that quality and world level, with room on it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
        => m_inventory.Find(item => item.m_shared.m_name == name && item.m_quality == quality && item.m_worldLevel == (int)worldLevel && item.m_stack < item.m_shared.m_maxStackSize);

    /// <summary>Puts that many of the item into the cell: onto the same item there, as far as it has room, or as a new stack into an empty cell.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool mayStack = true)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData there = GetItemAt(x, y);
        if (there != null)
        {
            if (!mayStack || there == item || there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality) return false;
            int room = there.m_shared.m_maxStackSize - there.m_stack;
            if (room < amount) return false;
            there.m_stack += amount;
            Changed();
            return true;
        }
        ItemDrop.ItemData placed = item.Clone();
        placed.m_stack = amount;
        placed.m_gridPos = new Vector2i(x, y);
        placed.m_equipped = false;
        m_inventory.Add(placed);
        Changed();
        return true;
    }

    /// <summary>
    /// An item as a saved inventory holds it, put back as it loads: the item of that prefab, with its values, in its
    /// cell; a stack larger than the item's stack size is cut to it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID,
        string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated, bool loading)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.m_items.Find(each => each != null && Utils.GetPrefabName(each.name).GetStableHashCode() == prefabHash) : null;
        if (prefab == null) return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_durability = durability;
        item.m_equipped = equipped;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_worldLevel = worldLevel;
        item.m_cheated = cheated;
        return AddItem(item, pos);
    }

    /// <summary>Takes one off the stack.</summary>
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);

    /// <summary>Whether that many of the prefab's item fit.</summary>
    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    /// <summary>Adds onto stacks of the same name, quality and world level first, then into empty cells; false when not all fit.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData there in m_inventory)
        {
            if (left <= 0) break;
            if (there.m_shared.m_name != item.m_shared.m_name || there.m_quality != item.m_quality || there.m_worldLevel != item.m_worldLevel) continue;
            int room = there.m_shared.m_maxStackSize - there.m_stack;
            if (room <= 0) continue;
            int put = Mathf.Min(room, left);
            there.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            Vector2i? cell = EmptyCell();
            if (cell == null) break;
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
            placed.m_gridPos = cell.Value;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return left <= 0;
    }

    /// <summary>Puts the item into a given cell as it is.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Whether that many of the item fit, on the stacks of it there are and in empty cells.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData held in m_inventory)
            if (held.m_shared.m_name == item.m_shared.m_name && held.m_quality == item.m_quality) room += held.m_shared.m_maxStackSize - held.m_stack;
        return room >= amount;
    }

    /// <summary>Adds that many of the prefab's item; the first stack it went to, or null when it doesn't fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (!CanAddItem(item) || !AddItem(item)) return null;
        return m_inventory.Find(held => held.m_shared.m_name == item.m_shared.m_name);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        Changed();
        return removed;
    }

    /// <summary>Takes that many of the named item away, from the last stacks first.</summary>
    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData held = m_inventory[i];
            if (held.m_shared.m_name != name) continue;
            int taken = Mathf.Min(amount, held.m_stack);
            held.m_stack -= taken;
            amount -= taken;
            if (held.m_stack <= 0) m_inventory.RemoveAt(i);
        }
        Changed();
    }

    /// <summary>Takes <paramref name="amount"/> off the stack; a stack brought to nothing leaves the inventory.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    /// <summary>Stand-in record, not the game's: how many times the inventory told its listeners it changed.</summary>
    public int m_changes;

    /// <summary>Tells the inventory's listeners (its chest, the window) that its contents changed.</summary>
    private void Changed(bool fromLoad, bool updateBounds) { m_changes++; Changed(); }

    private Vector2i? EmptyCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }
    /// <summary>Called whenever what it holds changes: a chest keeps its contents on its record then.</summary>
    public System.Action m_onChanged;
    private void Changed() => m_onChanged?.Invoke();

    public int NrOfItems() => m_inventory.Count;
    public void SetHeight(int height) => m_height = height;

    /// <summary>How many more of that name and world level the stacks there take.</summary>
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int room = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel) room += Mathf.Max(0, item.m_shared.m_maxStackSize - item.m_stack);
        return room;
    }

    /// <summary>Writes the inventory into a record: the form's version, the count, then each item.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write((ushort)m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) item.Save(pkg);
    }

    /// <summary>Reads the inventory back from a record, in place of what it held.</summary>
    public void Load(ZPackage pkg)
    {
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadUShort();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            (int prefab, ItemDrop.ItemData item) = ItemDrop.ItemData.Load(pkg, version);
            if (prefab != 0) m_inventory.Add(item);
        }
    }
}

/// <summary>A chest: its inventory, whose piece it is, and whether someone has it open; using it opens it, holding E stacks into it.</summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>Who may open the chest: anyone, or only whoever built it (a personal chest).</summary>
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Chest";
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public int m_width = 5;
    public int m_height = 2;
    public bool m_checkGuardStone = true;
    public bool m_autoDestroyEmpty;
    /// <summary>Another object's record to keep the contents on, in place of its own.</summary>
    public ZNetView m_rootObjectOverride;
    private Inventory m_inventory;
    private ZNetView m_nview;
    /// <summary>Whether this game has the chest open, and the record's revision its contents were last read or saved at.</summary>
    private bool m_inUse;
    private uint m_lastRevision = uint.MaxValue;
    /// <summary>Set while the chest reads its contents from its record, so its change handler doesn't save them back.</summary>
    private bool m_loading;
    /// <summary>Stand-in record, not the game's: how many times the chest's contents were saved after a change.</summary>
    public int m_saves;

    private void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
    }

    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    /// <summary>On the owner: a chest nobody has open is opened for the asking player.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (IsInUse()) return;
        Load();
        foreach (Player player in Player.GetAllPlayers())
            if (player.GetPlayerID() == playerID && player == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(this);
    }

    /// <summary>Keeps the contents on the record.</summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => m_name;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public ZNetView GetNetView() => m_nview;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse) == 1;
    /// <summary>Reads the contents again from the record when it changed since last read. True when read.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        byte[] items = zdo.GetByteArray(ZDOVars.s_items);
        if (items == null) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        return true;
    }

    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
    internal bool ReadAgain() => Load();

    /// <summary>What pointing at the chest shows: its name (its own text where it has one), and what E does.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, "") : "";
        return (text.Length > 0 ? text : m_name) + "\n[<color=yellow><b>E</b></color>] $piece_container_open";
    }

    /// <summary>
    /// E asks the chest's owner to open it (a personal chest only for whoever built it); holding E asks to stack what
    /// the player carries into it, which its holder answers (this game, the stand-in's only one, at once while nobody
    /// has it open).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        Player player = character as Player;
        if (m_privacy == PrivacySetting.Private && (player == null || GetComponent<Piece>()?.GetCreator() != player.GetPlayerID())) return false;
        if (hold)
        {
            if (player == null || m_nview == null || !m_nview.IsValid()) return false;
            RPC_StackResponse(player.GetPlayerID(), !IsInUse());
            return true;
        }
        if (player == null || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }

    /// <summary>The holder's answer to a held E: granted, the carried items the chest holds go in; refused, it says it's in use.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long uid, bool granted)
    {
        if (!granted)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        int moved = StackAll();
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
    }

    /// <summary>The game's own stacking: every carried stack below the hotbar that the chest already holds goes in, as far as it fits.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public int StackAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return 0;
        Inventory from = player.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(from.GetAllItems()))
        {
            if (item.m_gridPos.y == 0 || item.m_equipped || !m_inventory.ContainsItemByName(item.m_shared.m_name)) continue;
            int before = m_inventory.CountItems(item.m_shared.m_name);
            m_inventory.AddItem(item.Clone());
            int arrived = m_inventory.CountItems(item.m_shared.m_name) - before;
            if (arrived > 0) from.RemoveItem(item, arrived);
            moved += arrived;
        }
        if (moved > 0) OnContainerChanged();
        return moved;
    }

    /// <summary>The contents changed: they are saved to the record, unless they are being read from it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
        m_saves++;
    }
}

/// <summary>A cell position in an inventory grid.</summary>
public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}
