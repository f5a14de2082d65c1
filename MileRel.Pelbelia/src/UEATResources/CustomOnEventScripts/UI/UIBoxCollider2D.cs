using UnityEngine;
using UnityEngine.EventSystems;
using MileRel.Extensions.Component;

namespace MileRel.Pelbelia.UEATResources.CustomOnEventScripts.UI
{
	/// <summary>
	/// Runs in edit mode so the collider follows rect changes in the editor too.
	/// </summary>
	[ExecuteInEditMode]
	public class UIBoxCollider2D : UIBehaviour
	{
		public BoxCollider2D TargetCollider;

		[SerializeField, HideInInspector]
		private Vector2 _Size = new Vector2(1f, 1f);
		public Vector2 Size {
			get {
				return _Size;
			}
			set {
				_Size = value;
				UpdateCollider();
			}
		}

		[SerializeField, HideInInspector]
		private Vector2 _Offset;
		public Vector2 Offset {
			get {
				return _Offset;
			}
			set {
				_Offset = value;
				UpdateCollider();
			}
		}

		private RectTransform _MyRect;
		private RectTransform MyRect {
			get {
				if (!_MyRect) {
					_MyRect = (RectTransform) transform;
				}
				return _MyRect;
			}
		}

		protected override void Awake() {
			if (!TargetCollider) {
				// Fit once now rather than waiting for a dimension change.
				TargetCollider = this.GetOrAddComponent<BoxCollider2D>();
			}
			OnRectTransformDimensionsChange();
		}

		protected override void OnRectTransformDimensionsChange() {
			UpdateCollider();
		}

		private void UpdateCollider() {
			if (!TargetCollider)
				return;

			var width = MyRect.rect.width;
			var height = MyRect.rect.height;

			// Moves the collider centre from the pivot to the rect's middle, e.g. width 100 and
			// pivot.x 0 give 50, pivot.x 0.5 gives 0.
			float xOffset = -width * MyRect.pivot.x + width / 2f;
			float yOffset = -height * MyRect.pivot.y + height / 2f;

			TargetCollider.offset = new Vector2(xOffset + Offset.x, yOffset + Offset.y);
			// A Size of (1,1) matches the rect; Offset is added on top of the fitted offset.
			TargetCollider.size = new Vector2(width * Size.x, height * Size.y);
		}
	}
}
