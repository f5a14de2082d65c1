using UnityEngine;

namespace MileRel.Pelbelia
{
	[ExecuteInEditMode]
	public class CallUnityEventOnEditorUpdate : MonoBehaviour
	{
	}
}
