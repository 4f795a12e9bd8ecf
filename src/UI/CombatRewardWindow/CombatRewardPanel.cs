/*
 * Writes a combat's outcome, XP, korona and item names into one text field and shows the panel.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GalraVik.CloudMeadow.UI.CombatRewardWindow
{
    public class CombatRewardPanel : MonoBehaviour
    {
        [SerializeField]
        private Text rewardText;

        /// <summary>
        /// Fills the window and opens it.
        /// </summary>
        public void SetRewards(bool won, int xp, int korona, string[] items)
        {
            // Example: a win with 30 XP, 12 korona and no items reads Victory, XP: 30, Korona: 12,
            // Items: none, one per line.
            rewardText.text = $"{(won ? "Victory" : "Defeat")}\nXP: {xp}\nKorona: {korona}\n"
                              + $"Items: {(items.Length == 0 ? "none" : string.Join(", ", items))}";
            gameObject.SetActive(true);
        }
    }
}
