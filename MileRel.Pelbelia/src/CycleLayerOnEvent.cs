/*
 * Cycles the object's layer through VariableList on each event, with the layer it had at Awake
 * appended as the last entry.
 */
using System.Collections.Generic;
using MileRel.OnEvent;

namespace MileRel.Pelbelia
{
    public class CycleLayerOnEvent : MileRel.OnEvent.OnEvent
    {
        public List<Layer> VariableList = new(0);
        public List<Layer>.Enumerator NextLayer;

        public override void Awake()
        {
            base.Awake();
            VariableList.Add(gameObject.layer);
            NextLayer = VariableList.GetEnumerator();
            NextLayer.MoveNext();
        }

        public override void OnEventFunc(EventData data)
        {
            // Applies the current entry, then advances and restarts at the end. Example: list 5,8
            // plus a starting layer of 0 gives 5, 8, 0, 5.
            gameObject.layer = NextLayer.Current;
            if (!NextLayer.MoveNext())
            {
                NextLayer = VariableList.GetEnumerator();
                NextLayer.MoveNext();
            }
        }
    }
}
