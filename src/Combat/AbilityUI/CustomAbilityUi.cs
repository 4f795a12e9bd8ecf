using UnityEngine;
using UnityEngine.UI;

namespace GalraVik.CloudMeadow.Combat.AbilityUI
{
    /// <summary>
    /// The ability buttons of the unit whose turn it is. A profile may bring its own; the combat
    /// manager's default is used otherwise.
    /// </summary>
    public class CustomAbilityUi : MonoBehaviour
    {
        private static GameObject abilityButtonPrefab;
        private static GameObject abilityActionBar;
        private static GameObject abilityButtonBar;

        public static void Populate(Canvas canvas, GameObject buttonPrefab, GameObject actionBar,
                                    GameObject abilitiesBar, GameObject genericBar)
        {
            abilityButtonPrefab = buttonPrefab;
            abilityActionBar = actionBar;
            abilityButtonBar = abilitiesBar;
        }

        /// <summary>
        /// Removes the ability buttons.
        /// </summary>
        public static void OnCombatEnd()
        {
            foreach (Transform button in abilityButtonBar.transform)
            {
                Destroy(button.gameObject);
            }
        }

        /// <summary>
        /// One button per ability that is not passive, usable at cooldown 0.
        /// </summary>
        public void OnUnitTurnEvent(CombatUnit unit)
        {
            OnCombatEnd();

            for (var i = 0; i < unit.Abilities.Count; i++)
            {
                var ability = unit.Abilities[i];
                var index = i;

                if (ability.IsPassive)
                {
                    continue;
                }

                var button = Instantiate(abilityButtonPrefab);
                button.name = ability.Name;
                button.transform.SetParent(abilityButtonBar.transform);
                button.GetComponentInChildren<Text>(true).text = ability.Name;
                button.GetComponent<Button>().interactable = unit.Cooldowns[i] == 0;
                button.GetComponent<Button>().onClick.AddListener(() => unit.CombatManager.SetPendingAbility(ability, index));
            }
        }

        public void OnShowEvent()
        {
            abilityActionBar.SetActive(true);
        }

        public void OnHideEvent()
        {
            abilityActionBar.SetActive(false);
        }
    }
}
