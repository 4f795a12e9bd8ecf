/*
 * Fills one save slot's summary. LoadData fetches the record for Index from SaveGameManager, tints
 * the slot red when its version is not compatible and white otherwise, writes the zone, level,
 * date and play-time text, and adds an image for the player and up to three party members under
 * PlayerPortrait. Free records whether a record was found and decides whether the portrait and
 * texts are shown. LoadData only adds images and ClearSlot destroys them; the owning panel clears
 * on disable and loads again on enable.
 */
using UnityEngine;
using GalraVik.CloudMeadow.Managers;
using UnityEngine.UI;
using System.Linq;

namespace GalraVik.CloudMeadow.Persistence
{
    public class SaveSlot: MonoBehaviour
    {
        public GameObject Arrow;
        public GameObject PlayerPortrait;
        public Text ZoneText;
        public Text InformationText;

        public int Index = -1;
        /// <summary>
        /// True until LoadData finds a record. The panel saves into a Free slot without asking and
        /// refuses to load or delete one.
        /// </summary>
        public bool Free = true;

        public void LoadData()
        {
            var g = SaveGameManager.GetData(Index);

            if(g != null)
            {
                if(!GameManager.CompadiableVersions.Contains(g.Version))
                {
                    this.GetComponent<Image>().color = Color.red;
                }
                else
                {
                    this.GetComponent<Image>().color = Color.white;
                }

                Free = false;

                ZoneText.text = g.LevelName;
                InformationText.text =
                    string.Format("Level: {0}\nDate: {1}\n{2}",
                        g.Player.Level, g.CurrentTime.ShortForm(), GetTimePlayed(g.TimePlayed));

                // The player's image is created first, so it is the first child of PlayerPortrait.
                // Each image is reset to identity rotation, zero position and unit scale relative
                // to that parent.
                var go = new GameObject();
                go.name = "Player";
                go.AddComponent<Image>();
                go.GetComponent<Image>().sprite = g.Player.Profile.Protrait;
                go.transform.SetParent(PlayerPortrait.transform);
                go.transform.localRotation = Quaternion.identity;
                go.transform.localPosition = Vector3.zero;
                go.transform.localScale    = Vector3.one;
                go.GetComponent<Image>().SetNativeSize();

                for(int i = 0; i < g.Party.Count; i++)
                {
                    // At most three party portraits are made: with five party members, only
                    // indices 0, 1 and 2 get an image.
                    if(i >= 3)
                    {
                        break;
                    }

                    go = new GameObject();
                    go.name = g.Party[i].Name;

                    go.AddComponent<Image>();
                    go.GetComponent<Image>().sprite = g.Party[i].Profile.Protrait;
                    go.transform.SetParent(PlayerPortrait.transform);
                    go.GetComponent<Image>().SetNativeSize();
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localScale    = Vector3.one;
                }
            }
            else
            {
                Free = true;
            }

            PlayerPortrait.SetActive(!Free);
            ZoneText.gameObject.SetActive(!Free);
            InformationText.gameObject.SetActive(!Free);
        }

        public void ClearSlot()
        {
            foreach(Transform t in PlayerPortrait.transform)
            {
                Destroy(t.gameObject);
            }
        }

        public void Deselect() { Arrow.SetActive(false); }

        public void Select() { Arrow.SetActive(true); }

        /// <summary>
        /// Seconds become a TimeSpan string, e.g. 3725 gives "Time Played: 01:02:05".
        /// </summary>
        private string GetTimePlayed(long time)
        {
            return "Time Played: " + System.TimeSpan.FromSeconds(time);
        }
    }
}
