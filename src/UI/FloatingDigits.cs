/*
 * Shows a signed, rounded number on the attached text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace GalraVik.CloudMeadow.UI
{
    [RequireComponent(typeof(Text))]
    public class FloatingDigits : MonoBehaviour
    {
        public void Display(float value, bool healing)
        {
            // 12.5 rounds to 12 under Unity's banker's rounding.
            GetComponent<Text>().text = (healing ? "+" : "-") + Mathf.RoundToInt(value);
        }
    }
}
