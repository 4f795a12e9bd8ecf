/*
 * Enumerations shared by combat, monsters, items, saves and music.
 */
namespace GalraVik.CloudMeadow.Enum
{
    public enum CombatSide
    {
        Ally,
        Enemy
    }

    public enum MonsterType
    {
        Monster,
        Boss,
        Cat,
        NPC
    }

    public enum StatModifiers
    {
        Physique,
        Stamina,
        Intuition,
        Swiftness,
        MoneyDrop,
        ItemDrop
    }

    public enum BuffClass
    {
        None,
        Taunt,
        Interception,
        Strength,
        Protection
    }

    public enum Music
    {
        /// <summary>
        /// The member name becomes the clip path under Resources/Music in AudioManager, so renaming
        /// it changes which clip loads.
        /// </summary>
        Combat
    }

    public enum ItemTier
    {
        Common,
        Rare
    }
}
