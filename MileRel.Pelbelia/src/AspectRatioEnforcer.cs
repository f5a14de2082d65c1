/*
 * Letterboxes or pillarboxes a camera so the game area keeps a fixed aspect ratio, recomputing the
 * viewport on Awake and on each resolution change event. When the window ratio differs, a shared
 * black background camera that renders no layers fills the bars; when it matches, the viewport
 * goes back to full screen and that camera is destroyed. The mouse properties convert between
 * full-window pixels and the cropped game area using the camera's viewport rect.
 */
using System;
using UnityEngine;
using MileRel.Pelbelia.InputManager;
using MileRel.GameSession;
using MileRel.Extensions.GameObject;

namespace MileRel.Pelbelia
{
	public class AspectRatioEnforcer : MonoBehaviour
	{
		public Vector2 AspectRatioValue = new Vector2(16f, 9f);

		public bool LandscapeModeOnly = true;
		/// <summary>
		/// Static copy of LandscapeModeOnly set in Awake, shared by every instance, like the wanted
		/// ratio and the background camera.
		/// </summary>
		public static bool _LandscapeModeOnly = true;
		private static float wantedAspectRatio;

		private Camera cam;
		private static Camera backgroundCam;

		private void Awake()
		{
			_LandscapeModeOnly = LandscapeModeOnly;
			cam = GetComponent<Camera>();
			if (!cam) cam = Camera.main;
			if (!cam)
			{
				Debug.LogError("No camera available");
				return;
			}

			// For the default 16 by 9, the wanted ratio is about 1.778.
			wantedAspectRatio = AspectRatioValue.x / AspectRatioValue.y;
			SetCamera();

			EventSystem.Connect(Game.GameSession, "ResolutionChanged", OnResolutionChanged);
		}

		private void OnResolutionChanged(EventData data)
		{
			SetCamera();
		}

		public void SetCamera()
		{
			// determine the game window's current aspect ratio
			float windowaspect = 0f;
			if (Screen.orientation == ScreenOrientation.LandscapeRight || Screen.orientation == ScreenOrientation.LandscapeLeft)
			{
				windowaspect = (float)Screen.width / (float)Screen.height;
			}
			else if (Screen.height > Screen.width && _LandscapeModeOnly)
			{
				// In portrait with landscape-only mode, height over width is used, so the ratio is
				// treated as if the screen were turned sideways.
				windowaspect = (float)Screen.height / (float)Screen.width;
			}
			else
			{
				windowaspect = (float)Screen.width / (float)Screen.height;
			}

			// Both ratios are truncated to two decimals before comparing, so 1.7777 and 1.7799
			// both become 1.77 and count as a match.
			if ((int)(windowaspect * 100f) / 100f == (int)(wantedAspectRatio * 100f) / 100f)
			{
				cam.rect = new Rect(0, 0, 1, 1);
				if (backgroundCam)
				{
					backgroundCam.gameObject.Destroy();
				}
				return;
			}

			// if the window is wider than wanted, add pillarbox
			if (windowaspect > wantedAspectRatio)
			{
				// Example: a 2.0 window with a 1.778 target gives scalewidth about 0.111, so the
				// viewport starts at x 0.056 and spans 0.889 of the width.
				float scalewidth = (1 - (wantedAspectRatio / windowaspect));

				cam.rect = new Rect(scalewidth / 2, 0, 1 - scalewidth, 1);
			}
			else // add letterbox
			{ 
				// Example: a 1.5 window with a 1.778 target gives scaleheight about 0.156,
				// centring a viewport 0.844 high.
				float scaleheight = (1 - (windowaspect / wantedAspectRatio)) ;
				
				cam.rect = new Rect(0f, scaleheight / 2, 1f, 1 - scaleheight);
			}

			if (!backgroundCam)
			{
				backgroundCam = new GameObject("BackgroundCam", typeof(Camera)).GetComponent<Camera>();
				// Lowest possible depth, so it draws before the other cameras; a culling mask of 0
				// means it only clears to black.
				backgroundCam.depth = -Int32.MaxValue;
				backgroundCam.clearFlags = CameraClearFlags.SolidColor;
				backgroundCam.backgroundColor = Color.black;
				backgroundCam.cullingMask = 0;
			}
		}


		#region Mouse stuff


		// Returns the height of the game space in pixels
		public int screenHeight
		{
			get { return (int)(Screen.height * cam.rect.height); }
		}

		// Returns the width of the game space in pixels
		public int screenWidth
		{
			get { return (int)(Screen.width * cam.rect.width); }
		}

		public int xOffset
		{
			get { return (int)(Screen.width * cam.rect.x); }
		}

		public int yOffset
		{
			get { return (int)(Screen.height * cam.rect.y); }
		}

		// Returns a rect in pixels of the game space
		public Rect screenRect
		{
			get
			{
				return new Rect(
					cam.rect.x * Screen.width,
					cam.rect.y * Screen.height,
					cam.rect.width * Screen.width,
					cam.rect.height * Screen.height);
			}
		}

		public Vector3 mousePosition
		{
			get
			{
				Vector3 pos = PelbeliaInputActions.Instance.UI.Point.ReadValue<Vector2>();
				// Subtracts the viewport's pixel offset so the pointer position is relative to the
				// game area's lower-left corner.
				pos.y -= (int)(cam.rect.y * Screen.height);
				pos.x -= (int)(cam.rect.x * Screen.width);
				return pos;
			}
		}
		[Obsolete("The Unity Input System does not support IMGUI.")]
		public Vector2 guiMousePosition
		{
			get { throw new NotSupportedException(); }
		}
		#endregion

	}
}
