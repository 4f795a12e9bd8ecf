using GalraVik.CloudMeadow.Enum;

namespace GalraVik.CloudMeadow.Combat
{
    /// <summary>
    /// An effect on a unit for a number of its turns.
    /// </summary>
    public class Buff
    {
        public BuffClass Class;
        public float Value;
        public int Duration;
        public CombatUnit Caster;
    }

    public static class BuffFactory
    {
        public static Buff GetBuff(BuffClass buffClass)
        {
            return new Buff { Class = buffClass };
        }
    }
}
