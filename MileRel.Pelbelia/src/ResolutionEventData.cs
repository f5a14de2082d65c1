/*
 * Event payload naming its base's two values as the previous and new resolution, in that order.
 */
using UnityEngine;

namespace MileRel.Pelbelia
{
    public class ResolutionEventData : EventData<Vector2Int, Vector2Int>
    {
        public Vector2Int PreviousRes => value;
        public Vector2Int NewRes => value2;

        public ResolutionEventData(Vector2Int previousRes, Vector2Int currentRes) : base(previousRes, currentRes) { }
    }
}
