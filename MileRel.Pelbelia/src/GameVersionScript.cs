/*
 * Fills the current version into the text's {0} placeholder, then awaits the remote version. If
 * the remote version is newer, appends a smaller notice and adds an OpenUrlOnEvent that opens URL
 * on the Clicked event. Nothing happens without VersionText.
 */
using MileRel.OnEvent;
using MileRel.Versioning;
using MileRel.Pelbelia.ScriptableObjects;
using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class GameVersionScript : MonoBehaviour
    {
        public TMP_Text VersionText;
        public string URL = "https://www.MileRel.net/";

        private async void Start()
        {
            if (VersionText)
            {
                VersionText.text = string.Format(VersionText.text, GameGlobals.CurrentVersion);
                // Start is async void, so the rest runs after the await completes, possibly
                // several frames later.
                UnityApplicationVersion triangularDationVersion = await GameGlobals.GetRemoteVersion();
                if (triangularDationVersion > GameGlobals.CurrentVersion)
                {
                    VersionText.text += string.Format("<size=60%>\n\nClick here for version {0:F2}!</size>", triangularDationVersion);

                    OpenUrlOnEvent openUrlOnEvent = gameObject.AddComponent<OpenUrlOnEvent>();
                    openUrlOnEvent.ListenEventName = "Clicked";
                    openUrlOnEvent.URL = URL;
                }
            }
        }
    }
}
