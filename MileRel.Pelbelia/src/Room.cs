/*
 * Represents a room as a Unity component that starts inactive and, while enabled, writes its
 * lighting override and default map type into the Yarn variable storage. Enabling writes both
 * variables, but disabling clears only the lighting one. OpenMap briefly swaps in another map type
 * around a "ToggleMap" event and then restores the room's default.
 */
using MileRel.Pelbelia.ScriptableObjects;
using MileRel.Pelbelia.Utility;
using MileRel.Pelbelia.Yarn;
using UnityEngine;
using UnityEngine.Serialization;
using Yarn;

namespace MileRel.Pelbelia
{
    public class Room : MonoBehaviour, IConstantIdentifier
    {
        [SerializeField]
        public string _Name;
        [SerializeField, HideInInspector, FormerlySerializedAs("SceneName")]
        public string _SceneName;
        [SerializeField, HideInInspector]
        private bool _OverrideLightingColor;
        public bool GameUIVisible = true;
        public Color LightingColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public bool AffectedByLighting;
        public bool AllowPauseMenu = true;
        public MapType MapToOpen;
        public MusicCue DefaultMusic;

        private const string LightingColorVariable = "LightingColor";
        private const string MapTypeVariable = "$PTemp.MapType";

        public string Name
        {
            get
            {
                // Name is re-synced with the GameObject name on every read, so renaming the object
                // also changes Name and ConstantIdentifier.
                if (_Name != gameObject.name)
                {
                    _Name = gameObject.name;
                }
                return _Name;
            }
        }

        public bool OverrideLightingColor
        {
            get
            {
                return _OverrideLightingColor;
            }
            set
            {
                // Turning the override on also forces AffectedByLighting to true, while turning it
                // off leaves AffectedByLighting unchanged.
                if (value == true)
                {
                    AffectedByLighting = true;
                }
                _OverrideLightingColor = value;
            }
        }

        public string SceneName
        {
            get
            {
                return _SceneName;
            }
        }

        // Interface implementations
        public string ConstantIdentifier
        {
            get
            {
                return Name;
            }
        }

        public enum MapType
        {
            TownMap,
            EverfreeMap
        }

        public void Awake()
        {
            // Every room deactivates itself on Awake, so OnEnable runs only when something
            // activates it later.
            gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            // Clearing first means a room without an override does not keep the lighting value
            // written by a previously enabled room.
            VariableStorage.RemoveVariable(LightingColorVariable);
            if (OverrideLightingColor == true)
            {
                // Stored as "#" followed by RGBA hex, in the form #RRGGBBAA.
                VariableStorage.SetVariable(LightingColorVariable, new Value("#" + ColorUtility.ToHtmlStringRGBA(LightingColor)), true);
            }
            VariableStorage.SetVariable(MapTypeVariable, new Value(MapToOpen.ToString()), true);
        }

        public void OpenEverfreeMap()
        {
            OpenMap(MapType.EverfreeMap);
        }

        public void OpenTownMap()
        {
            OpenMap(MapType.TownMap);
        }

        public void OpenMap(MapType type)
        {
            // The requested type is in place only during the event dispatch, after which the
            // room's own MapToOpen is written back.
            VariableStorage.SetVariable(MapTypeVariable, new Value(type.ToString()), true);
            GameSession.Game.GameSession.DispatchEvent("ToggleMap");
            VariableStorage.SetVariable(MapTypeVariable, new Value(MapToOpen.ToString()), true);
        }

        private void OnDisable()
        {
            // The map type variable stays in storage after disable, and only the lighting entry is
            // removed.
            VariableStorage.RemoveVariable(LightingColorVariable);
        }
    }
}
