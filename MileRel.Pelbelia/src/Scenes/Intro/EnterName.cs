/*
 * Handles name entry in the intro. SubmitName cleans the typed name, splits it into first and last
 * parts, and stores all three in Yarn variables. It then sets the prompt variable to false and
 * dispatches StartDialogue for the confirmation node. Each frame the bound fragment is updated,
 * and its alpha fades the input group, which is deactivated once nearly transparent.
 */
using System;
using UnityEngine;
using MileRel.Pelbelia.Tevarin.Events;
using MileRel.Pelbelia.ErrorStreamScripts.Fragments;
using MileRel.Pelbelia.Yarn;
using MileRel.GameSession;

namespace MileRel.Pelbelia.Scenes.Intro
{

    public class EnterName : MonoBehaviour
    {
        public string DefaultName = "Indigo Tango";

        [SerializeField] private CanvasGroup _nameInputGroup;

        public BoundVariableFragment _frg = new BoundVariableFragment(VAR_NAME, 0.1f);
        private const string VAR_NAME = "$IntroDream_ShowNamePrompt";

        public void SubmitName(string name)
        {
            name = name.Trim();
            // Cap at 20 characters and trim again, since the cut can end on a space: "Indigo Tango
            // Foxtro Alpha" becomes "Indigo Tango Foxtro".
            name = (name.Length <= 20 ? name : name.Substring(0, 20)).TrimEnd();
            // An empty or all-space entry falls back to DefaultName.
            if (string.IsNullOrWhiteSpace(name))
                name = DefaultName;
            var split = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string first = "";
            string last = "";
            // A single word becomes both first and last name; otherwise the first word is the
            // first name and the remaining words, rejoined with single spaces, are the last name.
            if (split.Length == 1)
            {
                first = name;
                last = name;
            }
            else
            {
                first = split[0];
                for (int i = 1; i < split.Length; i++)
                {
                    last += split[i];
                    if (split.Length - 1 != i)
                        last += " ";
                }
            }

            VariableStorage.SetVariable("$MC_name", new global::Yarn.Value(name));
            VariableStorage.SetVariable("$MC_last", new global::Yarn.Value(last));
            VariableStorage.SetVariable("$MC_first", new global::Yarn.Value(first));
            VariableStorage.SetVariable(VAR_NAME, new global::Yarn.Value(false));
            Game.GameSession.DispatchEvent("StartDialogue", new StringEvent("IntroTrain_DreamConfirm"));
        }

        private void UpdateEffect()
        {
            _nameInputGroup.alpha = _frg.Alpha;   
            // Below alpha 0.01 the group object is deactivated, not just made transparent.
            _nameInputGroup.gameObject.SetActive(_frg.Alpha >= 0.01);
        }

        private void Update()
        {
            _frg.Update(Time.deltaTime);
            UpdateEffect();
        }

        private void OnEnable()
        {
            // Reset and then apply at once, so the group shows the fragment's reset state on the
            // first enabled frame.
            _frg.Reset();
            UpdateEffect();
        }

    }
}
