using MileRel.GameSession;
using UnityEngine;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Shakes this object around its rest position when "ScreenShake" arrives on the game session.
    /// A new shake replaces the running one, so a zero duration stops an endless shake.
    /// </summary>
    public class ShakeOnEvent : OnEvent.OnEvent
    {
        public class ShakeEvent : EventData
        {
            public float Duration;
            public float Intensity;
            /// <summary>
            /// "both", "horizontal" or "vertical".
            /// </summary>
            public string Direction;

            public ShakeEvent(float duration, float intensity, string direction)
            {
                Duration = duration;
                Intensity = intensity;
                Direction = direction;
            }
        }

        private ShakeEvent shake;
        private float timeLeft;
        private Vector3 restPosition;

        public ShakeOnEvent() => listenEventName = "ScreenShake";

        public override void Awake()
        {
            // The session object is made at run time, so no scene can name it as the target.
            if (!listenEventName.EventObject)
                listenEventName.EventObject = Game.GameSession;
            base.Awake();
        }

        public override void OnEventFunc(EventData data)
        {
            if (!(data is ShakeEvent newShake))
                return;
            if (shake == null)
                restPosition = transform.localPosition;
            shake = newShake;
            timeLeft = newShake.Duration;
        }

        private void Update()
        {
            if (shake == null)
                return;
            timeLeft -= Time.deltaTime;
            if (timeLeft <= 0)
            {
                transform.localPosition = restPosition;
                shake = null;
                return;
            }
            Vector3 offset = Random.insideUnitCircle * shake.Intensity;
            if (shake.Direction == "horizontal")
                offset.y = 0;
            else if (shake.Direction == "vertical")
                offset.x = 0;
            transform.localPosition = restPosition + offset;
        }
    }
}
