/*
 * Describes one creature's stored data and how its stats combine with equipped items. The indexer
 * reads a base stat and optionally adds the effects of the held and the worn item, each looked up
 * through the item database by code. Profiles come from the database by name; they supply a
 * portrait loaded from Resources and fresh copies of the abilities they list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalraVik.CloudMeadow.Combat;
using GalraVik.CloudMeadow.Combat.AbilityUI;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Inventory;
using GalraVik.CloudMeadow.Items;
using UnityEngine;

namespace GalraVik.CloudMeadow.Monsters
{
    /// <summary>
    /// The data of one creature: the player, a party member, a companion or an enemy.
    /// </summary>
    [Serializable]
    public class MonsterStats
    {
        public string ID;
        public string Name;
        public MonsterType Type;
        public string ProfileName;
        /// <summary>
        /// Serialized backing field; Level exposes it read-only.
        /// </summary>
        public int level = 1;
        public int Xp;
        public XpGain XPGain = new XpGain();
        /// <summary>
        /// CombatUnit.Initialization treats 0 here as full health and starts the unit at its
        /// Stamina.
        /// </summary>
        public int CurrentHealth;
        public float Physique;
        public float Stamina;
        public float Intuition;
        public float Swiftness;
        public int XPReward;
        public float KoronaReward;
        public List<ItemChance> LootTable = new List<ItemChance>();
        public InventoryEntry HeldItem;
        public InventoryEntry WornItem;

        public int Level => level;

        /// <summary>
        /// Looked up by name on every access; an unknown name gives null.
        /// </summary>
        public MonsterProfile Profile => Database.GetProfile(ProfileName);

        /// <summary>
        /// The base value of a stat. The flags add the effect of the held or the worn item.
        /// </summary>
        public float this[StatModifiers stat, bool withHeldItem, bool withWornItem]
        {
            get
            {
                // MoneyDrop and ItemDrop have no base field, so for them only item effects count.
                var value = stat == StatModifiers.Physique ? Physique
                            : stat == StatModifiers.Stamina ? Stamina
                            : stat == StatModifiers.Intuition ? Intuition
                            : stat == StatModifiers.Swiftness ? Swiftness
                            : 0.0f;

                // Check rejects both an empty slot and a code the database does not know.
                if (withHeldItem && Inventory.Inventory.Check(HeldItem))
                {
                    // Example: Swiftness 5, held item +2, worn item +1 gives 8 with both flags, 7
                    // with only the held one and 5 with neither.
                    value += (float)HeldItem.Item.GetEffect(stat);
                }

                if (withWornItem && Inventory.Inventory.Check(WornItem))
                {
                    value += (float)WornItem.Item.GetEffect(stat);
                }

                return value;
            }
            set
            {
                // Writes only the base field, ignoring both flags; MoneyDrop and ItemDrop fall
                // through and are not stored.
                switch (stat)
                {
                    case StatModifiers.Physique:
                        Physique = value;
                        break;
                    case StatModifiers.Stamina:
                        Stamina = value;
                        break;
                    case StatModifiers.Intuition:
                        Intuition = value;
                        break;
                    case StatModifiers.Swiftness:
                        Swiftness = value;
                        break;
                }
            }
        }
    }

    [Serializable]
    public class XpGain
    {
        public float Amount;
    }

    /// <summary>
    /// What a kind of creature can do, from Resources/Database.json.
    /// </summary>
    public class MonsterProfile : ScriptableObject
    {
        public string Name;
        public List<string> Abilities = new List<string>();
        public string Retaliation;
        public CustomAbilityUi CustomUi;

        /// <summary>
        /// Loads from Resources/Portraits on every access.
        /// </summary>
        public Sprite Protrait => Resources.Load<Sprite>("Portraits/" + Name);

        /// <summary>
        /// A null name gives null; otherwise the database ability is cloned, so changes to the copy
        /// leave the shared entry alone, and an unknown name throws.
        /// </summary>
        public AbilityNew RetaliationSkill => Retaliation == null ? null : Instantiate(Database.GetAbility(Retaliation));

        /// <summary>
        /// A fresh copy of each ability.
        /// </summary>
        public List<AbilityNew> GetAbilities()
        {
            // Each call clones every listed ability again, so two units built from one profile
            // never share ability objects.
            return Abilities.Select(ability => Instantiate(Database.GetAbility(ability))).ToList();
        }
    }
}
