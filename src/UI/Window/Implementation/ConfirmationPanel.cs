/*
 * Moves the panel under a modal window to show it, and hides it again.
 */
using UnityEngine;

namespace GalraVik.CloudMeadow.UI.Window.Implementation
{
    public class ConfirmationPanel : MonoBehaviour
    {
        /// <summary>
        /// Shows the panel on its window.
        /// </summary>
        public void SetActiveFromParent(ModalWindow window)
        {
            // SetParent keeps the panel's world position, not its local layout.
            transform.SetParent(window.transform);
            gameObject.SetActive(true);
        }

        public void ClosePanel()
        {
            gameObject.SetActive(false);
        }
    }
}
