/*
 * Shows or hides the target from a Yarn expression run by the dialogue manager, on enable or
 * whenever Evaluate is called.
 */
using Yarn;
using UnityEngine;
using UnityEngine.Serialization;
using MileRel.Pelbelia.Yarn;

namespace MileRel.Pelbelia
{
	public class ActivateIffYarnCondition : MonoBehaviour
	{
		[field: SerializeField]
		[field: FormerlySerializedAs("target")]
		public GameObject Target { get; set; }

		[field: SerializeField]
		[field: FormerlySerializedAs("expression")]
		public string Expression { get; set; }

		void OnEnable()
		{
			Evaluate();
		}

		public void Evaluate()
		{
			// Without a target or an expression nothing changes, so the target keeps its current
			// active state.
			if (!Target || string.IsNullOrEmpty(Expression)) return;

			// The statement's result is read as a boolean.
			var value = DialogueManager.Instance.ExecuteStatement(Expression);
			Target.SetActive(value.AsBool);
		}
	}
}
