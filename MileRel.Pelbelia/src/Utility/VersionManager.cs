/*
 * Restores saved game state from a SaveFileInfo by choosing a loader from the file's major
 * version. Only major version 6 has a loader, DeserializeV4. Any other version yields null, so
 * IsVersionSupported returns false and DeserializeSaveFile does nothing. The loader applies global
 * variables, then fade controllers, then the wayback machine state.
 */
using System;
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.Utility
{
    public class VersionManager : MonoBehaviour
    {
        public static bool IsVersionSupported(int version) => GetDeserializationFunc(version) != null;

        public static void DeserializeSaveFile(SaveGameManager.SaveFileInfo info)
        {
            GetDeserializationFunc(info.FileVersion.MajorVersion)?.Invoke(info);
        }

        /// <summary>
        /// Maps a major version to a loader. Adding a version means adding a case here, which also
        /// makes IsVersionSupported accept it.
        /// </summary>
        private static Action<SaveGameManager.SaveFileInfo> GetDeserializationFunc(int version) => version switch
        {
            6 => DeserializeV4,
            _ => null
        };
        
        private static void DeserializeV4(SaveGameManager.SaveFileInfo info)
        {
            DeserializeGlobalVariables_1(info);
            DeserializeFadeControllers_0(info);
            DeserializeWaybackMachine_0(info);
        }

        private static void DeserializeGlobalVariables_1(SaveGameManager.SaveFileInfo info)
            => JsonUtility.FromJsonOverwrite(info.WorldManagerJSON, (WorldManager.Instance));

        private static void DeserializeFadeControllers_0(SaveGameManager.SaveFileInfo info)
            => SerializedBehaviour<FadeController>.DeserializeObjects(info.FadeControllers);

        private static void DeserializeWaybackMachine_0(SaveGameManager.SaveFileInfo info)
        {
            // A null or empty string leaves the wayback machine as it is.
            if (!String.IsNullOrEmpty(info.WaybackMachineJSON))
            {
                // These two references are captured before the overwrite and put back after it, so
                // the loaded JSON cannot replace them.
                TextSettings       settings = WaybackMachine.Instance.TextSettings;
                var                 textBox  = WaybackMachine.Instance.ListenTextBox;
                JsonUtility.FromJsonOverwrite(info.WaybackMachineJSON, (WaybackMachine.Instance));
                WaybackMachine.Instance.TextSettings  = settings;
                WaybackMachine.Instance.ListenTextBox = textBox;
            }
        }
    }
}
