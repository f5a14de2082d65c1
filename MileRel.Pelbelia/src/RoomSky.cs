using MileRel.GameSession;
using MileRel.Pelbelia.ScriptableObjects;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Shows the current sky sprite from GameGlobals behind the room and swaps it when world time
    /// changes or the object is enabled.
    /// </summary>
    public class RoomSky : MonoBehaviour
    {
        private SpriteRenderer SkySprite;

        private void Awake()
        {
            // See no reason to create a prefab for this.
            SkySprite = new GameObject("BackgroundSky", typeof(SpriteRenderer)).GetComponent<SpriteRenderer>();
            
            SkySprite.transform.parent = transform;
            // Place far back, so that anything that renders later will render in front.
            SkySprite.transform.localPosition = new Vector3(0,0,100);
            // Disconnected in OnDestroy, as the session outlives the room.
            EventSystem.Connect(Game.GameSession, GameSessionEvents.WorldTimeUpdated, OnWorldTimeUpdated);
            
            SkySprite.sprite = GameGlobals.Instance.CurrentSkySprite;
        }

        private void OnWorldTimeUpdated(EventData obj)
        {
            SkySprite.sprite = GameGlobals.Instance.CurrentSkySprite;
        }

        private void OnEnable()
        {
            // Refreshes on enable because WorldTimeUpdated events may arrive while this room is
            // disabled.
            SkySprite.sprite = GameGlobals.Instance.CurrentSkySprite;
        }

        private void OnDestroy()
        {
            EventSystem.Disconnect(Game.GameSession, GameSessionEvents.WorldTimeUpdated, OnWorldTimeUpdated);
        }
    }
}
