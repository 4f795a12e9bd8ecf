/*
 * Drives the save/load window. Each child SaveSlot is refreshed when the panel is enabled, and
 * clicking one records it as the selection and sets which buttons are shown. Save, Load and Delete
 * then act on that selection. Saving into an occupied slot and deleting both go through a
 * confirmation dialog that shows a copy of the chosen slot in dialogSaveSlot; ConfirmOverwrite and
 * ConfirmDelete finish the action, and HideDialog restores the normal buttons. The Save button is
 * only offered when the current level allows saving. Disabling the panel drops the selection and
 * destroys the slots' portrait images.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using GalraVik.Common;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Utilities;
using GalraVik.CloudMeadow.UI.Window;
using GalraVik.CloudMeadow.UI.Window.Implementation;

namespace GalraVik.CloudMeadow.Persistence
{
    [RequireComponent(typeof(ModalWindow))]
    public class SavegamePanel : MonoBehaviour
    {
        [SerializeField]
        private GameObject saveButton;
        [SerializeField]
        private GameObject loadButton;
        [SerializeField]
        private GameObject cancelButton;
        [SerializeField]
        private GameObject overwriteButton;
        [SerializeField]
        private GameObject deleteButton;
        [SerializeField]
        private GameObject dialogSaveSlot;
        [SerializeField]
        private ConfirmationPanel dialogPanel;
        [SerializeField]
        private Text dialogText;

        public string OverwriteText;
        public string DeleteText;

        /// <summary>
        /// Filled once in Awake. OnEnable searches the children again instead of using this array.
        /// </summary>
        private SaveSlot[] cachedSaveSlots;
        private SaveSlot selectedSaveSlot;
        private ModalWindow cachedModalWindow;

        public bool SaveButtonEnabled { get { return LevelDescription.Instance.SaveInLevel; } }

        /// <summary>
        /// Only the chosen slot keeps its arrow. A slot whose stored version is incompatible gets
        /// neither Save nor Load. An empty or compatible slot gets Load, plus Save when the level
        /// allows it; Load itself refuses an empty slot later.
        /// </summary>
        public void SelectSaveSlot(SaveSlot saveSlot)
        {
            selectedSaveSlot = saveSlot;

            foreach(var ss in cachedSaveSlots)
            {
                ss.Deselect();
            }

            saveSlot.Select();

            {
                var g = SaveGameManager.GetData(saveSlot.Index);
                if(g != null)
                {
                    if(GameManager.CompadiableVersions.Contains(g.Version))
                    {
                        saveButton.SetActive(SaveButtonEnabled);
                        loadButton.SetActive(true);
                    }
                    else
                    {
                        saveButton.SetActive(false);
                        loadButton.SetActive(false);
                    }
                }
                else
                {
                    saveButton.SetActive(SaveButtonEnabled);
                    loadButton.SetActive(true);
               }
           }
        }

        public void DeselectSaveSlot()
        {
            selectedSaveSlot = null;

            foreach(var ss in cachedSaveSlots)
            {
                ss.Deselect();
            }
        }

        public void CleanSaveSlot()
        {
            selectedSaveSlot = null;

            foreach(var ss in cachedSaveSlots)
            {
                ss.ClearSlot();
            }
        }

        public void Save()
        {
            // Unity's bool conversion of the component is false both for null and for a destroyed
            // slot.
            if(!selectedSaveSlot)
            {
                PlayerMessage.Instance.ShowMessage("No slot selected", 1f, null);
            }
            else
            {
                // An empty slot is written at once and the window closed. An occupied one waits
                // for ConfirmOverwrite.
                if(selectedSaveSlot.Free)
                {
                    SaveGameManager.Save(selectedSaveSlot.Index);
                    HideDialog();
                    CloseWindow();
                }
                else
                {
                   ShowOverwriteDialog();
                }
            }
        }

        /// <summary>
        /// Expects selectedSaveSlot to be set, which holds when this is reached from the dialog
        /// opened by Save.
        /// </summary>
        public void ConfirmOverwrite()
        {
            SaveGameManager.Save(selectedSaveSlot.Index);
            HideDialog();
            CloseWindow();
        }

        public void Delete()
        {
            // Deleting an empty slot is answered the same way as having no selection.
            if(!selectedSaveSlot || selectedSaveSlot.Free)
            {
                PlayerMessage.Instance.ShowMessage("No slot selected", 1f, null);
            }
            else
            {
               ShowDeleteDialog();
            }
        }

        public void ConfirmDelete()
        {
            SaveGameManager.Delete(selectedSaveSlot.Index);
            // Re-reads the slot after deletion. If GetData now returns nothing, the slot turns
            // Free and hides its portrait and texts.
            selectedSaveSlot.LoadData();
            HideDialog();
        }

        public void Load()
        {
            if(!selectedSaveSlot)
            {
                PlayerMessage.Instance.ShowMessage("No slot selected", 1f, null);
            }
            else if(selectedSaveSlot.Free)
            {
                PlayerMessage.Instance.ShowMessage("This slot is empty", 1f, null);
            }
            else
            {
                SaveGameManager.Load(selectedSaveSlot.Index);
                // Set after the load call. This method does not close the window.
                GameManager.Status.ReturningFromSave = true;
            }
        }

        public void CloseWindow()
        {
            cachedModalWindow.ConfirmButtonEvent();
        }

        public void HideDialog()
        {
            // Removes the portraits that ShowDialog's LoadData created on the dialog copy.
            dialogSaveSlot.GetComponent<SaveSlot>().ClearSlot();
            dialogPanel.ClosePanel();

            cancelButton.SetActive(false);
            deleteButton.SetActive(false);
            overwriteButton.SetActive(false);

            saveButton.SetActive(SaveButtonEnabled);
            loadButton.SetActive(true);
        }

        private void Awake()
        {
            cachedModalWindow = GetComponent<ModalWindow>();
            cachedSaveSlots = this.gameObject.GetComponentsInChildren<SaveSlot>();
        }

        private void ShowDialog()
        {
            dialogPanel.SetActiveFromParent(cachedModalWindow);
            // The dialog copy reads the same record as the selected slot, so it shows the same
            // summary.
            dialogSaveSlot.GetComponent<SaveSlot>().Index = selectedSaveSlot.Index;
            dialogSaveSlot.GetComponent<SaveSlot>().LoadData();

            cancelButton.SetActive(true);

            // Save and Load are hidden while the dialog is up, so only Cancel and the overwrite or
            // delete button act. HideDialog brings them back.
            loadButton.SetActive(false);
            saveButton.SetActive(false);
        }

        private void ShowOverwriteDialog()
        {
            ShowDialog();
            dialogText.text = OverwriteText;
            overwriteButton.SetActive(true);
        }

        private void ShowDeleteDialog()
        {
            ShowDialog();
            dialogText.text = DeleteText;
            deleteButton.SetActive(true);
        }

        private void OnDisable()
        {
            DeselectSaveSlot();
            CleanSaveSlot();
        }

        /// <summary>
        /// Each opening starts with the dialog closed and its buttons hidden, then reloads every
        /// child slot.
        /// </summary>
        private void OnEnable()
        {
            saveButton.SetActive(SaveButtonEnabled);
            cancelButton.SetActive(false);
            overwriteButton.SetActive(false);
            deleteButton.SetActive(false);
            dialogPanel.ClosePanel();

            foreach(var saveSlot in this.gameObject.GetComponentsInChildren<SaveSlot>())
            {
                saveSlot.LoadData();
            }
        }
    }
}
