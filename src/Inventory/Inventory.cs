using System;
using System.Collections.Generic;
using System.Linq;
using GalraVik.CloudMeadow.Items;

namespace GalraVik.CloudMeadow.Inventory
{
    [Serializable]
    public class InventoryEntry
    {
        public int Quantity;
        public string Code;
        public string Name;
        public int Quality;
        public string Description;
        public string Contents;

        public InventoryEntry()
        {
        }

        public InventoryEntry(int quantity, Item item)
        {
            Quantity = quantity;
            Code = item.Code;
            Name = item.Name;
        }

        /// <summary>
        /// The item of this entry's code, or null.
        /// </summary>
        public Item Item => Item.GetItem(Code);
    }

    public static class Inventory
    {
        /// <summary>
        /// An item is there.
        /// </summary>
        public static bool Check(InventoryEntry entry)
        {
            return entry != null && entry.Item != null;
        }

        /// <summary>
        /// Stacks onto an entry of that code when the item is stackable, else adds an entry.
        /// </summary>
        public static void AddItem(int quantity, string name, string code, int quality, bool stackable,
                                   string description, string contents, int value, List<InventoryEntry> inventory)
        {
            var stack = stackable ? inventory.FirstOrDefault(entry => entry.Code == code) : null;

            if (stack != null)
            {
                stack.Quantity += quantity;
                return;
            }

            inventory.Add(new InventoryEntry
            {
                Quantity = quantity, Code = code, Name = name, Quality = quality, Description = description,
                Contents = contents
            });
        }
    }
}
