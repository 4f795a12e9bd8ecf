using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Monsters;
using Host;
using Xunit;

namespace Tests
{
    public class SaveSlotTests : SceneTest
    {
        private static GameStatus Status()
        {
            return new GameStatus { Player = new MonsterStats { Name = "Hero", ProfileName = "Player", level = 9 } };
        }

        [Fact]
        public void SavingToAFreeSlotWritesTheGameAndClosesTheWindow()
        {
            var panel = Scenes.BuildSaves(Status(), "Meadow", true);
            Commands.Click("OpenSaves");
            Commands.Click("Slot1");
            Commands.Click("Save");

            Assert.False(panel.gameObject.activeSelf);
            Assert.Equal("Meadow", SaveGameManager.GetData(1).LevelName);
            Assert.Equal(GameManager.Version, SaveGameManager.GetData(1).Version);
            Assert.Null(SaveGameManager.GetData(0));
        }
    }
}
