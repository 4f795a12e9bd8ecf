using UnityEngine;
using UnityEngine.UI;

namespace GalraVik.CloudMeadow.UI.Window
{
    public class WindowManager : Managers.Manager<WindowManager>
    {
        public ManagedWindow<CombatRewardWindow.CombatRewardPanel> CombatRewardWindow;

        protected override bool DontDestroy => false;
    }

    [System.Serializable]
    public class ManagedWindow<T> where T : Component
    {
        public T Component;

        public bool IsActive => Component.gameObject.activeSelf;
    }

    public class ModalWindow : MonoBehaviour
    {
        /// <summary>
        /// Closes the window.
        /// </summary>
        public void ConfirmButtonEvent()
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The line of text that tells the player what to do.
    /// </summary>
    public class PlayerMessage : Managers.Manager<PlayerMessage>
    {
        [SerializeField]
        private Text messageText;

        protected override bool DontDestroy => false;

        public void ShowMessage(string message)
        {
            messageText.text = message;
        }

        /// <summary>
        /// Shows the message for that many seconds, then clears it and calls back.
        /// </summary>
        public void ShowMessage(string message, float seconds, System.Action callback)
        {
            ShowMessage(message);
            StartCoroutine(ClearAfter(seconds, callback));
        }

        public void ClearMessage()
        {
            messageText.text = string.Empty;
        }

        private System.Collections.IEnumerator ClearAfter(float seconds, System.Action callback)
        {
            yield return new WaitForSeconds(seconds);

            ClearMessage();
            callback?.Invoke();
        }
    }
}
