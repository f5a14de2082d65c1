/*
 * Rebuilds a string property from a format template and the current values of the listed Yarn
 * variables, on each event and, by default, on enable.
 */
using System.Collections.Generic;
using MileRel.OnEvent;
using UnityEngine;
using Yarn;
using static MileRel.Pelbelia.Yarn.VariableStorage;

namespace MileRel.Pelbelia
{
    public class FormatStringFromYarnVariablesOnEvent : MileRel.OnEvent.OnEvent
    {
        public StringPropertyDelegate StringProp = new();
        public bool UpdateOnEnable = true;
        public List<string> VariableNames = new();
        private string OriginalText;

        public override void OnEventFunc(EventData data)
        {
            UpdateString();
        }

        public override void Awake()
        {
            base.Awake();
            // The template is the property's text at the first Awake; later calls keep it, so
            // formatted output never becomes the template.
            if (OriginalText == null)
            {
                OriginalText = StringProp.GetValue();
            }
        }

        private void OnEnable()
        {
            if (UpdateOnEnable)
            {
                UpdateString();
            }
        }

        public void UpdateString()
        {
            if (!StringProp.CanGetSet)
            {
                Debug.Log("Cannot get and set property: " + StringProp.MemberName);
                return;
            }
            // Values are passed in VariableNames order, so {0} takes the first name's value and
            // {1} the second; the TryGetVariable result is ignored.
            var vals = new Value[VariableNames.Count];
            for(int i = 0; i < VariableNames.Count; i++)
            {
                TryGetVariable(VariableNames[i], out vals[i]);
            }
            StringProp.SetValue(string.Format(OriginalText, vals));
        }
    }
}
