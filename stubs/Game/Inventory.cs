// Stand-in for the game's inventory: the items a character carries, stacked up to each item's stack size in a
// grid of slots.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    /// <summary>Whether that many of the item fit, on the stacks of it there are and in empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int room = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData held in m_inventory)
            if (held.m_shared.m_name == item.m_shared.m_name) room += held.m_shared.m_maxStackSize - held.m_stack;
        return room >= amount;
    }

    /// <summary>Adds the item's stack, topping up the stacks of it there are first; false when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (held.m_shared.m_name != item.m_shared.m_name || held.m_stack >= held.m_shared.m_maxStackSize) continue;
            int moved = Mathf.Min(left, held.m_shared.m_maxStackSize - held.m_stack);
            held.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData made = item.Clone();
            made.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            left -= made.m_stack;
            m_inventory.Add(made);
        }
        return true;
    }

    /// <summary>Adds that many of the prefab's item; the first stack it went to, or null when it doesn't fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (!AddItem(item)) return null;
        return m_inventory.Find(held => held.m_shared.m_name == item.m_shared.m_name);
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
    }
}
