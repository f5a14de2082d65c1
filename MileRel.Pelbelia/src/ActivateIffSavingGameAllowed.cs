/*
 * When enabled, shows or hides the target according to whether saving the game is allowed,
 * optionally inverted.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace MileRel.Pelbelia
{
	public class ActivateIffSavingGameAllowed : MonoBehaviour
	{
		[field: SerializeField]
		[field: FormerlySerializedAs("target")]
		public GameObject Target { get; set; }

		[field: SerializeField]
		[field: FormerlySerializedAs("invert")]
		public bool Invert { get; set; }

		void OnEnable()
		{
			if (!Target) return;

			var isSavingGameAllowed = SaveGameManager.IsSavingGameAllowed;
			// With Invert set, the target is active only while saving is not allowed.
			isSavingGameAllowed = Invert ? !isSavingGameAllowed : isSavingGameAllowed;

			Target.SetActive(isSavingGameAllowed);
		}
	}
}
