using System;
using System.Collections.Generic;
using System.Linq;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Monsters;
using UnityEngine;
using UnityEngine.UI;

namespace GalraVik.CloudMeadow.Combat
{
    /// <summary>
    /// One creature in a fight, on the combat-unit prefab.
    /// </summary>
    [RequireComponent(typeof(SpriteRenderer))]
    public class CombatUnit : MonoBehaviour
    {
        [SerializeField]
        private GameObject unitBars;

        [SerializeField]
        private Text hpText;

        [SerializeField]
        private Text nameText;

        public CombatSide Side;
        public MonsterStats Stats;
        public Vector3 AnchorPoint;
        public Vector3 OppositeAnchorPoint;
        public CombatManagerNew CombatManager;

        public float HP;
        public float Activation;
        public float TurnTime = 100.0f;

        public List<AbilityNew> Abilities = new List<AbilityNew>();
        public List<int> Cooldowns = new List<int>();
        public AbilityNew RetaliationAbility;

        public Action<CombatUnit> OnUnitTurnUi;
        public Action OnUnitUiOpen;
        public Action OnUnitUiClose;

        private readonly List<Buff> effects = new List<Buff>();

        public bool IsDead => HP <= 0.0f;

        public bool IsActivated => Activation >= TurnTime;

        public IEnumerable<AbilityNew> ValidAbilities
            => Abilities.Where((ability, index) => !ability.IsPassive && Cooldowns[index] == 0);

        /// <summary>
        /// HP comes from the stats' CurrentHealth, or is full (the Stamina) where that is 0.
        /// </summary>
        public void Initialization()
        {
            HP = Stats.CurrentHealth > 0 ? Stats.CurrentHealth : Stats.Stamina;
            GetComponent<SpriteRenderer>().sprite = Stats.Profile.Protrait;
            nameText.text = Stats.Name;
            UpdateVisuals();
        }

        public bool IsUnitValid()
        {
            return !IsDead;
        }

        /// <summary>
        /// A unit that has no usable ability loses its turn.
        /// </summary>
        public bool IsUnitActivatable()
        {
            return IsUnitValid() && ValidAbilities.Any();
        }

        public void TickCooldowns()
        {
            for (var i = 0; i < Cooldowns.Count; i++)
            {
                if (Cooldowns[i] > 0)
                {
                    Cooldowns[i]--;
                }
            }
        }

        /// <summary>
        /// A valid unit not yet activated gains its Swiftness times the value, and is ready once it
        /// reaches its turn time.
        /// </summary>
        public void IdleTurnPassing(float value)
        {
            if (!IsUnitValid() || IsActivated)
            {
                return;
            }

            Activation += Stats.Swiftness * value;

            if (IsActivated)
            {
                CombatManager.UnitReady(this);
            }
        }

        public void AddEffect(Buff buff)
        {
            effects.Add(buff);
        }

        public bool AffectedBy(BuffClass buffClass)
        {
            return EffectsOfClass(buffClass).Any();
        }

        public Buff EffectOfClass(BuffClass buffClass)
        {
            return EffectsOfClass(buffClass).First();
        }

        /// <summary>
        /// An effect cast by a unit that has died no longer holds; one with no caster does.
        /// </summary>
        private IEnumerable<Buff> EffectsOfClass(BuffClass buffClass)
        {
            return effects.Where(buff => buff.Class == buffClass && (buff.Caster == null || !buff.Caster.IsDead));
        }

        /// <summary>
        /// Each effect lasts one turn less; the ones that ran out go.
        /// </summary>
        public void UpdateBuffsPostAttack()
        {
            foreach (var buff in effects)
            {
                buff.Duration--;
            }

            effects.RemoveAll(buff => buff.Duration <= 0);
        }

        public void UpdateVisuals()
        {
            hpText.text = IsDead ? "Dead" : $"{Mathf.CeilToInt(HP)}/{Mathf.CeilToInt(Stats.Stamina)}";
        }

        public void ShowUnitBars()
        {
            unitBars.SetActive(true);
        }

        public void HideUnitBars()
        {
            unitBars.SetActive(false);
        }

        public bool IsPointInSprite(Vector3 point)
        {
            return GetComponent<SpriteRenderer>().bounds.Contains(new Vector3(point.x, point.y, transform.position.z));
        }

        public void OnUnitTargetedEvent(CombatUnit target, CombatUnit caster)
        {
            Debug.Log($"{caster.name} targets {target.name}");
        }
    }
}
