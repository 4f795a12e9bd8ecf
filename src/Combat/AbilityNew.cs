/*
 * Describes one combat ability and carries it out: Initialise binds the owning unit, the CanTarget
 * methods judge candidates against that owner's side, and OnAbilityEvents, run as a coroutine,
 * applies hits, heals and effects one target per step. Damage scales from the caster's stats and
 * is raised by a Strength effect on the caster and lowered by Protection on the target. New
 * effects come from BuffFactory with this ability's value, duration and caster, and the owner is
 * cleared when combat ends.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GalraVik.Common;
using GalraVik.CloudMeadow.Enum;
using UnityEngine;

namespace GalraVik.CloudMeadow.Combat
{
    /// <summary>
    /// One ability, from Resources/Database.json: its flags say whom it reaches, its numbers what it
    /// does to them.
    /// </summary>
    public class AbilityNew : ScriptableObject
    {
        public string Name;
        public bool IsPassive;
        public int CooldownTurns;
        public bool IsTargetingEnemies;
        public bool IsTargetSingleEnemy;
        public bool IsTargetingAllies;
        public bool IsTargetSingleAlly;
        public bool IsTargetingSelf;
        public bool CanTargetSelf;
        public int SingleTargetAoeCount = 1;

        public float Accuracy = 1.0f;
        public float CritChance;
        public float Power;
        public float Healing;
        public BuffClass Effect;
        public float EffectValue;
        public int EffectDuration;

        /// <summary>
        /// Set by Initialise and cleared on combat end; both CanTarget methods read owner.Side, so
        /// they need Initialise first.
        /// </summary>
        private CombatUnit owner;

        public void Initialise(CombatUnit unit)
        {
            owner = unit;
        }

        public void OnCombatStartEvent(CombatUnit unit)
        {
            if (IsPassive)
            {
                Debug.Log($"{unit.name}: {Name} is active");
            }
        }

        public void OnCombatEndEvent(CombatUnit unit)
        {
            owner = null;
        }

        public bool CanTargetCandidateEnemy(CombatUnit unit)
        {
            return unit != null && unit.IsUnitValid() && unit.Side != owner.Side;
        }

        public bool CanTargetCandidateAlly(CombatUnit unit)
        {
            // The owner passes as an ally only when CanTargetSelf is set.
            return unit != null && unit.IsUnitValid() && unit.Side == owner.Side && (unit != owner || CanTargetSelf);
        }

        /// <summary>
        /// Acts on each target in turn. An enemy is missed, evades (its Swiftness in percent), or is
        /// hit for the caster's Physique times Power, doubled on a crit; an ally is healed by the
        /// caster's Intuition times Healing. The Effect goes on the allies, or on the enemies where
        /// the ability reaches no allies, and an enemy resists it by its Intuition in percent.
        /// </summary>
        public IEnumerator OnAbilityEvents(CombatUnit caster, IEnumerable<CombatUnit> enemies, IEnumerable<CombatUnit> allies)
        {
            var manager = caster.CombatManager;

            // A single-enemy ability still reaches the first SingleTargetAoeCount enemies in the
            // order given, e.g. 2 of 3; IsTargetingSelf overrides any ally list below.
            var enemyTargets = !IsTargetingEnemies ? Enumerable.Empty<CombatUnit>()
                               : IsTargetSingleEnemy ? enemies.Take(SingleTargetAoeCount)
                               : enemies;
            var alliedTargets = !IsTargetingAllies ? Enumerable.Empty<CombatUnit>()
                                : IsTargetingSelf ? caster.Yield()
                                : IsTargetSingleAlly ? allies.Take(1)
                                : allies;

            foreach (var target in enemyTargets.ToList())
            {
                if (Random.value >= Accuracy)
                {
                    manager.DisplayMissingText(target);
                }
                else if (Random.value * 100 < target.Stats[StatModifiers.Swiftness, true, true])
                {
                    manager.DisplayEvadedText(target);
                }
                else
                {
                    if (Power > 0)
                    {
                        // For Physique 10, Power 1.5, a Strength value of 0.2 on the caster and
                        // Protection 0.25 on the target: 10 × 1.5 × 1.2 × 0.75 = 13.5, or 27 on a
                        // crit.
                        var damage = caster.Stats[StatModifiers.Physique, true, true] * Power
                                     * (1 + EffectValueOn(caster, BuffClass.Strength))
                                     * (1 - EffectValueOn(target, BuffClass.Protection));

                        if (Random.value < CritChance)
                        {
                            damage *= 2;
                            manager.DisplayCritText(target);
                        }

                        // HP is clamped at 0, while the number shown is the full damage even when
                        // it exceeds the remaining HP.
                        target.HP = Mathf.Max(0, target.HP - damage);
                        manager.DisplayDamageNumbers(target, damage);
                    }

                    // An ability that reaches allies puts its effect on them in the second loop
                    // instead, so enemies get it only from abilities that reach no allies.
                    if (Effect != BuffClass.None && !IsTargetingAllies)
                    {
                        if (Random.value * 100 < target.Stats[StatModifiers.Intuition, true, true])
                        {
                            manager.DisplayResistText(target);
                        }
                        else
                        {
                            target.AddEffect(MakeEffect(caster));
                        }
                    }

                    target.UpdateVisuals();
                }

                // One target per step, so each hit and its texts show in turn before the next.
                yield return null;
            }

            foreach (var target in alliedTargets.ToList())
            {
                if (Healing > 0)
                {
                    var healing = caster.Stats[StatModifiers.Intuition, true, true] * Healing;

                    // Healing stops at the target's Stamina, though the full amount is still
                    // displayed.
                    target.HP = Mathf.Min(target.Stats.Stamina, target.HP + healing);
                    manager.DisplayHealingNumbers(target, healing);
                }

                if (Effect != BuffClass.None)
                {
                    target.AddEffect(MakeEffect(caster));
                }

                target.UpdateVisuals();

                yield return null;
            }
        }

        private Buff MakeEffect(CombatUnit caster)
        {
            var buff = BuffFactory.GetBuff(Effect);
            buff.Value = EffectValue;
            buff.Duration = EffectDuration;
            buff.Caster = caster;

            return buff;
        }

        private static float EffectValueOn(CombatUnit unit, BuffClass buffClass)
        {
            // A missing effect counts as 0, so its factor in the damage formula becomes 1.
            return unit.AffectedBy(buffClass) ? unit.EffectOfClass(buffClass).Value : 0.0f;
        }
    }
}
