using TMPro;
using UnityEngine;

namespace MileRel.Pelbelia.Debugging
{
	/// <summary>
	/// The component is searched in children as well, so the required component on this object is
	/// the one normally found.
	/// </summary>
	[RequireComponent(typeof(TMP_Text))]
	public class FPSCounter : MonoBehaviour
	{
		private TMP_Text FPSText;

		void Start()
		{
			// get the FPS text component
			FPSText = GetComponentInChildren<TMP_Text>();
		}

		void Update()
		{
			// change the text with the new frame rate value
			if (FPSText)
			{
				// Uses unscaled time so pausing or slowing the game does not change the reading;
				// truncated, so 0.016 s shows 62.
				FPSText.text = "FPS: " + (int)(1f / Time.unscaledDeltaTime);
			}
		}
	}
}
