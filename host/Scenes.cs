/*
 * Builds each host scene in code: a scene is loaded by name, GameManager.Status is set where
 * given, and engine objects are then created with Make, wired with UnityEvent listeners and filled
 * in through Set, which writes private fields by reflection. Templates go under an inactive
 * Prefabs root and are handed to the managers or to the resource registry, and Spawn copies a
 * registered one into place. Each builder returns the component its scene centers on; Chest and
 * Torch give the dungeon identified objects whose public fields a save can keep.
 */
using System;
using System.Linq;
using GalraVik.CloudMeadow.Combat;
using GalraVik.CloudMeadow.Combat.AbilityUI;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Persistence;
using GalraVik.CloudMeadow.Serialization;
using GalraVik.CloudMeadow.UI;
using GalraVik.CloudMeadow.UI.CombatRewardWindow;
using GalraVik.CloudMeadow.UI.Window;
using GalraVik.CloudMeadow.UI.Window.Implementation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// What the engine would load from the game's scenes, built in code as its inspector would:
    /// prefabs under an inactive root, serialized fields set, each button wired to the method the
    /// scene calls.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// The fight of the description, after which the game returns to returnScene.
        /// </summary>
        public static CombatManagerNew BuildCombat(GameStatus status, CombatDescription description, string returnScene)
        {
            SceneManager.LoadScene("Combat");
            GameManager.Status = status;

            // Tagged MainCamera so Camera.main finds it, which the point command and NewCamera
            // rely on; z = -10 keeps the plane z = 0 in front of it.
            var eye = Make("Main Camera", null, typeof(UnityEngine.Camera));
            eye.tag = "MainCamera";
            eye.transform.position = new Vector3(0, 0, -10);
            Make("Background", null, typeof(SpriteRenderer));
            Make("Foreground", null, typeof(SpriteRenderer));

            var gameManager = Make("GameManager", null, typeof(GameManager)).GetComponent<GameManager>();
            gameManager.CombatDescription = description;
            gameManager.PreCombatSceneName = returnScene;

            Make("AssetManager", null, typeof(AssetManager));
            Make("AudioManager", null, typeof(AudioManager));
            MakeMessage();

            // Templates sit under this inactive root so they are not live in the scene while the
            // combat manager holds them as prefabs.
            var prefabs = Make("Prefabs", null);
            prefabs.SetActive(false);

            var unit = Make("CombatUnit", prefabs.transform, typeof(CombatUnit));
            var bars = Make("Bars", unit.transform);
            // The HP text is a child of Bars and the name text a child of the unit itself; each
            // reaches the unit's private fields by name.
            Set(unit.GetComponent<CombatUnit>(), "unitBars", bars);
            Set(unit.GetComponent<CombatUnit>(), "hpText", Make("HP", bars.transform, typeof(Text)).GetComponent<Text>());
            Set(unit.GetComponent<CombatUnit>(), "nameText", Make("Name", unit.transform, typeof(Text)).GetComponent<Text>());

            var actionButton = Make("ActionButton", prefabs.transform, typeof(Button));
            Make("Label", actionButton.transform, typeof(Text));

            var manager = Make("CombatManager", null);
            var canvas = Make("Canvas", manager.transform, typeof(Canvas));
            var actionBar = Make("ActionBar", canvas.transform);
            var abilitiesBar = Make("AbilitiesBar", actionBar.transform);
            var genericBar = Make("GenericBar", actionBar.transform);
            var skip = MakeButton("Skip", genericBar.transform);
            var exit = MakeButton("EmergencyExit", canvas.transform);
            // The action bar starts hidden, and because Click searches only active buttons, Skip
            // cannot be clicked until the bar is shown.
            actionBar.SetActive(false);

            var windowManager = Make("WindowManager", null, typeof(WindowManager)).GetComponent<WindowManager>();
            var rewardWindow = Make("RewardWindow", windowManager.transform, typeof(CombatRewardPanel));
            Set(rewardWindow.GetComponent<CombatRewardPanel>(), "rewardText",
                Make("Rewards", rewardWindow.transform, typeof(Text)).GetComponent<Text>());
            var continueButton = MakeButton("Continue", rewardWindow.transform);
            // The reward window stays inactive, so Click cannot reach Continue until the window is
            // shown.
            rewardWindow.SetActive(false);
            windowManager.CombatRewardWindow = new ManagedWindow<CombatRewardPanel>
            {
                Component = rewardWindow.GetComponent<CombatRewardPanel>()
            };

            var combat = manager.AddComponent<CombatManagerNew>();
            // Buttons are wired straight to the manager's methods, so a click runs the same code
            // an inspector-wired scene would.
            skip.onClick.AddListener(combat.SkipTurn);
            exit.onClick.AddListener(combat.AbortCombat);
            continueButton.onClick.AddListener(combat.EndCombat);

            // Set only finds private fields declared on CombatManagerNew itself; a misspelled name
            // throws here.
            Set(combat, "combatUnitPrefab", unit);
            Set(combat, "actionButtonPrefab", actionButton);
            Set(combat, "missText", MakeText("Miss", prefabs.transform, "MISS"));
            Set(combat, "evadeText", MakeText("Evade", prefabs.transform, "EVADE"));
            Set(combat, "critText", MakeText("Crit", prefabs.transform, "CRIT"));
            Set(combat, "resistText", MakeText("Resist", prefabs.transform, "RESIST"));
            Set(combat, "damageNumbers", Make("DamageNumbers", prefabs.transform, typeof(FloatingDigits)));
            Set(combat, "confetti", Make("Confetti", prefabs.transform, typeof(SpriteRenderer)));
            Set(combat, "defaultUi", manager.AddComponent<CustomAbilityUi>());
            Set(combat, "actionBar", actionBar);
            Set(combat, "abilitiesBar", abilitiesBar);
            Set(combat, "genericAbilityBar", genericBar);
            combat.EmergencyExitButton = exit.gameObject;

            // Each side's slots spread out from slot 0 by turns: ... 4 2 0 1 3 5 for the enemies,
            // mirrored for the allies.
            Func<int, float, Transform> anchor = (slot, side) =>
            {
                var go = Make((side < 0 ? "AllyAnchor" : "EnemyAnchor") + slot, null);
                // (slot + 1) / 2 is integer division, so the offset grows by 1.3 every two slots
                // and alternates sign: enemies sit at x = 4.5, 3.2, 5.8, 1.9, 7.1, 0.6 for slots 0
                // to 5, and allies at the same values negated.
                go.transform.position = new Vector3(side * (4.5f + (slot % 2 == 0 ? 1 : -1) * 1.3f * ((slot + 1) / 2)), 0, 0);
                return go.transform;
            };
            Set(combat, "allyAnchors", Enumerable.Range(0, 6).Select(slot => anchor(slot, -1)).ToArray());
            Set(combat, "enemyAnchors", Enumerable.Range(0, 6).Select(slot => anchor(slot, 1)).ToArray());

            return combat;
        }

        /// <summary>
        /// A level of the game in progress with the button that opens the save window.
        /// </summary>
        public static SavegamePanel BuildSaves(GameStatus status, string levelName, bool saveInLevel)
        {
            SceneManager.LoadScene(levelName);
            GameManager.Status = status;

            Make("GameManager", null, typeof(GameManager));
            Make("LevelDescription", null, typeof(LevelDescription)).GetComponent<LevelDescription>().SaveInLevel = saveInLevel;
            MakeMessage();

            var canvas = Make("Canvas", null, typeof(Canvas));
            var window = Make("SaveWindow", canvas.transform);
            // The window starts closed; only the OpenSaves button activates it, and until then
            // none of its buttons can be clicked.
            window.SetActive(false);
            MakeButton("OpenSaves", canvas.transform).onClick.AddListener(() => window.SetActive(true));

            var panel = window.AddComponent<SavegamePanel>();
            panel.OverwriteText = "Overwrite this save?";
            panel.DeleteText = "Delete this save?";

            for (var index = 0; index < 3; index++)
            {
                // slot is declared inside the loop, so each listener below captures its own slot
                // rather than the last one.
                var slot = MakeSlot("Slot" + index, window.transform);
                slot.Index = index;
                // The clickable button is a child with the slot's own name, so 'click Slot1'
                // selects the slot with Index 1; the slot object itself has no Button.
                MakeButton(slot.name, slot.transform).onClick.AddListener(() => panel.SelectSaveSlot(slot));
            }

            Set(panel, "saveButton", MakeButton("Save", window.transform, panel.Save).gameObject);
            Set(panel, "loadButton", MakeButton("Load", window.transform, panel.Load).gameObject);
            MakeButton("Delete", window.transform, panel.Delete);
            MakeButton("Close", window.transform, panel.CloseWindow);

            var dialog = Make("Dialog", window.transform, typeof(ConfirmationPanel));
            Set(panel, "dialogPanel", dialog.GetComponent<ConfirmationPanel>());
            Set(panel, "dialogSaveSlot", MakeSlot("DialogSlot", dialog.transform).gameObject);
            Set(panel, "dialogText", Make("DialogText", dialog.transform, typeof(Text)).GetComponent<Text>());
            Set(panel, "overwriteButton", MakeButton("Overwrite", dialog.transform, panel.ConfirmOverwrite).gameObject);
            Set(panel, "deleteButton", MakeButton("ConfirmDelete", dialog.transform, panel.ConfirmDelete).gameObject);
            Set(panel, "cancelButton", MakeButton("Cancel", dialog.transform, panel.HideDialog).gameObject);
            // The dialog is hidden only after all its children are made, so its buttons stay
            // unclickable until it is shown.
            dialog.SetActive(false);

            return panel;
        }

        /// <summary>
        /// A dungeon floor: the player, the save menu, the prefabs Chest and Torch registered as
        /// resources, and a chest with a torch on it and a torch beside it.
        /// </summary>
        public static SaveLoadMenu BuildDungeon()
        {
            SceneManager.LoadScene("Dungeon");

            var gameManager = Make("GameManager", null, typeof(GameManager));
            // GameManager, the Player and the SaveLoadMenu are tagged DontDestroy; the chests and
            // torches are not.
            gameManager.tag = "DontDestroy";
            gameManager.GetComponent<GameManager>().Player = Make("Player", null);
            gameManager.GetComponent<GameManager>().Player.tag = "DontDestroy";

            var menu = Make("SaveLoadMenu", null, typeof(SaveLoadMenu));
            menu.tag = "DontDestroy";

            var prefabs = Make("Prefabs", null);
            prefabs.SetActive(false);

            foreach (var kind in new[] { typeof(Chest), typeof(Torch) })
            {
                // Each template gets ObjectIdentifier plus its own component, and its prefabName
                // is the type name, the same name it is registered under, so 'Chest' or 'Torch' is
                // what Spawn and the spawn command take.
                var prefab = Make(kind.Name, prefabs.transform, typeof(ObjectIdentifier), kind);
                prefab.GetComponent<ObjectIdentifier>().prefabName = kind.Name;
                Resources.Register(kind.Name, prefab);
            }

            var chest = Spawn("Chest", "ChestA", 2, 1, null);
            chest.GetComponent<Chest>().Gold = 25;
            // World (2, 2) under the chest at (2, 1) gives TorchA a local position of (0, 1).
            Spawn("Torch", "TorchA", 2, 2, chest.transform).GetComponent<Torch>().Lit = true;
            Spawn("Torch", "TorchB", -3, 0, null);

            return menu.GetComponent<SaveLoadMenu>();
        }

        /// <summary>
        /// An instance of a registered prefab, placed on the floor.
        /// </summary>
        public static GameObject Spawn(string prefab, string name, float x, float y, Transform parent)
        {
            // The registered template is copied at (x, y, 0) in world space before any parent is
            // set.
            var go = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(prefab), new Vector3(x, y, 0), Quaternion.identity);
            go.name = name;
            // SetParent keeps the world position, so x and y stay the object's place on the floor
            // even under a parent; a null parent leaves it at the root.
            go.transform.SetParent(parent);

            return go;
        }

        private static GameObject Make(string name, Transform parent, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);

            foreach (var component in components)
            {
                go.AddComponent(component);
            }

            return go;
        }

        /// <summary>
        /// The listener is optional because some buttons are wired afterwards by the caller, as the
        /// slot and combat buttons are.
        /// </summary>
        private static Button MakeButton(string name, Transform parent, UnityEngine.Events.UnityAction onClick = null)
        {
            var button = Make(name, parent, typeof(Button)).GetComponent<Button>();

            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }

            return button;
        }

        private static GameObject MakeText(string name, Transform parent, string text)
        {
            var go = Make(name, parent, typeof(Text));
            go.GetComponent<Text>().text = text;

            return go;
        }

        /// <summary>
        /// The message object carries both Text and PlayerMessage, and messageText points to that
        /// same Text, which Show reads to print messages.
        /// </summary>
        private static void MakeMessage()
        {
            var message = Make("PlayerMessage", null, typeof(Text), typeof(PlayerMessage));
            Set(message.GetComponent<PlayerMessage>(), "messageText", message.GetComponent<Text>());
        }

        private static SaveSlot MakeSlot(string name, Transform parent)
        {
            // The arrow starts hidden, while portrait, zone and information parts are filled into
            // the slot's public fields.
            var slot = Make(name, parent, typeof(Image), typeof(SaveSlot)).GetComponent<SaveSlot>();
            slot.Arrow = Make("Arrow", slot.transform);
            slot.Arrow.SetActive(false);
            slot.PlayerPortrait = Make("Portrait", slot.transform);
            slot.ZoneText = Make("Zone", slot.transform, typeof(Text)).GetComponent<Text>();
            slot.InformationText = Make("Information", slot.transform, typeof(Text)).GetComponent<Text>();

            return slot;
        }

        /// <summary>
        /// Looks up a non-public instance field on the runtime type, so private fields of base
        /// classes are not found; a missing field makes GetField return null and SetValue then
        /// throws.
        /// </summary>
        private static void Set(object component, string field, object value)
        {
            component.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                     .SetValue(component, value);
        }
    }

    /// <summary>
    /// An identified object of the dungeon floor, with what its save keeps.
    /// </summary>
    public class Chest : MonoBehaviour
    {
        public int Gold;
        public bool Opened;
    }

    /// <summary>
    /// Second kind of identified object; the Brightness of 0.8 is set on the template and carried
    /// by every copy.
    /// </summary>
    public class Torch : MonoBehaviour
    {
        public bool Lit;
        public float Brightness = 0.8f;
    }
}
