using MileRel.OnEvent;
using MileRel.Pelbelia;
using MileRel.Pelbelia.Yarn;
using System.Collections.Generic;

namespace MileRel.Pelbelia
{
    /// <summary>
    /// Removes the yarn variables from Yarn Spinner's Variable Storage when this gameobject receives an event.
    /// </summary>
    public class RemoveYarnVariablesOnEvent : OnEvent.OnEvent
    {
        /// <summary>
        /// The variable names in Yarn.
        /// </summary>
        public List<string> VariableNames = new List<string>();

        /// <summary>
        /// Names with no stored variable are passed to RemoveVariable like any other; the list
        /// order is the removal order.
        /// </summary>
        public override void OnEventFunc(EventData data)
        {
            foreach(string variableName in VariableNames)
            {
                VariableStorage.RemoveVariable(variableName);
            }
        }
    }
}
