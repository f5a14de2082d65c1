/*
 * Invokes its UnityEvent on each Update call, which ExecuteInEditMode also allows while editing.
 */
using UnityEngine;
using UnityEngine.Events;

namespace MileRel.Pelbelia
{
	[ExecuteInEditMode]
	public class CallUnityEventOnEditorUpdate : MonoBehaviour
	{
		public UnityEvent Event = new UnityEvent();

		void Update() => Event.Invoke();
	}
}
