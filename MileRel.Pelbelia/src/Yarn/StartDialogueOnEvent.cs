/*
 * When its event fires, starts the Yarn node StartNode through the game session's StartDialogue
 * event. This happens only when no dialogue is running and no inventory object is selected, unless
 * OverrideCurrentDialogue is set.
 */
using System.Linq;
using UnityEngine;
using MileRel.OnEvent;
using MileRel.Pelbelia.ScriptableObjects;
using Value = Yarn.Value;

namespace MileRel.Pelbelia.Yarn
{
	public class StartDialogueOnEvent : OnEvent.OnEvent
	{
		public string StartNode;
		public bool OverrideCurrentDialogue;

		public override void OnEventFunc(EventData data)
		{
			if (OverrideCurrentDialogue || (!DialogueManager.Instance.IsDialogueRunning && InventoryManager.SelectedObjectInfo == null))
			{
				// The nearest CharacterNode above this object, if any, sets CurrentCharacter
				// before the dialogue starts.
				CharacterNode characterNode = GetComponentInParent<CharacterNode>();
				if (characterNode)
				{
					VariableStorage.SetVariable("CurrentCharacter", new Value(characterNode.CurrentYarnInitials), true);
				}
				// Control characters are stripped from the node name, so "Intro\r\n" typed in the
				// inspector becomes "Intro".
				string node = new string(StartNode.Where(c => !char.IsControl(c)).ToArray());
				EventSystem.DispatchEvent(GameSession.Game.GameSession, "StartDialogue", new StringEvent(node));
			}
		}
	}
}
