/*
 * Plays fights through the host and checks their results. Each test builds a GameStatus from
 * creatures made from JSON, starts a fight with Fight, and moves it on with frames and host
 * commands. It then reads units found by their object names, the active texts and the status.
 * Units are named by their slot on their own side, as Hero[0] and Fang[1] for allies and Cat[0]
 * and Bat[1] for enemies. The combat field holds the manager of the latest fight, and TurnOf reads
 * its ActiveUnit. A database profile and a held key that tests change are put back before the test
 * ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalraVik.Common;
using GalraVik.CloudMeadow.Combat;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Inventory;
using GalraVik.CloudMeadow.Items;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Monsters;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class CombatTests : SceneTest
    {
        /// <summary>
        /// Set by Fight, and rebuilt directly in the second half of the carry-over test. TurnOf and
        /// the ValidUnits and leftmost checks read it.
        /// </summary>
        private CombatManagerNew combat;

        /// <summary>
        /// Builds stats from JSON with Physique 10 and Stamina 40, using the name as both ID and
        /// Name. The more text is pasted inside the object, so it must start with a comma. A key it
        /// repeats replaces the default, as Stamina 400 does, because System.Text.Json keeps the
        /// last value.
        /// </summary>
        private static MonsterStats Creature(string name, string profile, float swiftness, string more = "")
        {
            return JsonUtility.FromJson<MonsterStats>(
                $$"""{"ID":"{{name}}","Name":"{{name}}","ProfileName":"{{profile}}","Physique":10,"Stamina":40,"Swiftness":{{swiftness}}{{more}}}""");
        }

        /// <summary>
        /// Party and Monsters are two separate lists over the same MonsterStats objects, so a
        /// change to a creature through one shows in the other.
        /// </summary>
        private static GameStatus Status(float swiftness, string more = "", params MonsterStats[] party)
        {
            return new GameStatus
            {
                Player = Creature("Hero", "Player", swiftness, more), Party = party.ToList(), Monsters = party.ToList()
            };
        }

        /// <summary>
        /// Runs one frame after building the fight, so the fight has had a frame before a test
        /// reads its units.
        /// </summary>
        private void Fight(GameStatus status, IEnumerable<MonsterStats> allies, params MonsterStats[] enemies)
        {
            combat = Scenes.BuildCombat(status, new CombatDescription { Allies = allies.ToList(), Enemies = enemies.ToList() }, "Meadow");
            Commands.Frames(1);
        }

        private static CombatUnit Unit(string name)
        {
            // GameObject.Find matches only active objects, so a unit whose object is inactive or
            // destroyed ends in a NullReferenceException here.
            return GameObject.Find(name).GetComponent<CombatUnit>();
        }

        /// <summary>
        /// Null while no active object is named Rewards, which is how a fight that has not ended
        /// reads.
        /// </summary>
        private static string Rewards => GameObject.Find("Rewards")?.GetComponent<Text>().text;

        /// <summary>
        /// FindObjectsOfType builds its array with the element type asked for, so the cast to
        /// Text[] holds. Only texts on active objects are listed.
        /// </summary>
        private static string[] Shown => ((Text[])UnityEngine.Object.FindObjectsOfType(typeof(Text))).Select(text => text.text).ToArray();

        /// <summary>
        /// The prompt shown to the player. It is empty again once a target choice is backed out of,
        /// as the cooldown test checks.
        /// </summary>
        private static string Message => GameObject.Find("PlayerMessage").GetComponent<Text>().text;

        /// <summary>
        /// Runs a frame, gives the point and mouse 0 commands for the named unit, then runs ten
        /// frames so the chosen action can play out before HP is read.
        /// </summary>
        private void Target(string name)
        {
            Commands.Frames(1);
            Commands.Run("point " + name);
            Commands.Run("mouse 0");
            Commands.Frames(10);
        }

        private void TurnOf(string name)
        {
            // Runs frames, in which other units may act, until the named unit holds the turn.
            RunUntil(() => combat.ActiveUnit == Unit(name));
        }

        [Fact]
        public void AFightStartsFromItsDescription()
        {
            // Floor 3, player level 9 and a Strength starting buff set up the conditions whose
            // results the asserts below expect.
            var status = Status(10, "", Creature("Fang", "Wolf", 10));
            status.CurrentFloor = 3;
            status.Player.level = 9;
            status.StartingBuffs.Add(BuffClass.Strength);
            var boss = Creature("Golem", "Golem", 10, ",\"Type\":\"Boss\"");

            Fight(status, status.Party, Creature("Slime", "Slime", 10, ",\"XPReward\":40"), boss, Creature("Bat", "Cat", 10));

            var slime = Unit("Slime[0]");
            // Each of the Slime's values rises by half: Physique 10 to 15, Stamina 40 to 60 with
            // HP matching, Swiftness 10 to 15, and its XP reward 40 to 60. The Golem, typed Boss,
            // keeps Stamina 40.
            Assert.Equal(new[] { 15f, 60f, 15f, 60f }, new[] { slime.Stats.Physique, slime.Stats.Stamina, slime.Stats.Swiftness, slime.HP });
            Assert.Equal(60, slime.Stats.XPReward);
            Assert.Equal(40f, Unit("Golem[1]").Stats.Stamina);
            // The starting buff reaches the player and the party ally but no enemy. The
            // StartingBuffs list is emptied once used.
            Assert.True(Unit("Hero[0]").AffectedBy(BuffClass.Strength) && Unit("Fang[1]").AffectedBy(BuffClass.Strength));
            Assert.False(slime.AffectedBy(BuffClass.Strength));
            Assert.Empty(status.StartingBuffs);

            // Three enemies: their anchors move by half a slot before the units are placed.
            Assert.Equal(5.15f, slime.transform.position.x, 3);
            Assert.Equal(-4.5f, Unit("Hero[0]").transform.position.x, 3);

            // A profile without a retaliation skill.
            var cat = Database.GetProfile("Cat");
            cat.Retaliation = null;
            try
            {
                Fight(Status(10), new MonsterStats[0], Creature("Bat", "Cat", 10));
                Assert.Null(Unit("Bat[0]").RetaliationAbility);
            }
            finally
            {
                cat.Retaliation = "Strike";
            }
        }

        [Fact]
        public void APlayersTurnUsesTheClickedAbilityOnTheClickedTarget()
        {
            // Swiftness 30 against 1 across two enemies. Only the clicked Bat loses HP, the Cat
            // stays at 40, and the turn passes on.
            Fight(Status(30), new MonsterStats[0], Creature("Cat", "Cat", 1), Creature("Bat", "Cat", 1));
            TurnOf("Hero[0]");

            Commands.Click("Strike");
            Commands.Frames(1);
            Assert.Equal("Select an Enemy Target", Message);
            Target("Bat[1]");

            Assert.True(Unit("Bat[1]").HP < 40);
            Assert.Equal(40, Unit("Cat[0]").HP);
            Assert.NotEqual(Unit("Hero[0]"), combat.ActiveUnit);
        }

        [Fact]
        public void EachOutcomeShowsItsTextAndEachDamageAndHealItsNumber()
        {
            // The hero's Intuition of 6 sets the heal, and the Cat's Intuition of 100 makes it
            // resist the effect.
            Fight(Status(30, ",\"Intuition\":6"), new MonsterStats[0], Creature("Cat", "Cat", 0, ",\"Intuition\":100"), Creature("Bat", "Cat", 0));
            var hero = Unit("Hero[0]");

            TurnOf("Hero[0]");
            Commands.Click("Mend");
            Commands.Frames(5);
            TurnOf("Hero[0]");
            // Accuracy 0 on Strike, ability 0, gives the MISS.
            hero.Abilities[0].Accuracy = 0;
            Commands.Click("Strike");
            Target("Cat[0]");

            // The Bat evades; the Cat takes a crit and resists the effect.
            TurnOf("Hero[0]");
            Unit("Bat[1]").Stats.Swiftness = 100;
            // With the Bat evading, the Sweep lands on the Cat alone. The -12 is twice the 6 a
            // plain Sweep deals, 40 to 34 in the next test. The +9 is the Mend: Intuition 6 times
            // 1.5, matching Fang's rise from 10 to 19 there.
            hero.Abilities[1].Accuracy = hero.Abilities[1].CritChance = 1;
            hero.Abilities[1].Effect = BuffClass.Taunt;
            Commands.Click("Sweep");
            Commands.Frames(5);

            Assert.Superset(new HashSet<string> { "MISS", "EVADE", "CRIT", "RESIST", "-12", "+9" }, Shown.ToHashSet());
        }

        [Fact]
        public void AbilitiesDealPhysiqueTimesPowerHealIntuitionTimesHealingAndPlaceTheirEffects()
        {
            // Fang starts at 10 HP of 40 so the Mend's heal shows. The Bat's Intuition of 100
            // makes it the enemy that resists.
            Fight(Status(30, ",\"Intuition\":6"), new[] { Creature("Fang", "Wolf", 0, ",\"CurrentHealth\":10") },
                  Creature("Cat", "Cat", 0), Creature("Bat", "Cat", 0, ",\"Intuition\":100"));
            var hero = Unit("Hero[0]");
            var cat = Unit("Cat[0]");

            // Power 0.6 on both enemies; the effect goes on the enemy that does not resist it.
            TurnOf("Hero[0]");
            hero.Abilities[1].Accuracy = 1;
            hero.Abilities[1].Effect = BuffClass.Taunt;
            Commands.Click("Sweep");
            Commands.Frames(5);
            // Physique 10 times 0.6 is 6, so each enemy goes from 40 to 34.
            Assert.Equal(new[] { 34f, 34f }, new[] { cat.HP, Unit("Bat[1]").HP });
            Assert.True(cat.AffectedBy(BuffClass.Taunt));
            Assert.False(Unit("Bat[1]").AffectedBy(BuffClass.Taunt));

            TurnOf("Hero[0]");
            hero.Abilities[0].Accuracy = hero.Abilities[0].CritChance = 1;
            Commands.Click("Strike");
            Target("Cat[0]");
            // A sure crit Strike takes the Cat from 34 to 14, which is 20 in one hit.
            Assert.Equal(14, cat.HP);

            // A heal that also reaches the enemies puts its effect on the allies alone.
            TurnOf("Hero[0]");
            hero.Abilities[2].IsTargetingEnemies = true;
            hero.Abilities[2].Effect = BuffClass.Strength;
            Commands.Click("Mend");
            Target("Fang[1]");
            // Fang's rise from 10 to 19 is +9, Intuition 6 times 1.5.
            Assert.Equal(19, Unit("Fang[1]").HP);
            Assert.True(Unit("Fang[1]").AffectedBy(BuffClass.Strength));
            Assert.False(cat.AffectedBy(BuffClass.Strength));
        }

        [Fact]
        public void LootRollsOnceStackablesStackAndOnlyTheFlaggedItemsAddTheirEffect()
        {
            // A hundred equal-weight picks between two items. None may be null and b must come up,
            // so Choose does not keep returning the first.
            var picks = Enumerable.Range(0, 100).Select(i => Ran<string>.Choose(new[] { "a", "b" }, new[] { 0.5f, 0.5f })).ToList();
            Assert.DoesNotContain(null, picks);
            Assert.Contains("b", picks);

            var inventory = new List<InventoryEntry> { new InventoryEntry { Quantity = 2, Code = "Herb" }, new InventoryEntry { Quantity = 1, Code = "WolfEgg" } };
            // Herb is stackable and adds to the existing 2 to make 5. The Wolf Egg is not, so it
            // becomes a second entry of 1. The Bone has no entry yet and gets a new one.
            Inventory.AddItem(3, "Herb", "Herb", 0, true, null, null, 3, inventory);
            Inventory.AddItem(1, "Wolf Egg", "WolfEgg", 0, false, null, null, 50, inventory);
            Inventory.AddItem(1, "Bone", "Bone", 0, true, null, null, 2, inventory);
            Assert.Equal(new[] { "Herb 5", "WolfEgg 1", "WolfEgg 1", "Bone 1" }, inventory.Select(entry => entry.Code + " " + entry.Quantity));

            var stats = new MonsterStats { HeldItem = new InventoryEntry { Code = "LuckyCharm" }, WornItem = new InventoryEntry { Code = "LuckyCharm" } };
            // The two flags pick whether the held item and the worn item count. Each LuckyCharm
            // adds 0.5 to MoneyDrop, giving 0 with neither flag and 1 with both.
            Assert.Equal(new[] { 0, 0.5f, 0.5f, 1 }, new[]
            {
                stats[StatModifiers.MoneyDrop, false, false], stats[StatModifiers.MoneyDrop, true, false],
                stats[StatModifiers.MoneyDrop, false, true], stats[StatModifiers.MoneyDrop, true, true]
            });
        }

        [Fact]
        public void VictoryGivesXpKoronaAndAtMostOneEggAndOneSeed()
        {
            // Each enemy gives XP 40, Korona 10 and a sure loot roll holding both seeds and an
            // egg.
            const string loot = ",\"XPReward\":40,\"KoronaReward\":10,\"LootTable\":[{\"Chance\":1,\"Item\":[{\"Code\":\"RNG-Seeds\"},{\"Code\":\"RNG-Egg\"}]}]";
            var status = Status(1, ",\"XPGain\":{\"Amount\":0.25},\"HeldItem\":{\"Code\":\"LuckyCharm\"}", Creature("Fang", "Wolf", 1));
            Fight(status, status.Party, Creature("Cat", "Cat", 1, loot), Creature("Bat", "Cat", 1, loot), Creature("Rat", "Cat", 1, loot));

            foreach (var enemy in new[] { "Cat[0]", "Bat[1]", "Rat[2]" })
            {
                Unit(enemy).HP = 0;
            }

            Commands.Frames(1);

            // XP is 3 × 40 = 120, times 1.25 from the player's XPGain of 0.25, which makes 150.
            // Korona is 3 × 10 = 30, times 1.5 from the LuckyCharm's 0.5, which makes 45. Fang has
            // no XPGain and gets the plain 120.
            Assert.StartsWith("Victory | XP: 150 | Korona: 45 | Items: ", Rewards.Replace("\n", " | "));
            Assert.True(GameManager.Status.CombatWon);
            Assert.Equal(150, status.Player.Xp);
            Assert.Equal(120, status.Party[0].Xp);
            Assert.Equal(45, status.Currency.Korona);
            // Three rolls, yet one seed entry and one egg entry.
            Assert.Single(status.Inventory, entry => entry.Code.Contains("Seeds"));
            Assert.Equal("Found in Dungeon", Assert.Single(status.Inventory, entry => entry.Code.Contains("Egg")).Description);
        }

        [Fact]
        public void DefeatSendsTheRunBackToTheMenu()
        {
            Fight(Status(1), new MonsterStats[0], Creature("Cat", "Cat", 1));

            // The player at 0 HP ends the fight in a defeat that flags a return to the menu.
            Unit("Hero[0]").HP = 0;
            Commands.Frames(1);

            Assert.StartsWith("Defeat", Rewards);
            Assert.False(GameManager.Status.CombatWon);
            Assert.True(GameManager.Status.Flags.ExitToMenu);
            Assert.Equal("Cloverton", GameManager.Instance.PreCombatSceneName);
        }

        [Theory]
        [InlineData(true, "Defeat")]
        [InlineData(false, "Victory")]
        public void TheEmergencyExitLosesOnlyAnInescapableFight(bool inescapable, string result)
        {
            Fight(Status(1), new MonsterStats[0], Creature("Cat", "Cat", 1));
            // This is set on the description the GameManager holds once the fight is built.
            GameManager.Instance.CombatDescription.Inescapable = inescapable;

            Commands.Click("EmergencyExit");

            Assert.StartsWith(result, Rewards);
            // Once the fight is decided, a second click on the exit is expected to make Click
            // throw.
            Assert.Throws<ArgumentException>(() => Commands.Click("EmergencyExit"));
        }

        [Fact]
        public void TheCatBellWinsWithoutXpOnlyAgainstACat()
        {
            Fight(Status(1), new MonsterStats[0], Creature("Wolf", "Wolf", 1, ",\"XPReward\":40"));
            // Against a Wolf the bell does nothing, so no Rewards object comes up.
            Commands.Run("call CombatManager CatBellItemEvent");
            Assert.Null(Rewards);

            Fight(Status(1), new MonsterStats[0], Creature("Cat", "Cat", 1, ",\"Type\":\"Cat\",\"XPReward\":40"));
            Commands.Run("call CombatManager CatBellItemEvent");
            // Against a Cat-typed enemy it wins at once, with XP 0 despite the XPReward of 40.
            Assert.StartsWith("Victory\nXP: 0", Rewards);
            Assert.Equal(0, GameManager.Status.Player.Xp);
        }

        [Fact]
        public void TheEndOfCombatCarriesHpOverAtLeastOneAndLoadsTheScene()
        {
            var fang = Creature("Fang", "Wolf", 1);
            var ranger = Creature("Ranger", "Ranger", 1, ",\"Type\":\"NPC\"");
            var status = Status(1, "", fang);
            status.Companions["Ranger"] = ranger;
            Fight(status, new[] { fang, ranger }, Creature("Cat", "Cat", 1));

            Unit("Cat[0]").HP = 0;
            // The player's 25.6 HP is carried over as 25, and Fang's 0 as 1. The NPC Ranger keeps
            // its 7.
            Unit("Hero[0]").HP = 25.6f;
            Unit("Fang[1]").HP = 0;
            Unit("Ranger[2]").HP = 7;
            Commands.Frames(1);
            Commands.Click("Continue");

            Assert.Equal(25, status.Player.CurrentHealth);
            Assert.Equal(1, fang.CurrentHealth);
            Assert.Equal(7, ranger.CurrentHealth);
            // Continue loads the scene name that was passed to BuildCombat.
            Assert.Equal("Meadow", SceneManager.GetActiveScene().name);

            // With the player disabled, the first ally is a companion and keeps its own HP.
            combat = Scenes.BuildCombat(status, new CombatDescription { Allies = new List<MonsterStats> { fang }, Enemies = new List<MonsterStats> { Creature("Cat", "Cat", 1) }, DisablePlayer = true }, "Meadow");
            Commands.Frames(1);
            Unit("Cat[0]").HP = 0;
            Unit("Fang[0]").HP = 12;
            Commands.Frames(1);
            Commands.Click("Continue");

            // The player's 25 from the first fight is left as it was.
            Assert.Equal(12, fang.CurrentHealth);
            Assert.Equal(25, status.Player.CurrentHealth);
        }

        [Fact]
        public void AnAllyAddedDuringTheFightJoinsTheAllies()
        {
            Fight(Status(30, ",\"Intuition\":10"), new[] { Creature("Fang", "Wolf", 1) }, Creature("Cat", "Cat", 1), Creature("Bat", "Cat", 1));

            // The Pup joins with 10 HP of 40 and takes ally slot 2, after Hero and Fang.
            Commands.Run("add ally {\"Name\":\"Pup\",\"ProfileName\":\"Wolf\",\"Stamina\":40,\"CurrentHealth\":10}");
            TurnOf("Hero[0]");
            Commands.Click("Mend");
            Target("Pup[2]");

            // ValidUnits lists the allies first, then the enemies. The Pup's 10 + 15 = 25 is a
            // heal of Intuition 10 times 1.5.
            Assert.Equal(new[] { "Hero[0]", "Fang[1]", "Pup[2]", "Cat[0]", "Bat[1]" }, combat.ValidUnits.Select(unit => unit.name));
            Assert.Equal(25, Unit("Pup[2]").HP);
        }

        [Fact]
        public void HoldingSpaceShortensThePauseAfterATurn()
        {
            Fight(Status(30), new MonsterStats[0], Creature("Cat", "Cat", 0));

            // Counts the frames from a Skip until ActiveUnit is set again, which is the pause in
            // which no unit holds the turn.
            Func<int> framesToTheNextTurn = () =>
            {
                TurnOf("Hero[0]");
                Commands.Click("Skip");
                var frames = 0;
                for (; combat.ActiveUnit == null; frames++)
                {
                    Commands.Frames(1);
                }

                return frames;
            };

            var normal = framesToTheNextTurn();
            Commands.Run("hold Space");
            var fast = framesToTheNextTurn();
            // Input keeps held keys in a static set, so Space must be released here or it stays
            // down in later frames and tests.
            Commands.Run("release Space");

            Assert.True(fast < normal);
        }

        [Fact]
        public void TheLeftmostAndRightmostEnemiesAreAtTheSmallestAndLargestX()
        {
            // Slot 1 lies at the smallest x and slot 2 at the largest, so slot order is not
            // left-to-right order.
            Fight(Status(1), new MonsterStats[0], Creature("Cat", "Cat", 1), Creature("Bat", "Cat", 1), Creature("Rat", "Cat", 1));

            Assert.Same(Unit("Bat[1]"), combat.GetLeftmostEnemy());
            Assert.Same(Unit("Rat[2]"), combat.GetRightmostEnemy());
        }

        [Fact]
        public void ASkippedTurnTicksTheCooldownsTwice()
        {
            Fight(Status(30), new MonsterStats[0], Creature("Cat", "Cat", 1));
            TurnOf("Hero[0]");
            var hero = Unit("Hero[0]");
            // Sweep's cooldown is set to 2, and one Skip brings it to 0, two ticks.
            hero.Cooldowns[1] = 2;

            Commands.Click("Skip");

            Assert.Equal(0, hero.Cooldowns[1]);
        }

        [Fact]
        public void AdjacencyWalksOutwardFromTheTargetAndStaysOnItsSide()
        {
            // Five enemies named Cat become Cat[1] to Cat[5], behind the Golem in slot 0. The
            // Golem has Swiftness 30, against 3 for the hero and 0 for the rest.
            var cats = Enumerable.Range(1, 5).Select(i => Creature("Cat", "Cat", 0)).ToArray();
            Fight(Status(3), new[] { Creature("Fang", "Wolf", 0) }, new[] { Creature("Golem", "Golem", 30) }.Concat(cats).ToArray());
            var golem = Unit("Golem[0]");
            // A cooldown of 9 keeps the Golem off ability 0. Its action is then ability 1, whose
            // cooldown the wait below watches.
            golem.Cooldowns[0] = 9;

            // The Golem's only usable ability hits every ally, and none of its own side.
            RunUntil(() => golem.Cooldowns[1] > 0);
            Commands.Frames(5);
            Assert.True(Unit("Hero[0]").HP < 40 || Unit("Fang[1]").HP < 40);
            Assert.All(cats.Select((c, i) => Unit($"Cat[{i + 1}]")), cat => Assert.Equal(40, cat.HP));

            // A strike on slot 1 that reaches three units hits slots 1, 3 and 0.
            TurnOf("Hero[0]");
            Unit("Hero[0]").Abilities[0].SingleTargetAoeCount = 3;
            Commands.Click("Strike");
            Target("Cat[1]");

            // The array follows slots 0 to 5, so the expected true values mark slots 0, 1 and 3.
            var hit = new[] { golem, Unit("Cat[1]"), Unit("Cat[2]"), Unit("Cat[3]"), Unit("Cat[4]"), Unit("Cat[5]") }
                      .Select(unit => unit.HP < 40).ToArray();
            Assert.Equal(new[] { true, true, false, true, false, false }, hit);
        }

        [Fact]
        public void ATauntedEnemyStrikesItsTaunterAndTheInterceptorStrikesBack()
        {
            // Stamina 400 replaces the 40 so that no unit dies while the taunt runs out.
            const string tough = ",\"Stamina\":400";
            Fight(Status(30, tough), new[] { Creature("Fang", "Wolf", 20, tough) }, Creature("Cat", "Cat", 0, tough));
            TurnOf("Hero[0]");
            Commands.Click("Taunt");
            TurnOf("Fang[1]");
            Commands.Click("Guard");
            Commands.Frames(5);

            // Only the Cat keeps any Swiftness while the test waits for its taunt to end.
            Unit("Hero[0]").Stats.Swiftness = Unit("Fang[1]").Stats.Swiftness = 0;
            Unit("Cat[0]").Stats.Swiftness = 1;
            RunUntil(() => !Unit("Cat[0]").AffectedBy(BuffClass.Taunt));

            Assert.True(Unit("Cat[0]").HP < 400);
            Assert.True(Unit("Hero[0]").HP < 400);
            Assert.Equal(400, Unit("Fang[1]").HP);
        }

        [Fact]
        public void ATauntWhoseCasterHasDiedNoLongerHolds()
        {
            Fight(Status(30), new[] { Creature("Fang", "Wolf", 0) }, Creature("Cat", "Cat", 0));
            TurnOf("Hero[0]");
            Commands.Click("Taunt");
            Commands.Frames(5);

            // The taunter dies, and the test finishes only once Fang's HP drops, that is, once a
            // strike reaches Fang.
            Unit("Hero[0]").HP = 0;
            Unit("Cat[0]").Stats.Swiftness = 1;

            RunUntil(() => Unit("Fang[1]").HP < 40);
        }

        [Fact]
        public void CooldownsAreCommittedOnceTheTargetsAreKnownAndPassivesActAtTurnStart()
        {
            Fight(Status(30), new MonsterStats[0], Creature("Cat", "Cat", 1), Creature("Slime", "Slime", 20, ",\"Intuition\":10,\"CurrentHealth\":20"));
            TurnOf("Hero[0]");

            Commands.Click("Strike");
            Commands.Frames(1);
            // Mouse button 1 while a target is being chosen backs out. The prompt is cleared, the
            // hero keeps the turn and the action bar is shown.
            Commands.Run("mouse 1");
            Commands.Frames(2);
            Assert.Equal(string.Empty, Message);
            Assert.Same(Unit("Hero[0]"), combat.ActiveUnit);
            Assert.True(GameObject.Find("ActionBar").activeSelf);

            Commands.Click("Sweep");
            Commands.Frames(5);
            // The Sweep's cooldown reads 1 once it has landed.
            Assert.Equal(1, Unit("Hero[0]").Cooldowns[1]);

            var slime = Unit("Slime[1]");
            var before = slime.HP;
            RunUntil(() => slime.Cooldowns[1] > 0);
            // By the Slime's ability 1 going on a cooldown of 2, it has also healed itself by 5.
            Assert.Equal(2, slime.Cooldowns[1]);
            Assert.Equal(before + 5, slime.HP);

            TurnOf("Hero[0]");
            // Sweep is still cooling down on the hero's next turn, so Click is expected to throw.
            Assert.Throws<ArgumentException>(() => Commands.Click("Sweep"));
        }
    }
}
