/*
 * Runs one turn-based battle per scene. Start builds ally and enemy units from GameManager's
 * combat description at shifted scene anchors, hooks each ability to shared combat-start and
 * combat-end delegates, and creates the popup-text pools. Each frame, Update waits out any hold
 * and ends the encounter when a side has no valid units. It then picks the first activatable unit
 * and lets the AI or the player choose an ability and targets. That ability's enumerator, plus any
 * interceptor retaliation, is stepped by hand until ResolveTurn closes the turn and holds for the
 * fade. EndCombat copies HP back and loads the scene stored before combat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using GalraVik.Common;
using GalraVik.CloudMeadow.Camera;
using GalraVik.CloudMeadow.Combat.AbilityUI;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Inventory;
using GalraVik.CloudMeadow.Items;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Monsters;
using GalraVik.CloudMeadow.UI;
using GalraVik.CloudMeadow.UI.CombatRewardWindow;
using GalraVik.CloudMeadow.UI.Window;
using GalraVik.CloudMeadow.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;

namespace GalraVik.CloudMeadow.Combat
{
    public sealed class CombatManagerNew : Manager<CombatManagerNew>
    {
        /// <summary>
        /// Start resets this to false, so only a change made after Start takes effect. While it is
        /// true, enemies choose abilities through the player path and open their unit UI.
        /// </summary>
        [Header("Debug")]
        public bool CanControlEnemy;

        #region Component references set by inspector

        [Space(20)]
        [Header("Prefabs")]
        [SerializeField]
        private GameObject actionButtonPrefab;

        /// <summary>
        /// Must carry a CombatUnit component, because InstantiateCombatUnit reads it with
        /// GetComponent right after spawning.
        /// </summary>
        [SerializeField]
        private GameObject combatUnitPrefab;

        /// <summary>
        /// This and the next four prefabs feed the PrefabPools built in Start, one pool per kind of
        /// popup.
        /// </summary>
        [SerializeField]
        private GameObject missText;

        [SerializeField]
        private GameObject evadeText;

        [SerializeField]
        private GameObject critText;

        [SerializeField]
        private GameObject resistText;

        [SerializeField]
        private GameObject damageNumbers;

        /// <summary>
        /// Spawned at confettiPos only when a contest round is won.
        /// </summary>
        [SerializeField]
        private GameObject confetti;

        /// <summary>
        /// Used for any unit whose profile has no CustomUi of its own.
        /// </summary>
        [SerializeField]
        private CustomAbilityUi defaultUi;

        /// <summary>
        /// These three bars are handed to CustomAbilityUi.Populate in Start, before any unit
        /// exists.
        /// </summary>
        [Header("Scene Objects")]
        [SerializeField]
        private GameObject actionBar;

        [SerializeField]
        private GameObject abilitiesBar;

        [SerializeField]
        private GameObject genericAbilityBar;

        /// <summary>
        /// Hidden as soon as the combat is won or lost.
        /// </summary>
        public GameObject EmergencyExitButton;

        // some shinies
        [SerializeField]
        private Vector3 confettiPos = new Vector3(2.5f, 5.0f, 0.0f);

        /// <summary>
        /// Index i receives the i-th unit of that side, so each array needs at least as many
        /// entries as its side has units. It also needs at least two entries, since the
        /// half-spacing shift reads entries 0 and 1. The entry at the same index in the other array
        /// becomes the unit's OppositeAnchorPoint.
        /// </summary>
        [SerializeField]
        private Transform[] allyAnchors;

        [SerializeField]
        private Transform[] enemyAnchors;

        #endregion

        // Cat! You can't do this
        private bool cannotEarnXp;

        protected override bool DontDestroy => false;

        #region Turn utils

        /// <summary>
        /// True while a post-turn hold is counting down. While it holds, UpdateCombat does nothing
        /// but count.
        /// </summary>
        public bool IsOnHold => holdTimeRemaining > 0.0f;

        /// <summary>
        /// Set by TryGetTargetsFromAbility while a single target is still missing, and cleared once
        /// the ability starts. SetPendingTarget only accepts a unit from a side whose flag is on.
        /// </summary>
        public bool IsTargetingEnemies { get; private set; }

        public bool IsTargetingAllies { get; private set; }

        // Gross
        private const int MaxAllyCount  = 4;
        /// <summary>
        /// Both caps apply only in RuntimeAddUnit. The counts built from the combat description in
        /// Start are not checked against them.
        /// </summary>
        private const int MaxEnemyCount = 6;

        /// <summary>
        /// Holds allies first (the player first unless disabled, then companions), then enemies, in
        /// creation order. The adjacency lookups depend on this layout, so a unit must only be
        /// added at the end of its side, never reordered or removed.
        /// </summary>
        private IList<CombatUnit> allUnits;
        /// <summary>
        /// Number of ally units, which is also the index of the first enemy in allUnits. Example:
        /// the player plus two companions gives 3, so the enemies start at index 3.
        /// </summary>
        private int allyCount;
        /// <summary>
        /// Number of enemy units. allyCount + enemyCount is the end of the enemy block.
        /// </summary>
        private int enemyCount;

        /// <summary>
        /// Each of these properties is a deferred LINQ query, so validity is tested again every
        /// time the result is enumerated, not when the property is read.
        /// </summary>
        public IEnumerable<CombatUnit> ValidUnits
            => allUnits.Where(u => u.IsUnitValid());

        /// <summary>
        /// The All... variants include units that fail IsUnitValid. Rewards and HP carry-over use
        /// them, so such units still count there.
        /// </summary>
        private IEnumerable<CombatUnit> AllAllies
            => allUnits.Where(unit => unit.Side == CombatSide.Ally);

        public IEnumerable<CombatUnit> ValidAllies
            => allUnits.Where(unit => unit.Side == CombatSide.Ally && unit.IsUnitValid());

        private IEnumerable<CombatUnit> AllEnemies
            => allUnits.Where(unit => unit.Side == CombatSide.Enemy);

        public IEnumerable<CombatUnit> ValidEnemies
            => allUnits.Where(unit => unit.Side == CombatSide.Enemy && unit.IsUnitValid());

        /// <summary>
        /// The ...Of helpers are relative to the given unit. For an enemy unit, its allies are the
        /// enemy side and its enemies are the ally side.
        /// </summary>
        private IEnumerable<CombatUnit> AllAlliesOf(CombatUnit unit)
            => unit.Side == CombatSide.Ally ? AllAllies : AllEnemies;

        private IEnumerable<CombatUnit> ValidAlliesOf(CombatUnit unit)
            => unit.Side == CombatSide.Ally ? ValidAllies : ValidEnemies;

        private IEnumerable<CombatUnit> AllEnemiesOf(CombatUnit unit)
            => unit.Side == CombatSide.Ally ? AllEnemies : AllAllies;

        private IEnumerable<CombatUnit> ValidEnemiesOf(CombatUnit unit)
            => unit.Side == CombatSide.Ally ? ValidEnemies : ValidAllies;

        /// <summary>
        /// Set in UpdateCombat when an activated unit is picked, and cleared at the end of
        /// ResolveTurn, so it is null between turns.
        /// </summary>
        [CanBeNull]
        public CombatUnit ActiveUnit { get; private set; }

        /// <summary>
        /// Kept in allUnits order, so allies are considered before enemies when several units are
        /// activated at once.
        /// </summary>
        private IEnumerable<CombatUnit> ActivatedUnits
            => allUnits.Where(unit => unit.IsActivated);

        /// <summary>
        /// Finds the target's slot within the opposing side and returns that side's valid units
        /// ordered outward from it. With no target, the plain side query is returned. The slot is
        /// computed when this method runs, but the units are only read when the result is
        /// enumerated. Example: with allyCount 3 and a target at index 5, the slot is 2, and the
        /// enumeration reads indexes 5, 3, 7, 4, 6 and 8 within the enemy block.
        /// </summary>
        private IEnumerable<CombatUnit> ValidEnemiesOfUnitByAdjacency(CombatUnit caster, CombatUnit target)
        {
            if (target == null)
            {
                return ValidEnemiesOf(caster);
            }

            // Opponents of an ally begin at allyCount; opponents of an enemy begin at 0.
            var casterStartIndex = caster.Side == CombatSide.Ally ? allyCount : 0;
            // IndexOf returns -1 for a unit not in allUnits, which gives a negative slot and the
            // exception in the default case once the result is enumerated.
            var targetUnitIndex  = allUnits.IndexOf(target);

            return ValidUnitOrderedByAdjacency(targetUnitIndex - casterStartIndex, casterStartIndex);
        }

        /// <summary>
        /// Works like the enemy version, but the block is the caster's own side and the order
        /// starts at the targeted ally's slot.
        /// </summary>
        private IEnumerable<CombatUnit> ValidAlliesOfUnitByAdjacency(CombatUnit caster, CombatUnit target)
        {
            if (target == null)
            {
                return ValidAlliesOf(caster);
            }

            var casterStartIndex = caster.Side == CombatSide.Ally ? 0 : allyCount;
            var targetUnitIndex  = allUnits.IndexOf(target);

            return ValidUnitOrderedByAdjacency(targetUnitIndex - casterStartIndex, casterStartIndex);
        }

        /// <summary>
        /// Yields the valid units of one side in a fixed order that starts at the slot
        /// firstUnitIndex (0 to 5, relative to the side's first index indexOffset). The orders are
        /// hard-coded per slot; for example slot 1 gives slots 1, 3, 0, 5, 2, 4. Each slot is
        /// checked against the end of the side it walks before it is read (allyCount for the
        /// allies, allyCount + enemyCount for the enemies).
        /// </summary>
        private IEnumerable<CombatUnit> ValidUnitOrderedByAdjacency(int firstUnitIndex, int indexOffset)
        {
            // An offset inside the ally block walks up to allyCount; any other offset walks the
            // enemy block up to allyCount + enemyCount. Because this is an iterator, both counts
            // are read when enumeration starts, not when the method is called.
            var sideEnd = indexOffset < allyCount ? allyCount : allyCount + enemyCount;

            switch (firstUnitIndex)
            {
                // Slot 0 walks the side in plain index order.
                case 0:
                {
                    if (indexOffset < sideEnd && allUnits[indexOffset].IsUnitValid())
                    {
                        yield return allUnits[indexOffset];
                    }

                    if (indexOffset + 1 < sideEnd && allUnits[indexOffset + 1].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 1];
                    }

                    if (indexOffset + 2 < sideEnd && allUnits[indexOffset + 2].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 2];
                    }

                    if (indexOffset + 3 < sideEnd && allUnits[indexOffset + 3].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 3];
                    }

                    if (indexOffset + 4 < sideEnd && allUnits[indexOffset + 4].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 4];
                    }

                    if (indexOffset + 5 < sideEnd && allUnits[indexOffset + 5].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 5];
                    }

                    break;
                }
                case 1:
                {
                    if (indexOffset + 1 < sideEnd && allUnits[indexOffset + 1].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 1];
                    }

                    if (indexOffset + 3 < sideEnd && allUnits[indexOffset + 3].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 3];
                    }

                    if (indexOffset < sideEnd && allUnits[indexOffset].IsUnitValid())
                    {
                        yield return allUnits[indexOffset];
                    }

                    if (indexOffset + 5 < sideEnd && allUnits[indexOffset + 5].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 5];
                    }

                    if (indexOffset + 2 < sideEnd && allUnits[indexOffset + 2].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 2];
                    }

                    if (indexOffset + 4 < sideEnd && allUnits[indexOffset + 4].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 4];
                    }

                    break;
                }
                // Slot 2 gives 2, 0, 4, then 1, 3, 5, so the even slots come first.
                case 2:
                {
                    if (indexOffset + 2 < sideEnd && allUnits[indexOffset + 2].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 2];
                    }

                    if (indexOffset < sideEnd && allUnits[indexOffset].IsUnitValid())
                    {
                        yield return allUnits[indexOffset];
                    }

                    if (indexOffset + 4 < sideEnd && allUnits[indexOffset + 4].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 4];
                    }

                    if (indexOffset + 1 < sideEnd && allUnits[indexOffset + 1].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 1];
                    }

                    if (indexOffset + 3 < sideEnd && allUnits[indexOffset + 3].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 3];
                    }

                    if (indexOffset + 5 < sideEnd && allUnits[indexOffset + 5].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 5];
                    }

                    break;
                }
                // Slot 3 gives 3, 5, 1, then 0, 2, 4, so the odd slots come first.
                case 3:
                {
                    if (indexOffset + 3 < sideEnd && allUnits[indexOffset + 3].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 3];
                    }

                    if (indexOffset + 5 < sideEnd && allUnits[indexOffset + 5].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 5];
                    }

                    if (indexOffset + 1 < sideEnd && allUnits[indexOffset + 1].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 1];
                    }

                    if (indexOffset < sideEnd && allUnits[indexOffset].IsUnitValid())
                    {
                        yield return allUnits[indexOffset];
                    }

                    if (indexOffset + 2 < sideEnd && allUnits[indexOffset + 2].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 2];
                    }

                    if (indexOffset + 4 < sideEnd && allUnits[indexOffset + 4].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 4];
                    }

                    break;
                }
                // Slot 4 gives 4, 2, 0, then 1, 3, 5.
                case 4:
                {
                    if (indexOffset + 4 < sideEnd && allUnits[indexOffset + 4].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 4];
                    }

                    if (indexOffset + 2 < sideEnd && allUnits[indexOffset + 2].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 2];
                    }

                    if (indexOffset < sideEnd && allUnits[indexOffset].IsUnitValid())
                    {
                        yield return allUnits[indexOffset];
                    }

                    if (indexOffset + 1 < sideEnd && allUnits[indexOffset + 1].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 1];
                    }

                    if (indexOffset + 3 < sideEnd && allUnits[indexOffset + 3].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 3];
                    }

                    if (indexOffset + 5 < sideEnd && allUnits[indexOffset + 5].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 5];
                    }

                    break;
                }
                // Slot 5 gives 5, 3, 1, then 0, 2, 4.
                case 5:
                {
                    if (indexOffset + 5 < sideEnd && allUnits[indexOffset + 5].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 5];
                    }

                    if (indexOffset + 3 < sideEnd && allUnits[indexOffset + 3].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 3];
                    }

                    if (indexOffset + 1 < sideEnd && allUnits[indexOffset + 1].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 1];
                    }

                    if (indexOffset < sideEnd && allUnits[indexOffset].IsUnitValid())
                    {
                        yield return allUnits[indexOffset];
                    }

                    if (indexOffset + 2 < sideEnd && allUnits[indexOffset + 2].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 2];
                    }

                    if (indexOffset + 4 < sideEnd && allUnits[indexOffset + 4].IsUnitValid())
                    {
                        yield return allUnits[indexOffset + 4];
                    }

                    break;
                }
                // Any slot outside 0 to 5 throws here, such as -1 from a target missing from
                // allUnits or a negative slot from a target on the wrong side. Because the method
                // is an iterator, the exception surfaces when the result is first enumerated, not
                // at the call.
                default:
                    throw new IndexOutOfRangeException($"firstUnitIndex:{firstUnitIndex} indexOffset:{indexOffset} allUnits.Count:{allUnits.Count}");
            }
        }

        /// <summary>
        /// Compares the world x positions of the valid enemies. First throws
        /// InvalidOperationException when no enemy is valid.
        /// </summary>
        public CombatUnit GetLeftmostEnemy()
        {
            return ValidEnemies.OrderBy(unit => unit.transform.position.x).First();
        }

        /// <summary>
        /// Mirror of GetLeftmostEnemy, with the same exception when no enemy is valid.
        /// </summary>
        public CombatUnit GetRightmostEnemy()
        {
            return ValidEnemies.OrderByDescending(unit => unit.transform.position.x).First();
        }

        #endregion

        #region Component Initialisation

        /// <summary>
        /// The order here matters. The anchors are shifted by the side counts of the combat
        /// description before the units are placed at them, and units must exist before the pool
        /// size is taken from the side counts. onCombatStart is invoked last, after every ability
        /// has subscribed to it.
        /// </summary>
        private void Start()
        {
            // Overrides any inspector value for the debug flag at the start of every combat.
            CanControlEnemy = false;

            // Both objects must exist in the loaded scene under these exact names, or the
            // GetComponent calls below fail on a null reference.
            var background = GameObject.Find("Background");
            var foreground = GameObject.Find("Foreground");

            backgroundSpriteRenderer = background.GetComponent<SpriteRenderer>();
            foregroundSpriteRenderer = foreground.GetComponent<SpriteRenderer>();

            // remove legacy mouse clicks from previous war menu
            ClearEvents();

            // Preload battle asset
            AssetManager.instance.LoadAsset<SpriteAtlas>(AssetManager.instance.combatBundleName, "combat",
                AssetManager.instance.combatDirectory, ".spriteatlas");

            // Keeps the scene's own background sprite when the description supplies none.
            if (GameManager.Instance.CombatDescription.Background != null)
            {
                backgroundSpriteRenderer.sprite =
                    GameManager.Instance.CombatDescription.Background;
            }

            CustomAbilityUi.Populate(GetComponentInChildren<Canvas>(true), actionButtonPrefab, actionBar,
                abilitiesBar, genericAbilityBar);
            InitBackgroundAndAnchors();
            InitCombatUnits();

            // One pooled instance per slot of the larger side. For 3 allies and 5 enemies, each
            // pool starts with 5.
            var poolSize = (ushort)Math.Max(allyCount, enemyCount);
            missTextPool       = new PrefabPool(missText, poolSize, this);
            evadeTextPool      = new PrefabPool(evadeText, poolSize, this);
            critTextPool       = new PrefabPool(critText, poolSize, this);
            resistTextPool     = new PrefabPool(resistText, poolSize, this);
            damageNumbersPool  = new PrefabPool(damageNumbers, poolSize, this);

            InitCombatAudio();

            // The darkener fades these two scene sprites along with the non-involved units during
            // an ability; ResolveTurn brightens them again.
            darkener = new CombatDarkener(this);
            darkener.AddFadingSprites(backgroundSpriteRenderer);
            darkener.AddFadingSprites(foregroundSpriteRenderer);

            onCombatStart();
        }
        /// <summary>
        /// Sets the foreground from the description even when that value is null, and recentres the
        /// camera before the anchors are shifted.
        /// </summary>
        private void InitBackgroundAndAnchors()
        {
            foregroundSpriteRenderer.sprite = GameManager.instance.CombatDescription.Foreground;

            NewCamera.SetCameraPosition(Vector3.zero);

            // adjust anchors
            //adjust enemy anchors
            var offset = (enemyAnchors[0].position - enemyAnchors[1].position) / 2;

            // The side counts come from the combat description, as no unit is placed yet.
            if (GameManager.Instance.CombatDescription.Enemies.Count % 2 != 0)
            {
                // Move enemies towards right
                foreach (var anchor in enemyAnchors)
                {
                    // Shifts each anchor by half the spacing between anchors 0 and 1, in the
                    // direction from anchor 1 to anchor 0. Example: anchors at x 4 and x 2 give an
                    // offset of 1, so every enemy anchor moves 1 along x. The shift is applied to
                    // the scene transforms themselves.
                    anchor.position += offset;
                }
            }

            // adjust ally anchors
            offset = (allyAnchors[0].position - allyAnchors[1].position) / 2;

            // The player counts toward the ally side unless DisablePlayer is set, which matches
            // allyCount. Example: two companions plus the player make 3, so the ally anchors
            // shift.
            if ((GameManager.Instance.CombatDescription.Allies.Count
                 + (GameManager.Instance.CombatDescription.DisablePlayer ? 0 : 1)) % 2 != 0)
            {
                // Move party towards left
                foreach (var anchor in allyAnchors)
                {
                    anchor.position += offset;
                }
            }
        }

        /// <summary>
        /// Leaves the current music unchanged when no AudioManager instance exists.
        /// </summary>
        private static void InitCombatAudio()
        {
            if (AudioManager.Instance == null)
            {
                return;
            }

            AudioManager.Instance.ChangeMusicTo(Music.Combat);
        }

        /// <summary>
        /// The side counts are set from the description before any unit exists, and the list is
        /// pre-sized to their sum.
        /// </summary>
        private void InitCombatUnits()
        {
            enemyCount = GameManager.Instance.CombatDescription.Enemies.Count();
            allyCount  = GameManager.Instance.CombatDescription.Allies.Count +
                         (GameManager.instance.CombatDescription.DisablePlayer ? 0 : 1);

            allUnits = new List<CombatUnit>(allyCount + enemyCount);

            if (!GameManager.instance.CombatDescription.DisablePlayer)
            {
                // The player is created first so it sits at index 0, which EndCombat relies on
                // through AllAllies.First().
                InstantiateCombatUnit(GameManager.Status.Player, CombatSide.Ally);
            }

            foreach (var ally in GameManager.Instance.CombatDescription.Allies)
            {
                InstantiateCombatUnit(ally, CombatSide.Ally);
            }

            foreach (var enemy in GameManager.Instance.CombatDescription.Enemies)
            {
                InstantiateCombatUnit(enemy, CombatSide.Enemy);
            }

            // Want to ensure that all units have been instantiated before starting their skills
            // But the player does need to have its masks grabbed before the skill
            foreach (var unit in allUnits)
            {
                // Each unit's handlers are appended to onCombatStart in allUnits order, so the
                // combat-start events fire for allies first.
                PostInstantiateCombatUnitAbilities(unit);
            }

            // The starting buffs have already been applied to the allies created above. After
            // clearing, a unit added later through RuntimeAddUnit gets none.
            GameManager.Status.StartingBuffs.Clear();
        }

        /// <summary>
        /// Drops handlers from any earlier combat. The two Action delegates get an empty body, so
        /// invoking them never throws NullReferenceException when nothing has subscribed.
        /// </summary>
        private void ClearEvents()
        {
            onCombatStart = onCombatEnd = () => { };
            onTurnEnd                   = null;
        }

        /// <summary>
        ///     Create a prefab from the CombatUnit in this game, then handles
        ///     its position.
        /// </summary>
        private void InstantiateCombatUnit(MonsterStats stats, CombatSide side)
        {
            // The number of units already on that side picks both the anchor slot and the name
            // suffix. Example: the third enemy uses enemyAnchors[2] and gets [2] in its name.
            var sideUnitCount = (side == CombatSide.Ally)
                                    ? AllAllies.Count()
                                    : AllEnemies.Count();

            var nextAnchor = side == CombatSide.Ally ? allyAnchors[sideUnitCount] : enemyAnchors[sideUnitCount];

            // apply combatMonsterPositionModifier to x and y coords for unit position
            var anchorPoint = nextAnchor.position;
            // The other side's anchor at the same index becomes the unit's OppositeAnchorPoint.
            var oppositeAnchorPoint = ((side != CombatSide.Enemy) ? enemyAnchors[sideUnitCount] : allyAnchors[sideUnitCount]).position;
            // The description's UnitOffset moves both points by the same x and y.
            var offset = GameManager.Instance.CombatDescription.UnitOffset;

            anchorPoint.x += offset.x;
            anchorPoint.y += offset.y;

            oppositeAnchorPoint.x += offset.x;
            oppositeAnchorPoint.y += offset.y;

            var go = Instantiate(combatUnitPrefab, anchorPoint, Quaternion.identity);

            go.name = $"{stats.Name}[{sideUnitCount}]";

            var unit = go.GetComponent<CombatUnit>();

            unit.Side             = side;
            unit.AnchorPoint      = anchorPoint;
            unit.OppositeAnchorPoint = oppositeAnchorPoint;
            unit.CombatManager    = this;

            unit.Stats = stats;

            // Floor scaling uses a factor of (floor - 1) * 0.2 + (playerLevel + 1) * 0.01. For
            // example, floor 3 with player level 9 gives 0.4 + 0.1 = 0.5, so each stat grows by
            // 50%. Bosses and floor 1 are skipped.
            if (stats.Type != MonsterType.Boss)
                if (side == CombatSide.Enemy && GameManager.Status.CurrentFloor > 1.0f)
                {

                    // The same factor raises Physique, Stamina, Intuition and Swiftness, and then
                    // the XP reward. Allies never scale.
                    unit.Stats[StatModifiers.Physique, false, false] += unit.Stats[StatModifiers.Physique, false, false] * ((GameManager.Status.CurrentFloor - 1.0f) * 0.2f + ((GameManager.Status.Player.level + 1) * 0.01f));
                    unit.Stats[StatModifiers.Stamina, false, false] += unit.Stats[StatModifiers.Stamina, false, false] * ((GameManager.Status.CurrentFloor - 1.0f) * 0.2f + ((GameManager.Status.Player.level + 1) * 0.01f));
                    unit.Stats[StatModifiers.Intuition, false, false] += unit.Stats[StatModifiers.Intuition, false, false] * ((GameManager.Status.CurrentFloor - 1.0f) * 0.2f + ((GameManager.Status.Player.level + 1) * 0.01f));
                    unit.Stats[StatModifiers.Swiftness, false, false] += unit.Stats[StatModifiers.Swiftness, false, false] * ((GameManager.Status.CurrentFloor - 1.0f) * 0.2f + ((GameManager.Status.Player.level + 1) * 0.01f));

                    // FloorToInt drops the fraction. Example: a reward of 15 at factor 0.5 becomes
                    // 22.5, which is stored as 22.
                    unit.Stats.XPReward = Mathf.FloorToInt(unit.Stats.XPReward + (unit.Stats.XPReward * ((GameManager.Status.CurrentFloor - 1.0f) * 0.2f + ((GameManager.Status.Player.level + 1) * 0.01f))));
                }
            // Initialization runs after scaling, so it sees the raised stats.
            unit.Initialization();

            if (side == CombatSide.Ally)
            {
                // Every starting buff goes on every ally with a fixed Value of 0.1 and a Duration
                // of 2, whatever the kind of buff.
                for (int i = 0; i < GameManager.Status.StartingBuffs.Count; i++)
                {
                    Buff b = BuffFactory.GetBuff(GameManager.Status.StartingBuffs[i]);
                    b.Value = 0.1f;
                    b.Duration = 2;
                    unit.AddEffect(b);
                }
            }

            // Allies are inserted right after the last ally, which shifts every enemy up one
            // index; enemies are appended at the end. This keeps the layout described on allUnits.
            allUnits.Insert(side == CombatSide.Ally ? AllAllies.Count() : allUnits.Count, unit);
        }

        /// <summary>
        /// Copies the profile's abilities onto the unit and gives each one a cooldown slot at the
        /// same index. All slots start at 0, so every ability is ready on the unit's first turn.
        /// </summary>
        private void PostInstantiateCombatUnitAbilities(CombatUnit unit)
        {
            var skills = unit.Stats.Profile.GetAbilities();
            unit.Cooldowns = new List<int>(new int[skills.Count()]);

            foreach (var ability in skills)
            {
                unit.Abilities.Add(ability);
                // Each ability gets one start handler and one end handler. The closures capture
                // this iteration's unit and ability.
                ability.Initialise(unit);

                onCombatStart += delegate { ability.OnCombatStartEvent(unit); };
                onCombatEnd += delegate { ability.OnCombatEndEvent(unit); };
            }

            var profile = unit.Stats.Profile;
            // A profile without its own CustomUi falls back to the inspector's defaultUi.
            var ui      = profile.CustomUi ?? defaultUi;

            // The unit's three UI hooks are bound to the chosen UI object. UpdateCombat opens the
            // UI when a turn starts, and ResolveTurn closes it when the turn ends.
            unit.OnUnitTurnUi = ui.OnUnitTurnEvent;
            unit.OnUnitUiOpen = ui.OnShowEvent;
            unit.OnUnitUiClose = ui.OnHideEvent;

            unit.RetaliationAbility = profile.RetaliationSkill;

            // Abilities.First() throws for a profile with no abilities. A retaliation skill that
            // is also the first ability is skipped here because the loop above already initialised
            // it, and so is a profile without one.
            if (unit.RetaliationAbility != null && unit.RetaliationAbility != unit.Abilities.First())
            {
                unit.RetaliationAbility.Initialise(unit);
            }
        }

        #endregion

        #region Combat logic functions

        private void StartCombat()
        {
            onCombatStart();
        }

        /// <summary>
        /// The turn enumerators are stepped by hand from here rather than run as Unity coroutines.
        /// </summary>
        private void Update()
        {
            UpdateFastForward();
            UpdateCombat();
        }

        private static void UpdateFastForward()
        {
            // A timeScale of 0 or less is left alone, so a pause is not undone.
            if (Time.timeScale <= 0.0f)
            {
                return;
            }

            // Reset every frame, so any non-zero timeScale set elsewhere lasts only one frame.
            // Holding Space doubles the speed, which also shortens holds, since they count scaled
            // deltaTime.
            Time.timeScale = 1.0f;

            if (Input.GetKey(KeyCode.Space))
            {
                Time.timeScale = 2.0f;
                return;
            }
        }

        /// <summary>
        /// Value that idleTurnPassing restarts from each time a unit takes its turn.
        /// </summary>
        private const float IdleTurnPassingAcceleration = 1f;

        /// <summary>
        /// Grows by one for every frame in which no activated unit can act, and is passed to every
        /// unit's IdleTurnPassing. Example: after three idle frames it is 4.
        /// </summary>
        private float        idleTurnPassing;
        /// <summary>
        /// The enumerator of the current turn, with any retaliation appended. It is null until an
        /// ability and its targets are confirmed, and is cleared again in ResolveTurn.
        /// </summary>
        private MultipleEnumerator activeUnitRoutine;
        /// <summary>
        /// Enumerator of a passive ability queued by UnitReady. While it exists, it runs ahead of
        /// turn selection.
        /// </summary>
        private MultipleEnumerator passiveUnitTurnStartRoutine;

        /// <summary>
        /// Single targets chosen by a click, by smart targeting or by the AI. They persist across
        /// frames until the ability starts or the selection is cancelled.
        /// </summary>
        private CombatUnit      targetedAlly;
        private CombatUnit      targetedEnemy;
        private CombatUnit      passiveUnit;
        /// <summary>
        /// Ability picked through SetPendingAbility. It is cleared when it is used, cancelled or
        /// found invalid.
        /// </summary>
        private AbilityNew      pendingAbilitySelection;
        private AbilityNew      passiveAbility;
        /// <summary>
        /// Seconds of scaled time left before UpdateCombat resumes.
        /// </summary>
        private float           holdTimeRemaining;

        /// <summary>
        /// Built from onTurnEnd in ResolveTurn and stepped until it finishes, before the turn is
        /// closed.
        /// </summary>
        private DelegateEnumerator endOfTurnRoutine;

        public void UnitReady(CombatUnit unit)
        {
            // While any other unit is activated, this unit's Activation is set to one below
            // TurnTime instead, and no passive is queued.
            if (ActivatedUnits.Count(u => u != unit) > 0)
            {
                unit.Activation = unit.TurnTime - 1;
                return;
            }

            // Check units for passives
            var passive = unit.Abilities.FirstOrDefault(ability => ability.IsPassive);

            // Only the first passive ability is considered, and only when its cooldown slot is 0.
            // Its enumerator gets the unit's valid enemies and allies as deferred queries.
            if (passive && unit.Cooldowns[unit.Abilities.IndexOf(passive)] == 0)
            {
                passiveUnit = unit;
                passiveAbility = passive;
                passiveUnitTurnStartRoutine = new MultipleEnumerator(
                    passive.OnAbilityEvents(unit, ValidEnemiesOf(unit), ValidAlliesOf(unit)));
            }
        }

        /// <summary>
        /// Only stores the ability. The next UpdateCombatUnitTurn checks it and resolves its
        /// targets.
        /// </summary>
        public void SetPendingAbility(AbilityNew ability, int buttonIndex)
        {
            pendingAbilitySelection = ability;
        }

        /// <summary>
        /// A click on a side that is not currently being targeted is ignored.
        /// </summary>
        public void SetPendingTarget(CombatUnit target)
        {
            if (target.Side == CombatSide.Ally && IsTargetingAllies)
            {
                targetedAlly = target;
            }
            else if (target.Side == CombatSide.Enemy && IsTargetingEnemies)
            {
                targetedEnemy = target;
            }
        }

        /// <summary>
        /// The Display methods spawn a pooled prefab slightly above the target with random
        /// horizontal jitter, so repeated popups on one unit do not land in exactly the same place.
        /// </summary>
        public void DisplayMissingText(CombatUnit target)
        {
            missTextPool.Create(GetNonOverlappingPrefabPoint(target.transform.position));
        }

        public void DisplayEvadedText(CombatUnit target)
        {
            evadeTextPool.Create(GetNonOverlappingPrefabPoint(target.transform.position));
        }

        public void DisplayCritText(CombatUnit target)
        {
            critTextPool.Create(GetNonOverlappingPrefabPoint(target.transform.position));
        }

        public void DisplayResistText(CombatUnit target)
        {
            resistTextPool.Create(GetNonOverlappingPrefabPoint(target.transform.position));
        }

        public void DisplayDamageNumbers(CombatUnit target, float damage)
        {
            var go = damageNumbersPool.Create(GetNonOverlappingPrefabPoint(target.transform.position));
            var floatingDigits = go.GetComponent<FloatingDigits>();

            floatingDigits.Display(damage, false);
        }

        /// <summary>
        /// Shares the damage-number pool and differs from DisplayDamageNumbers only in passing true
        /// to Display.
        /// </summary>
        public void DisplayHealingNumbers(CombatUnit target, float damage)
        {
            var go = damageNumbersPool.Create(GetNonOverlappingPrefabPoint(target.transform.position));
            var floatingDigits = go.GetComponent<FloatingDigits>();

            floatingDigits.Display(damage, true);
        }

        /// <summary>
        /// Shared scratch vector. Its z stays 0, so each popup keeps the origin's z.
        /// </summary>
        private static Vector3 overlappingOffset = Vector3.zero;

        /// <summary>
        /// Example: an origin of (3, 0, 0) gives x between 2.75 and 3.25, y 1.2 and z 0.
        /// </summary>
        private static Vector3 GetNonOverlappingPrefabPoint(Vector3 origin)
        {
            overlappingOffset.x = UnityEngine.Random.Range(-0.25f, 0.25f);
            overlappingOffset.y = 1.2f;

            return origin + overlappingOffset;
        }

        /// <summary>
        /// Per frame, in order: wait out a hold, stop if the encounter has ended, finish a queued
        /// passive, pick a unit to act, or advance the active unit's turn. A passive that finishes
        /// falls through to turn selection in the same frame; the other steps return early.
        /// </summary>
        private void UpdateCombat()
        {
            // Ignore any updates on hold
            if (holdTimeRemaining > 0.0f)
            {
                holdTimeRemaining -= Time.deltaTime;
                return;
            }

            // The win and loss check waits while a turn enumerator exists, so a killing blow's
            // events and end-of-turn step finish before the reward window opens.
            if (activeUnitRoutine == null && TryIsEncounterComplete())
            {
                return;
            }

            if (passiveUnitTurnStartRoutine != null)
            {
                // The routine is stepped twice per frame, the second MoveNext in the else branch.
                // A non-null Current counts as finished.
                if (passiveUnitTurnStartRoutine.Current != null ||
                    !passiveUnitTurnStartRoutine.MoveNext())
                {
                    // On completion the passive's cooldown starts and the queued state is cleared.
                    // The frame then continues to turn selection.
                    var index = passiveUnit.Abilities.IndexOf(passiveAbility);

                    passiveUnit.Cooldowns[index] = passiveAbility.CooldownTurns;

                    passiveUnit = null;
                    passiveAbility = null;
                    passiveUnitTurnStartRoutine = null;
                }
                else
                {
                    passiveUnitTurnStartRoutine.MoveNext();
                    return;
                }
            }

            if (ActiveUnit == null)
            {
                // Activated units are scanned in allUnits order. A unit that cannot act loses its
                // turn: its cooldowns tick, its buffs update and its Activation returns to 0.
                foreach (var unit in ActivatedUnits)
                {
                    if (!unit.IsUnitActivatable())
                    {
                        unit.TickCooldowns();
                        unit.UpdateBuffsPostAttack();
                        unit.Activation = 0;

                        continue;
                    }

                    // The first unit that can act becomes ActiveUnit. Its UI opens only when
                    // IsUiEligable allows it.
                    ActiveUnit = unit;

                    if (IsUiEligable())
                    {
                        // ui here
                        unit.OnUnitTurnUi(unit);
                        unit.OnUnitUiOpen();
                    }

                    idleTurnPassing = IdleTurnPassingAcceleration;
                    return;
                }

                // Reached only when no activated unit could act this frame.
                idleTurnPassing++;

                // Every unit gets the tick, including units that fail IsUnitValid.
                foreach (var unit in allUnits)
                {
                    unit.IdleTurnPassing(idleTurnPassing);
                }

                return;
            }

            UpdateCombatUnitTurn(ActiveUnit);
        }

        /// <summary>
        /// Runs once per frame for ActiveUnit. Until an enumerator exists, it tries to obtain an
        /// ability and targets. After that, it steps the enumerator until ResolveTurn.
        /// </summary>
        private void UpdateCombatUnitTurn(CombatUnit unit)
        {
            if (activeUnitRoutine == null)
            {
                var ability = GetSelectedAbilityAndTarget(unit);

                // Null means no usable ability has been chosen yet, so the turn waits.
                if (ability == null)
                {
                    return;
                }

                // The ability bar closes as soon as an ability is chosen; a cancel reopens it.
                unit.OnUnitUiClose();

                IEnumerable<CombatUnit> enemyTargets;
                IEnumerable<CombatUnit> alliedUnits;

                CombatUnit interceptor;

                // While a single target is still missing, this frame handles hover, clicks and
                // cancel input, and the same check repeats on the next frame.
                if (!TryGetTargetsFromAbility(unit, ability, out enemyTargets, out alliedUnits, out interceptor))
                {
                    UpdateUnitsTargeting();
                    TryCancelSelectionAbilityAndTarget();

                    return;
                }

                // The cooldown starts when the ability is committed, before its effects run.
                unit.Cooldowns[unit.Abilities.IndexOf(ability)] = ability.CooldownTurns;
                GameManager.instance.EnemyTargeting = GameManager.instance.AllyTargeting = false;
                unit.HideUnitBars();

                var alliedTargets = Enumerable.Empty<CombatUnit>();
                var singleEnemyTargets = Enumerable.Empty<CombatUnit>();

                if (ability.IsTargetingAllies)
                {
                    // A single-ally ability affects only the clicked ally; any other ally ability
                    // affects every valid ally in adjacency order.
                    alliedTargets = ability.IsTargetSingleAlly
                                        ? targetedAlly.Yield()
                                        : alliedUnits;
                }

                if (ability.IsTargetingEnemies)
                {
                    // A single-enemy ability reaches the first SingleTargetAoeCount units of the
                    // adjacency order. Example: a count of 2 aimed at slot 1 of four enemies
                    // reaches slots 1 and 3 when both are valid.
                    singleEnemyTargets = ability.IsTargetSingleEnemy
                                             ? enemyTargets.Take(ability.SingleTargetAoeCount)
                                             : enemyTargets;
                }

                // Everyone except the caster, the affected targets and the interceptor is faded.
                // The query is deferred, and its filter reads targetedEnemy and targetedAlly,
                // which are cleared further down in this method.
                var darkenUnits = allUnits
                                .Except(alliedTargets)
                                .Except(singleEnemyTargets)
                                .Except(interceptor.Yield())
                                .Where(u => u != unit
                                            && u != targetedEnemy
                                            && u != targetedAlly);

                darkener.SetFadingUnits(darkenUnits);
                darkener.Darken();

                // Only the truncated single-target list gets the targeted event. The ability
                // itself receives the full enemyTargets list.
                foreach (var singleEnemyTarget in singleEnemyTargets)
                {
                    singleEnemyTarget.OnUnitTargetedEvent(singleEnemyTarget, unit);
                }

                activeUnitRoutine = new MultipleEnumerator(ability.OnAbilityEvents(unit, enemyTargets, alliedUnits));

                if (interceptor != null)
                {
                    // The interceptor answers with its RetaliationAbility aimed at the caster. Its
                    // first valid ally that carries Interception is passed as the ally list.
                    activeUnitRoutine.Append(interceptor.RetaliationAbility.OnAbilityEvents(
                        interceptor, unit.Yield(),
                        ValidAlliesOf(interceptor).First(u => u.AffectedBy(BuffClass.Interception))
                                                  .Yield()));
                }

                // Selection state is cleared only after the enumerator exists, so later frames
                // step the enumerator instead of choosing again.
                pendingAbilitySelection = null;
                IsTargetingEnemies      = IsTargetingAllies = false;

                targetedEnemy = targetedAlly = null;
            }

            // Uses the same stepping as the passive routine: up to two MoveNext calls per frame,
            // and a non-null Current or an exhausted enumerator ends the turn. ResolveTurn is then
            // called again each frame until its end-of-turn routine is done.
            if (activeUnitRoutine.Current != null || !activeUnitRoutine.MoveNext())
            {
                ResolveTurn();
                return;
            }

            activeUnitRoutine.MoveNext();
        }

        /// <summary>
        /// Handles hover and clicks while a single target is missing. The hover flags are reset,
        /// then the first valid unit whose sprite contains the mouse sets its side's flag and, on a
        /// left click, becomes the pending target. Allies are checked before enemies, and only one
        /// unit is handled per frame.
        /// </summary>
        private void UpdateUnitsTargeting()
        {
            GameManager.instance.AllyTargeting = GameManager.instance.EnemyTargeting = false;

            var point = NewCamera.ScreenToWorldPoint(Input.mousePosition);

            if (IsTargetingAllies)
            {
                foreach (var ally in ValidAllies)
                {
                    // Ignore this unit as a target
                    if (pendingAbilitySelection != null
                        && !pendingAbilitySelection.CanTargetSelf
                        && ally == ActiveUnit)
                    {
                        continue;
                    }

                    if (!ally.IsPointInSprite(point))
                    {
                        continue;
                    }

                    GameManager.instance.AllyTargeting = true;

                    if (Input.GetMouseButtonDown(0))
                    {
                        SetPendingTarget(ally);
                    }

                    return;
                }
            }

            if (IsTargetingEnemies)
            {
                foreach (var enemy in ValidEnemies)
                {
                    if (!enemy.IsPointInSprite(point))
                    {
                        continue;
                    }

                    GameManager.instance.EnemyTargeting = true;

                    if (Input.GetMouseButtonDown(0))
                    {
                        SetPendingTarget(enemy);
                    }

                    return;
                }
            }
        }

        /// <summary>
        /// Enemies without debug control choose a random valid ability and random targets. A Taunt
        /// effect forces the enemy target to the unit that cast it, and a self-targeting ability
        /// puts the caster in targetedEnemy.
        /// </summary>
        private AbilityNew GetSelectedAbilityAndTarget(CombatUnit caster)
        {
            if (caster.Side == CombatSide.Enemy && !CanControlEnemy)
            {
                var ability = caster.ValidAbilities.Random();

                if (ability.IsTargetingAllies)
                {
                    targetedAlly = ValidAlliesOf(caster).Random();
                }

                if (ability.IsTargetingEnemies)
                {
                    if (caster.AffectedBy(BuffClass.Taunt))
                    {
                        targetedEnemy = caster.EffectOfClass(BuffClass.Taunt).Caster;
                    }
                    else
                    {
                        targetedEnemy = ability.IsTargetingSelf
                                            ? caster
                                            : ValidEnemiesOf(caster).Random();
                    }
                }

                return ability;
            }

            // For the player, the pending ability is dropped when it is passive or still cooling
            // down.
            if (pendingAbilitySelection == null || IsAbilityInvalid(pendingAbilitySelection, caster))
            {
                pendingAbilitySelection = null;
                return null;
            }

            // Smart targeting
            if (pendingAbilitySelection.IsTargetingSelf)
            {
                // Smart targeting fills a target only when there is exactly one choice; otherwise
                // an earlier click stays in place.
                targetedAlly = caster;
            }
            else if (pendingAbilitySelection.IsTargetSingleAlly)
            {
                // Example: with CanTargetSelf and the caster as the only valid ally, the caster is
                // chosen. Without CanTargetSelf, a caster plus one other ally gives that other
                // ally.
                if (pendingAbilitySelection.CanTargetSelf && ValidAlliesOf(caster).Count() == 1)
                {
                    targetedAlly = ValidAlliesOf(caster).First();
                }
                else if (!pendingAbilitySelection.CanTargetSelf
                         && ValidAlliesOf(caster).Count(u => u != caster) == 1)
                {
                    targetedAlly = ValidAlliesOf(caster).Except(caster.Yield()).FirstOrDefault();
                }
            }

            // A lone valid enemy is picked without a click.
            if (pendingAbilitySelection.IsTargetSingleEnemy && ValidEnemiesOf(caster).Count() == 1)
            {
                targetedEnemy = ValidEnemiesOf(caster).First();
            }


            // ActiveUnit is the caster here, because this method runs only for ActiveUnit. A
            // self-target left over from an earlier pick is removed when the ability forbids it.
            if (targetedAlly == ActiveUnit && !pendingAbilitySelection.CanTargetSelf)
            {
                targetedAlly = null;
            }

            return pendingAbilitySelection;
        }

        /// <summary>
        /// A right click or Escape drops the pending ability and both targets, clears the prompt
        /// and reopens the unit UI. Without either input, nothing changes.
        /// </summary>
        private void TryCancelSelectionAbilityAndTarget()
        {
            if (!Input.GetMouseButtonDown(1) && !Input.GetKeyDown(KeyCode.Escape))
            {
                return;
            }

            pendingAbilitySelection = null;
            targetedAlly = targetedEnemy = null;

            PlayerMessage.Instance.ClearMessage();

            if (IsUiEligable())
            {
                // reopen the player ui when cancle one single atk;
                ActiveUnit.OnUnitUiOpen();
            }
        }

        /// <summary>
        /// A loss is checked before a win, so when both sides have no valid units the result is
        /// game over. forceWin skips the loss check. An open reward window counts as complete,
        /// which stops all further updates.
        /// </summary>
        private bool TryIsEncounterComplete(bool forceWin = false)
        {
            // Encounter is complete, don't update anything
            if (WindowManager.Instance.CombatRewardWindow.IsActive)
            {
                return true;
            }

            if (!ValidAllies.Any() && !forceWin)
            {
                SetGameOver();

                return true;
            }

            if (!ValidEnemies.Any() || forceWin)
            {
                SetCombatWon();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Computes the rewards once and shows them in the reward window. Training gives no rewards
        /// at all, cannotEarnXp withholds XP, and DisableNonXPRewards withholds korona and items.
        /// </summary>
        private void SetCombatWon()
        {
            GameManager.Status.CombatWon                            = true;
            EmergencyExitButton.SetActive(false);

            if (GameManager.instance.CombatDescription.Contest)
            {
                Instantiate(confetti, confettiPos, Quaternion.identity);
                GameManager.instance.CombatContest.WonRound();
            }

            if (!GameManager.Instance.CombatDescription.Training)
            {
                var exp = 0;

                var currency          = 0.0f;
                double moneyDrop      = 0;
                var rewardedItemNames = new List<string>();

                if (!cannotEarnXp)
                {
                    // XP should always be rewarded except for training
                    exp = AllEnemies.Sum(t => t.Stats.XPReward);
                    // XP sums XPReward over every enemy, including units that fail IsUnitValid.
                    // Example: 40 XP with an XPGain of 0.25 gives the player 40 + 10 = 50; each
                    // party monster uses its own XPGain.
                    GameManager.Status.Player.Xp           += exp + Mathf.CeilToInt(exp * GameManager.Status.Player.XPGain.Amount);

                    foreach (var monster in GameManager.Status.Party)
                    {
                        monster.Xp += exp + Mathf.CeilToInt(exp * monster.XPGain.Amount);
                    }
                }

                if (!GameManager.Instance.CombatDescription.DisableNonXPRewards)
                {
                    // Korona is a bonus
                    currency = AllEnemies.Aggregate(0.0f, (current, enemy) => current + enemy.Stats.KoronaReward);

                    // moneyDrop adds up the MoneyDrop effect of every held and worn item of the
                    // player and the party, with each slot gated by Inventory.Check.
                    var mPlayer = GameManager.Status.Player;
                    if (Inventory.Inventory.Check(mPlayer.HeldItem))
                    {
                        moneyDrop += mPlayer.HeldItem.Item.GetEffect(StatModifiers.MoneyDrop);
                    }

                    if (Inventory.Inventory.Check(mPlayer.WornItem))
                    {
                        moneyDrop += mPlayer.WornItem.Item.GetEffect(StatModifiers.MoneyDrop);
                    }

                    foreach (var mMonsterStats in GameManager.Status.Party)
                    {
                        if (Inventory.Inventory.Check(mMonsterStats.HeldItem))
                        {
                            moneyDrop += mMonsterStats.HeldItem.Item.GetEffect(StatModifiers.MoneyDrop);
                        }

                        if (Inventory.Inventory.Check(mMonsterStats.WornItem))
                        {
                            moneyDrop += mMonsterStats.WornItem.Item.GetEffect(StatModifiers.MoneyDrop);
                        }
                    }

                    // Example: 20 korona with a moneyDrop of 0.5 adds 30.
                    GameManager.Status.Currency.Korona += currency + currency * moneyDrop;

                    // Collects the ItemDrop effects in the same way. Each loot weight is then
                    // scaled by 1 + itemDropChance.
                    float itemDropChance = 0.0f;

                    if (Inventory.Inventory.Check(mPlayer.HeldItem))
                    {
                        itemDropChance += (float) mPlayer.HeldItem.Item.GetEffect(StatModifiers.ItemDrop);
                    }

                    if (Inventory.Inventory.Check(mPlayer.WornItem))
                    {
                        itemDropChance += (float) mPlayer.WornItem.Item.GetEffect(StatModifiers.ItemDrop);
                    }

                    foreach (var monster in GameManager.Status.Party)
                    {
                        if (Inventory.Inventory.Check(monster.HeldItem))
                        {
                            itemDropChance += (float) monster.HeldItem.Item.GetEffect(StatModifiers.ItemDrop);
                        }

                        if (Inventory.Inventory.Check(monster.WornItem))
                        {
                            itemDropChance += (float) monster.WornItem.Item.GetEffect(StatModifiers.ItemDrop);
                        }
                    }

                    var eggFound  = false;
                    var seedFound = false;

                    foreach (var enemy in AllEnemies)
                    {
                        // One loot entry is chosen per enemy using the scaled weights. Example: a
                        // weight of 0.2 with itemDropChance 0.5 becomes 0.3. A null result means
                        // that enemy drops nothing.
                        var lootItem = Ran<ItemChance>.Choose(enemy.Stats.LootTable.ToArray(),
                                                              enemy.Stats.LootTable.Select(t => t.Chance + itemDropChance * t.Chance).ToArray());

                        if (lootItem == null)
                        {
                            continue;
                        }

                        // An entry may hold several items. Across the whole combat, at most one
                        // item with Egg and one with Seeds in its code is kept, tested on the code
                        // before any RNG- replacement.
                        foreach (var item in lootItem.Item)
                        {
                            if (item.Code.Contains("Egg"))
                            {
                                if (eggFound)
                                {
                                    continue;
                                }

                                eggFound = true;
                            }

                            if (item.Code.Contains("Seeds"))
                            {
                                if (seedFound)
                                {
                                    continue;
                                }

                                seedFound = true;
                            }

                            var itemAdd = item.Code;

                            // Codes containing RNG- are swapped for a random seed, egg or
                            // common-tier item, in that order of tests.
                            if (itemAdd.Contains("RNG-"))
                            {
                                if (itemAdd.Contains("Seed"))
                                {
                                    itemAdd = Database.GetSeed().Code;
                                }
                                else if (itemAdd.Contains("Egg"))
                                {
                                    itemAdd = Database.GetEgg().Code;
                                }
                                else if (itemAdd.Contains("Item"))
                                {
                                    itemAdd = Database.GetRandomItem(ItemTier.Common).Code;
                                }
                            }

                            // Each kept item is added with quantity 1, and its trimmed name is
                            // listed for the reward window.
                            var reward = new InventoryEntry(1, Item.GetItem(itemAdd));
                            rewardedItemNames.Add(reward.Name.TrimWhiteSpace());

                            // Eggs get a fixed description before they are stored.
                            if (reward.Code.Contains("Egg"))
                            {
                                reward.Description = "Found in Dungeon";
                            }

                            Inventory.Inventory.AddItem(1, reward.Name, reward.Code, reward.Quality,
                                                        reward.Item.Stackeable, reward.Description, reward.Contents, reward.Item.Value, GameManager.Status.Inventory);
                        }
                    }
                }
                // The window shows only the player's XP including the player's bonus. Party
                // members may have received different amounts. The korona include the money-drop bonus.
                WindowManager.Instance.CombatRewardWindow.Component.SetRewards(true,
                    exp + Mathf.CeilToInt(exp * GameManager.Status.Player.XPGain.Amount),
                    Mathf.CeilToInt((float) (currency + currency * moneyDrop)),
                    rewardedItemNames.ToArray());
            }
            else
            {
                // A training win still opens the reward window, with nothing in it.
                WindowManager.Instance.CombatRewardWindow.Component.SetRewards(true, 0, 0, new string[0]);
            }
        }

        /// <summary>
        /// Cat enemies count even when they fail IsUnitValid. The encounter is then won at once
        /// with XP withheld, while korona and items still follow the usual rules.
        /// </summary>
        public void CatBellItemEvent()
        {
            if (AllEnemies.Any(unit => unit.Stats.Type == MonsterType.Cat))
            {
                cannotEarnXp = true;
                TryIsEncounterComplete(true);
            }
        }

        /// <summary>
        /// Unless DisableGameOver is set, a loss flags an exit to the menu and sets the return
        /// scene to Cloverton, which EndCombat then loads.
        /// </summary>
        private void SetGameOver()
        {
            GameManager.Status.CombatWon                            = false;
            EmergencyExitButton.SetActive(false);

            WindowManager.Instance.CombatRewardWindow.Component.SetRewards(false, 0, 0, new string[0]);

            if (!GameManager.Instance.CombatDescription.DisableGameOver)
            {
                GameManager.Status.Flags.ExitToMenu = true;

                GameManager.Instance.PreCombatSceneName = "Cloverton";
            }
            
        }

        /// <summary>
        /// Fleeing an Inescapable combat counts as a loss. Otherwise it goes through the win path,
        /// which sets CombatWon and grants rewards as for a victory. The party is emptied first
        /// when the combat started from Cloverton.
        /// </summary>
        public void AbortCombat()
        {
            GameManager.Instance.AllyTargeting  = GameManager.Instance.EnemyTargeting = false;

            if (GameManager.Instance.CombatDescription.Inescapable)
            {
                SetGameOver();

                return;
            }

            if (GameManager.Instance.PreCombatSceneName == "Cloverton")
            {
                GameManager.Status.Party.Clear();
            }
            SetCombatWon();
        }

        /// <summary>
        /// Runs the end handlers, copies HP back into the saved stats and loads the scene stored
        /// before combat. HP is truncated to an int and never saved below 1: an HP of 0.4 is saved
        /// as 1, and 12.9 as 12.
        /// </summary>
        public void EndCombat()
        {
            // clean the custom ui text when exit battle;
            CustomAbilityUi.OnCombatEnd();

            onCombatEnd();
            // start hp
            {
                // HP after the battle should carry over

                // Find the player unit, none where the player is disabled
                var playerUnit = GameManager.Instance.CombatDescription.DisablePlayer ? null : AllAllies.First();
                // The player is the first ally only because InitCombatUnits creates it first.
                if (playerUnit != null)
                    GameManager.Status.CurrentHP = (int) playerUnit.HP >= 1
                        ? (int) playerUnit.HP
                        : 1;

                foreach (var ally in AllAllies.Where(unit => unit != playerUnit))
                {
                    // NPC allies are matched in Companions by name; all others are matched in
                    // Monsters by ID.
                    var monsterStats = ally.Stats.Type != MonsterType.NPC
                                           ? GameManager.Status.Monsters.Find(mon => mon.ID == ally.Stats.ID)
                                           : GameManager.Status.Companions[ally.Stats.Name];

                    monsterStats.CurrentHealth = ally.HP >= 1
                                                     ? (int) ally.HP
                                                     : 1;
                }
            }
            // end hp
            LoadingScreenManager.LoadScene(GameManager.Instance.PreCombatSceneName);
        }

        /// <summary>
        /// Returns false and switches on targeting mode when a single-target ability lacks an
        /// acceptable candidate. Otherwise it fills the target lists in adjacency order and looks
        /// for an interceptor.
        /// </summary>
        private bool TryGetTargetsFromAbility(CombatUnit caster, AbilityNew ability,
                                              out IEnumerable<CombatUnit> enemyTargets, out IEnumerable<CombatUnit> alliedUnits,
                                              out CombatUnit interceptor)
        {
            if ((ability.IsTargetSingleEnemy && !ability.CanTargetCandidateEnemy(targetedEnemy)) ||
                (ability.IsTargetSingleAlly && !ability.CanTargetCandidateAlly(targetedAlly)))
            {
                string message = null;

                if (ability.IsTargetSingleEnemy)
                {
                    // The prompt names what is missing: an enemy, an enemy and an ally, or an ally
                    // with or without the caster.
                    message = !ability.IsTargetSingleAlly
                                  ? "Select an Enemy Target"
                                  : "Select an Enemy Target\n& an Ally Target";
                }
                else if (ability.IsTargetSingleAlly)
                {
                    message = !ability.CanTargetSelf
                                  ? $"Select an Ally Target\nexcluding {caster.Stats.Name}"
                                  : "Select an Ally Target";
                }

                if (message != null)
                {
                    PlayerMessage.Instance.ShowMessage(message);
                }

                // IsTargetingAllies follows any ally targeting, while IsTargetingEnemies follows
                // only single-enemy targeting.
                IsTargetingAllies  = ability.IsTargetingAllies;
                IsTargetingEnemies = ability.IsTargetSingleEnemy;

                enemyTargets = null;
                alliedUnits = null;
                interceptor = null;

                return false;
            }

            PlayerMessage.Instance.ClearMessage();

            // Both lists are deferred, so unit validity is tested when the ability enumerates
            // them, though the target's slot is already fixed.
            enemyTargets = ability.IsTargetingEnemies
                               ? ValidEnemiesOfUnitByAdjacency(caster, targetedEnemy)
                               : Enumerable.Empty<CombatUnit>();
            alliedUnits = ability.IsTargetingAllies ? ValidAlliesOfUnitByAdjacency(caster, targetedAlly) 
                                                             : Enumerable.Empty<CombatUnit>();

            // Among the units the ability reaches, the first that carries Interception and has a
            // RetaliationAbility yields the interceptor, which is the caster of that Interception
            // effect. Counting enemyTargets enumerates the query once more.
            interceptor = enemyTargets.Take(ability.IsTargetSingleEnemy
                                                ? ability.SingleTargetAoeCount
                                                : enemyTargets.Count())
                                      .Where(
                                           unit => unit.AffectedBy(BuffClass.Interception)
                                                   && unit.RetaliationAbility != null)
                                      .Select(unit => unit.EffectOfClass(BuffClass.Interception).Caster)
                                      .FirstOrDefault();

            return true;
        }

        #endregion

        #region Public Utils

        /// <summary>
        /// Calls ResolveTurn with hasSkippedTurn, so a living unit's cooldowns tick twice.
        /// </summary>
        public void SkipTurn()
        {
            ResolveTurn(true);
        }

        /// <summary>
        /// Runtime additions are capped at 4 allies and 6 enemies. A new ally goes in after the last
        /// ally and a new enemy after the last enemy, and the side's count grows by one.
        /// </summary>
        public void RuntimeAddUnit(MonsterStats monster, CombatSide side)
        {
            if ((side == CombatSide.Ally && AllAllies.Count() >= MaxAllyCount)
                || (side == CombatSide.Enemy && AllEnemies.Count() >= MaxEnemyCount))
            {
                Debug.LogWarning("Tried to add too many units at runtime.");

                return;
            }

            // Instantiation counts units through AllAllies or AllEnemies, so it works before the
            // side count is raised. Until the increment below runs, adjacency lookups still use
            // the old side boundary.
            InstantiateCombatUnit(monster, side);

            if (side == CombatSide.Ally)
            {
                allyCount++;
            }
            else
            {
                enemyCount++;
            }

            // The new unit is the last of its side. onCombatStart already ran in Start, so the new
            // unit's start handlers are only added and do not fire here.
            PostInstantiateCombatUnitAbilities(
                side == CombatSide.Ally ? AllAllies.Last() : AllEnemies.Last());
        }

        #endregion

        #region Turn resolution

        /// <summary>
        /// Closes the current turn. The end-of-turn enumerator is stepped with the same two
        /// MoveNext calls per frame, and the method returns early until it is finished.
        /// UpdateCombatUnitTurn calls it again each frame while activeUnitRoutine is set.
        /// </summary>
        private void ResolveTurn(bool hasSkippedTurn = false)
        {
            if (endOfTurnRoutine == null)
            {
                endOfTurnRoutine = new DelegateEnumerator(onTurnEnd);
            }

            if (endOfTurnRoutine != null && endOfTurnRoutine.Current == null &&
                endOfTurnRoutine.MoveNext())
            {
                endOfTurnRoutine.MoveNext();
                return;
            }

            // onTurnEnd subscribers last one turn, and the delegate is cleared together with its
            // routine.
            onTurnEnd = null;
            endOfTurnRoutine = null;

            activeUnitRoutine = null;

            if (ActiveUnit != null)
            {
                Debug.Log($"Resolving {ActiveUnit.name}'s turn");
                
                // Cooldowns tick only for a living unit, while buffs update even for a dead one.
                if (!ActiveUnit.IsDead)
                {
                    ActiveUnit.TickCooldowns();

                    if (hasSkippedTurn)
                    {
                        ActiveUnit.TickCooldowns();
                    }
                }

                ActiveUnit.UpdateBuffsPostAttack();
                ActiveUnit.OnUnitUiClose();
                ActiveUnit.UpdateVisuals();
                ActiveUnit.ShowUnitBars();

                // Resetting Activation and clearing ActiveUnit lets UpdateCombat pick the next
                // unit once the hold is over.
                ActiveUnit.Activation = 0;
                ActiveUnit            = null;
            }

            // Combat holds for the darkener's fade time while the scene brightens again.
            HaltCombatForDuration(darkener.FadeDuration);
            darkener.Brighten();
        }

        private void HaltCombatForDuration(float time)
        {
            holdTimeRemaining = time;
        }

        #endregion

        #region Component Members

        private CombatDarkener darkener;

        private PrefabPool missTextPool;
        private PrefabPool evadeTextPool;
        private PrefabPool critTextPool;
        private PrefabPool resistTextPool;
        private PrefabPool damageNumbersPool;

        private SpriteRenderer backgroundSpriteRenderer;
        private SpriteRenderer foregroundSpriteRenderer;

        /// <summary>
        /// Subscribers come from each unit's abilities in PostInstantiateCombatUnitAbilities, and
        /// ClearEvents resets all three in Start.
        /// </summary>
        private Action             onCombatStart;
        private Func<IEnumerator>  onTurnEnd;
        private Action             onCombatEnd;

        #endregion

        #region Utility methods

        /// <summary>
        /// Cooldowns is indexed in parallel with Abilities, so IndexOf maps an ability to its slot.
        /// An ability missing from Abilities gives -1, and the list indexer throws.
        /// </summary>
        private static bool IsAbilityInvalid(AbilityNew ability, CombatUnit owner)
        {
            return ability.IsPassive
                   || owner.Cooldowns[owner.Abilities.IndexOf(ability)] != 0;
        }

        /// <summary>
        /// True only while a unit is active and it is an ally, or an enemy under the debug flag.
        /// </summary>
        private bool IsUiEligable()
        {
            return ActiveUnit != null
                   && (ActiveUnit.Side != CombatSide.Enemy || CanControlEnemy);
        }

        #endregion
    }
}
