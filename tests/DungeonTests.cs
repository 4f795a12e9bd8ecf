/*
 * Tests the dungeon save round trip through SaveLoadMenu. Each test gets an empty world and a
 * fresh data folder from SceneTest, builds the dungeon scene and runs one frame. It then saves,
 * clears, loads or deletes the save keyed by 2.0f, whose file the tests reach as "Dungeon 2.json"
 * under SaveLoad.SaveGamePath. The tests check that loaded objects, links and positions match what
 * was saved, and that a save of another version, or one holding an unsupported field type, is not
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using GalraVik.Common;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Serialization;
using Host;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DungeonTests : SceneTest
    {
        private readonly SaveLoadMenu menu;

        public DungeonTests()
        {
            menu = Scenes.BuildDungeon();
            Commands.Frames(1);
        }

        [Fact]
        public void AFloorIsSavedClearedAndLoadedBack()
        {
            // Moves the player and turns TorchB away from their built values, so the checks after
            // loading can only pass if the save carried these changes.
            GameManager.Instance.Player.transform.position = new Vector3(4, 5, 0);
            GameObject.Find("TorchB").transform.rotation = new Quaternion(0, 0, 1, 0);
            menu.SaveGame(2.0f);

            SaveLoadMenu.ClearScene();
            Assert.Null(GameObject.Find("ChestA"));
            Assert.NotNull(GameObject.Find("Player"));

            menu.LoadGame(2.0f);

            var chest = GameObject.Find("ChestA");
            var torch = GameObject.Find("TorchA");
            Assert.Equal(25, chest.GetComponent<Chest>().Gold);
            Assert.True(torch.GetComponent<Torch>().Lit);
            Assert.Same(chest.transform, torch.transform.parent);
            Assert.Equal(new Vector3(2, 2, 0), torch.transform.position);
            Assert.Equal(new Quaternion(0, 0, 1, 0), GameObject.Find("TorchB").transform.rotation);
            // The player's spot is read from GameManager.Status rather than from the player's
            // transform.
            Assert.Equal(new[] { 4f, 5f }, new[] { GameManager.Status.PlayerLocation.x, GameManager.Status.PlayerLocation.y });
            Assert.DoesNotContain("Version", File.ReadAllText(SaveLoad.SaveGamePath + "Dungeon 2.json"));
        }

        [Fact]
        public void ASaveOfAnotherVersionIsDeletedAndNotLoaded()
        {
            menu.SaveGame(2.0f);
            // Writes over the save with data claiming version "0.9", run through Crypt. Loading it
            // must bring back nothing and remove the whole save folder.
            File.WriteAllText(SaveLoad.SaveGamePath + "Dungeon 2.json", JsonUtility.ToJson(new Data("0.9", Vector3.zero)).Crypt());
            SaveLoadMenu.ClearScene();

            menu.LoadGame(2.0f);

            Assert.Null(GameObject.Find("ChestA"));
            Assert.False(Directory.Exists(SaveLoad.SaveGamePath));
        }

        [Fact]
        public void ASaveThatHoldsATypeNoSaveGameHoldsIsNotLoaded()
        {
            menu.SaveGame(2.0f);
            var chest = new SceneObject { name = "ChestC", prefabName = "Chest" };
            // A System.Version value in the chest's fields makes the load throw
            // SerializationException, and ChestC must not reach the scene.
            chest.objectComponents.Add(new ObjectComponent { componentName = "Host.Chest", fields = new Dictionary<string, object> { { "Note", new Version(1, 0) } } });
            // Writes over the "Dungeon 2" save that the menu just made.
            SaveLoad.Save(new SaveGame("Dungeon 2", new List<SceneObject> { chest }));

            Assert.Throws<SerializationException>(() => menu.LoadGame(2.0f));
            Assert.Null(GameObject.Find("ChestC"));
        }

        [Fact]
        public void SaveExistsUntilTheSaveIsDeleted()
        {
            Assert.False(menu.SaveExists(2.0f));
            menu.SaveGame(2.0f);
            Assert.True(menu.SaveExists(2.0f));

            menu.DeleteSave(2.0f);

            Assert.False(menu.SaveExists(2.0f));
        }
    }
}
