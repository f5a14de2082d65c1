/*
 * Responds to an event by writing a dialogue flag to Yarn storage, broadcasting the configured
 * sprite as a SetMinicon event, and then adjusting the static MouseMinicon's pivot and raycast
 * setting.
 */
using MileRel.GameSession;
using MileRel.OnEvent;
using MileRel.Pelbelia.UI;
using MileRel.Pelbelia.Yarn;

using UnityEngine;

namespace MileRel.Pelbelia.Physics
{
    public class SetMiniconOnEvent : OnEvent.OnEvent
    {
        public Sprite MiniconSprite;
        public bool ShowMiniconWithDialogue;
        public bool SetOffsetFromPivot = true;
        public bool MiniconIsRaycastTarget = true;
        public override void OnEventFunc(EventData data)
        {
            // The flag is written to Yarn storage before the sprite event is dispatched.
            VariableStorage.SetVariable("ShowMiniconWithDialogue", new global::Yarn.Value(ShowMiniconWithDialogue));
            Game.GameSession.DispatchEvent("SetMinicon"
                , new EventData<Sprite>(MiniconSprite));
            // When this is off, this method leaves the minicon's current pivot untouched.
            if (SetOffsetFromPivot)
                Pelbelia.UI.MouseMinicon.SetPivot(MiniconSprite);
            // This is set on every event, not only when the pivot is set.
            Pelbelia.UI.MouseMinicon.MiniconIsRaycastTarget = MiniconIsRaycastTarget;
        }
    }
}
