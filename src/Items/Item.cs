/*
 * Holds item definitions and a static database of items, abilities and monster profiles parsed
 * from a single JSON resource. The parse happens lazily on the first access to any database member
 * and the result is cached in a static field for the rest of the run. Queries filter the cached
 * lists: seeds and eggs by a substring of the code, random drops by tier, each picking one match
 * through the Random extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalraVik.Common;
using GalraVik.CloudMeadow.Combat;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Monsters;
using UnityEngine;

namespace GalraVik.CloudMeadow.Items
{
    [Serializable]
    public class Item
    {
        public string Code;
        public string Name;
        public int Value;
        public bool Stackeable;
        public ItemTier Tier;
        public Dictionary<StatModifiers, double> Effects = new Dictionary<StatModifiers, double>();

        public double GetEffect(StatModifiers stat)
        {
            // A stat the item does not list contributes 0, so callers can add the result
            // unconditionally.
            return Effects.TryGetValue(stat, out var effect) ? effect : 0.0;
        }

        public static Item GetItem(string code)
        {
            // Linear search over the database; an unknown or null code gives null.
            return Database.Items.FirstOrDefault(item => item.Code == code);
        }
    }

    /// <summary>
    /// One entry of a loot table: the items it gives, with the chance of drawing it.
    /// </summary>
    [Serializable]
    public class ItemChance
    {
        public float Chance;
        public List<Item> Item = new List<Item>();
    }

    /// <summary>
    /// The game's items, abilities and monster profiles, read once from Resources/Database.json.
    /// </summary>
    public static class Database
    {
        private static DatabaseFile file;

        public static IEnumerable<Item> Items => File.Items;

        private static DatabaseFile File
            => file ?? (file = JsonUtility.FromJson<DatabaseFile>(Resources.Load<TextAsset>("Database").text));

        public static Item GetSeed()
        {
            // Substring match, so any code containing the text counts; with no match Random
            // returns null.
            return Items.Where(item => item.Code.Contains("Seeds")).Random();
        }

        public static Item GetEgg()
        {
            return Items.Where(item => item.Code.Contains("Egg")).Random();
        }

        public static Item GetRandomItem(ItemTier tier)
        {
            return Items.Where(item => item.Tier == tier).Random();
        }

        public static MonsterProfile GetProfile(string name)
        {
            return File.Profiles.FirstOrDefault(profile => profile.Name == name);
        }

        public static AbilityNew GetAbility(string name)
        {
            // Unlike GetProfile, First throws InvalidOperationException when no ability has that
            // name.
            return File.Abilities.First(ability => ability.Name == name);
        }

        private sealed class DatabaseFile
        {
            public List<Item> Items;
            public List<AbilityNew> Abilities;
            public List<MonsterProfile> Profiles;
        }
    }
}
