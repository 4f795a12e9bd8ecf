/*
 * Holds the process-wide game state and writes it to and reads it from per-slot JSON files.
 * GameManager keeps the current GameStatus in a static field, so it survives scene loads, plus the
 * description of the next combat. Save stamps the version and the active scene's name into that
 * status before writing; Load replaces the whole status with a slot's contents and then opens the
 * scene it recorded. Slot files are named from the slot index under the persistent data path.
 */
using System;
using System.Collections.Generic;
using GalraVik.Common;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Inventory;
using GalraVik.CloudMeadow.Monsters;
using UnityEngine;

namespace GalraVik.CloudMeadow.Managers
{
    public class GameManager : Manager<GameManager>
    {
        public const string Version = "1.0";

        /// <summary>
        /// Save versions accepted as loadable; it currently contains only the running version.
        /// </summary>
        public static readonly string[] CompadiableVersions = { Version };

        /// <summary>
        /// The game in progress; a save slot holds one.
        /// </summary>
        public static GameStatus Status = new GameStatus();

        /// <summary>
        /// Set before a combat starts, telling the combat scene which units, art and rules to use.
        /// </summary>
        public CombatDescription CombatDescription;
        public CombatContest CombatContest = new CombatContest();
        /// <summary>
        /// Name of the scene to return to once combat ends.
        /// </summary>
        public string PreCombatSceneName;
        public bool EnemyTargeting;
        public bool AllyTargeting;

        /// <summary>
        /// The player's object on the current level.
        /// </summary>
        public GameObject Player;
    }

    [Serializable]
    public class GameStatus
    {
        public string Version;
        public string LevelName;
        public GameTime CurrentTime = new GameTime();
        public long TimePlayed;

        public MonsterStats Player = new MonsterStats();
        public List<MonsterStats> Party = new List<MonsterStats>();
        public List<MonsterStats> Monsters = new List<MonsterStats>();
        public Dictionary<string, MonsterStats> Companions = new Dictionary<string, MonsterStats>();
        public List<InventoryEntry> Inventory = new List<InventoryEntry>();
        public Wallet Currency = new Wallet();
        public GameFlags Flags = new GameFlags();
        public List<BuffClass> StartingBuffs = new List<BuffClass>();

        /// <summary>
        /// Float, starting at floor 1.
        /// </summary>
        public float CurrentFloor = 1.0f;
        public bool CombatWon;
        public SerializableVector3 PlayerLocation;
        /// <summary>
        /// Flag raised when the game is entered through a save load rather than by normal play.
        /// </summary>
        public bool ReturningFromSave;

        /// <summary>
        /// The player's CurrentHealth.
        /// </summary>
        public int CurrentHP
        {
            // Reads and writes the player's stats directly, so HP lives only in MonsterStats.
            get { return Player.CurrentHealth; }
            set { Player.CurrentHealth = value; }
        }
    }

    [Serializable]
    public class Wallet
    {
        public double Korona;
    }

    [Serializable]
    public class GameFlags
    {
        public bool ExitToMenu;
    }

    /// <summary>
    /// The game's clock.
    /// </summary>
    [Serializable]
    public class GameTime
    {
        public int Day = 1;
        public int Hour;
        public int Minute;

        public string ShortForm()
        {
            // For example Day 3, hour 7, minute 5 gives "Day 3 07:05".
            return $"Day {Day} {Hour:00}:{Minute:00}";
        }
    }

    [Serializable]
    public class CombatDescription
    {
        public List<MonsterStats> Enemies = new List<MonsterStats>();
        public List<MonsterStats> Allies = new List<MonsterStats>();
        public Sprite Background;
        public Sprite Foreground;
        public Vector2 UnitOffset;
        public bool DisablePlayer;
        public bool Contest;
        public bool Training;
        public bool DisableNonXPRewards;
        public bool DisableGameOver;
        public bool Inescapable;
    }

    [Serializable]
    public class CombatContest
    {
        public int RoundsWon;

        public void WonRound()
        {
            // Counts rounds won within a contest; nothing here resets it.
            RoundsWon++;
        }
    }

    /// <summary>
    /// One file a slot under Application.persistentDataPath.
    /// </summary>
    public static class SaveGameManager
    {
        public static GameStatus GetData(int index)
        {
            // A slot with no file gives null.
            return System.IO.File.Exists(SlotPath(index))
                       ? JsonUtility.FromJson<GameStatus>(System.IO.File.ReadAllText(SlotPath(index)))
                       : null;
        }

        public static void Save(int index)
        {
            // These two are stamped at save time, so the file always records the scene that Load
            // reopens.
            GameManager.Status.Version = GameManager.Version;
            GameManager.Status.LevelName = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

            // CreateDirectory does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(Application.persistentDataPath);
            // Overwrites any earlier save in the same slot.
            System.IO.File.WriteAllText(SlotPath(index), JsonUtility.ToJson(GameManager.Status));
        }

        public static void Delete(int index)
        {
            // File.Delete does not throw when the slot file does not exist.
            System.IO.File.Delete(SlotPath(index));
        }

        public static void Load(int index)
        {
            // The whole status is replaced before the scene loads, so the new scene reads the
            // loaded data.
            GameManager.Status = GetData(index);
            LoadingScreenManager.LoadScene(GameManager.Status.LevelName);
        }

        private static string SlotPath(int index)
        {
            // For example, index 2 gives "Slot 2.json" in the persistent data folder.
            return System.IO.Path.Combine(Application.persistentDataPath, "Slot " + index + ".json");
        }
    }
}
