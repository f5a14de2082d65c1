/*
 * On each event, writes the next value of VariableList into the Yarn variable VariableName, going
 * back to the first value after the last.
 */
using System.Collections.Generic;
using MileRel.OnEvent;
using Yarn;

namespace MileRel.Pelbelia
{
    public class CycleYarnVariableOnEvent : MileRel.OnEvent.OnEvent
    {
        public bool SerializeVariable = true;
        public string VariableName = string.Empty;
        public List<Value> VariableList = new(0);
        public List<Value>.Enumerator NextVariable;

        public override void Awake()
        {
            base.Awake();
            // The enumerator is a struct held in a field, so MoveNext advances it in place;
            // changing VariableList after this makes later MoveNext calls throw.
            NextVariable = VariableList.GetEnumerator();
            NextVariable.MoveNext();
        }

        public override void OnEventFunc(EventData data)
        {
            Yarn.VariableStorage.SetVariable(VariableName, new Value(NextVariable.Current), SerializeVariable);
            if (!NextVariable.MoveNext())
            {
                NextVariable = VariableList.GetEnumerator();
                NextVariable.MoveNext();
            }
        }
    }
}
