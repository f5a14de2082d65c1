/*
 * Keeps the sibling Image's alphaHitTestMinimumThreshold equal to a serialized value. The value is
 * pushed at Start, on every inspector edit through OnValidate, and on each property set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MileRel.Pelbelia.UI
{
	[RequireComponent(typeof(Image))]
	public class AlphaHitTestThreshold : MonoBehaviour
	{
		[SerializeField] private float _AlphaHitTestMinimumThreshhold;
		public float AlphaHitTestMinimumThreshhold
		{
			get => _AlphaHitTestMinimumThreshhold;
			set
			{
				_AlphaHitTestMinimumThreshhold = value;
				UpdateValue();
			}
		}

		private Image         _ObjectImage;
		public  Image ObjectImage
		{
			get
			{
				// Looks up the Image once and caches it, so OnValidate can call this before Start.
				if(!_ObjectImage) _ObjectImage = GetComponent<Image>();
				return _ObjectImage;
			}
		}

		private void Start() => UpdateValue();
		private void OnValidate() => UpdateValue();
		private void UpdateValue() => ObjectImage.alphaHitTestMinimumThreshold = AlphaHitTestMinimumThreshhold;
	}
}
