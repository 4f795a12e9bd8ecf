/*
 * Drives the save-slot window by clicks. Each test builds a saves scene with Scenes.BuildSaves
 * from a GameStatus made by Status and a level name, opens the window through OpenSaves, then
 * clicks slots and buttons by object name. Results are read back through SaveGameManager.GetData
 * by slot index, the slot's Text fields and the PlayerMessage text. The tests cover saving to a
 * free slot, the overwrite and delete dialogs, loading a slot into its level, the empty-slot and
 * no-slot messages, and a slot file of another version.
 */
using System.IO;
using System.Linq;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Monsters;
using GalraVik.CloudMeadow.Persistence;
using Host;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class SaveSlotTests : SceneTest
    {
        private static GameStatus Status(int level)
        {
            return new GameStatus { Player = new MonsterStats { Name = "Hero", ProfileName = "Player", level = level } };
        }

        /// <summary>
        /// Every click sequence starts with OpenSaves, so Open() with no names just reopens the
        /// window, as needed after a save closes it.
        /// </summary>
        private static void Open(params string[] clicks)
        {
            Commands.Click("OpenSaves");

            foreach (var click in clicks)
            {
                Commands.Click(click);
            }
        }

        private static SaveSlot Slot(string name)
        {
            return GameObject.Find(name).GetComponent<SaveSlot>();
        }

        private static string Message => GameObject.Find("PlayerMessage").GetComponent<Text>().text;

        [Fact]
        public void SavingToAFreeSlotWritesTheGameAndClosesTheWindow()
        {
            var panel = Scenes.BuildSaves(Status(9), "Meadow", true);
            Open("Slot1", "Save");

            Assert.False(panel.gameObject.activeSelf);
            Assert.Equal("Meadow", SaveGameManager.GetData(1).LevelName);
            Assert.Equal(GameManager.Version, SaveGameManager.GetData(1).Version);
            Assert.Null(SaveGameManager.GetData(0));

            Open();
            Assert.Equal("Meadow", Slot("Slot1").ZoneText.text);
            // The slot shows the saved level and then the date, here Day 1 00:00 for the new
            // status. Only the start of the text is checked.
            Assert.StartsWith("Level: 9\nDate: Day 1 00:00", Slot("Slot1").InformationText.text);
        }

        [Fact]
        public void AnOverwriteGoesThroughTheDialog()
        {
            var panel = Scenes.BuildSaves(Status(3), "Meadow", true);
            Open("Slot0", "Save");
            // Raising the level after the first save lets the checks tell the kept save (level 3)
            // from the overwriting one (level 7).
            GameManager.Status.Player.level = 7;
            Open("Slot0", "Save");

            Assert.Equal("Overwrite this save?", GameObject.Find("DialogText").GetComponent<Text>().text);
            // While the dialog is open it shows the existing save, and the Save button is gone.
            Assert.StartsWith("Level: 3", Slot("DialogSlot").InformationText.text);
            Assert.Null(GameObject.Find("Save"));
            Assert.Equal(3, SaveGameManager.GetData(0).Player.level);

            Commands.Click("Overwrite");

            Assert.Equal(7, SaveGameManager.GetData(0).Player.level);
            Assert.False(panel.gameObject.activeSelf);
        }

        [Fact]
        public void ADeleteGoesThroughTheDialog()
        {
            Scenes.BuildSaves(Status(3), "Meadow", true);
            Open("Slot0", "Save");
            Open("Slot0", "Delete");

            Assert.Equal("Delete this save?", GameObject.Find("DialogText").GetComponent<Text>().text);
            Assert.NotNull(SaveGameManager.GetData(0));

            Commands.Click("ConfirmDelete");

            Assert.Null(SaveGameManager.GetData(0));
            Assert.Null(GameObject.Find("Dialog"));
            Assert.True(Slot("Slot0").Free);
        }

        [Fact]
        public void LoadingASlotMakesItTheGameAndLoadsItsLevel()
        {
            Scenes.BuildSaves(Status(3), "Meadow", true);
            Open("Slot2", "Save");
            // Rebuilds the scene as Cave at level 8, so the load passes only if it brings back
            // Meadow and level 3 from slot 2.
            Scenes.BuildSaves(Status(8), "Cave", true);

            Open("Slot2", "Load");

            Assert.Equal("Meadow", SceneManager.GetActiveScene().name);
            Assert.Equal(3, GameManager.Status.Player.level);
            Assert.True(GameManager.Status.ReturningFromSave);
        }

        [Fact]
        public void TheMessagesTellOfNoSlotAndOfAnEmptySlot()
        {
            Scenes.BuildSaves(Status(3), "Meadow", false);
            Open("Load");
            Assert.Equal("No slot selected", Message);

            Commands.Click("Slot1");
            Commands.Click("Load");
            Assert.Equal("This slot is empty", Message);
            Assert.Null(GameObject.Find("Save"));

            // The message does not stay: 70 frames later it is empty.
            Commands.Frames(70);
            Assert.Equal(string.Empty, Message);
        }

        [Fact]
        public void ASaveOfAnotherVersionShowsRedAndOffersNeitherSaveNorLoad()
        {
            Scenes.BuildSaves(Status(3), "Meadow", true);
            Open("Slot1", "Save");
            // SceneTest gives each test a fresh data folder, so the one save is the only file
            // there.
            var file = Directory.GetFiles(Application.persistentDataPath).Single();
            // Edits the raw text so the stored version reads "0.9" instead of "1.0". Slot 1 must
            // then show red and offer neither Save nor Load.
            File.WriteAllText(file, File.ReadAllText(file).Replace("\"Version\":\"1.0\"", "\"Version\":\"0.9\""));

            Open("Slot1");

            Assert.Equal(Color.red, Slot("Slot1").GetComponent<Image>().color);
            Assert.Null(GameObject.Find("Save"));
            Assert.Null(GameObject.Find("Load"));
        }
    }
}
