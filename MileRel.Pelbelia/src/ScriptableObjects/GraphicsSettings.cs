/*
 * Chooses a post-processing quality tier from the screen width and a user-set ceiling, and exposes
 * it to shaders as a global keyword named after the tier. A resolution change records the screen's
 * own tier and applies the tier clamped by the ceiling. Loading settings or changing the ceiling
 * reapplies the lower of ceiling and screen tier. The active tier maps back to a fixed outline
 * resolution.
 */
using MileRel.SingletonScriptableObject;


using UnityEngine;

namespace MileRel.Pelbelia.ScriptableObjects
{
	[CreateAssetMenu(fileName = "GraphicsSettings", menuName = "Settings/GraphicsSettings", order = 1)]
	public class GraphicsSettings : SingletonScriptableObject<GraphicsSettings>, ISerializationCallbackReceiver
	{
		#region Enums
		public enum PostProcessQuality
        {
			None = 0,
			RES_800x450 = 1,
			RES_1024x576 = 2,
			RES_1280x720 = 3,
			RES_1600x900 = 4,
			RES_1920x1080 = 5,
        }

		[SerializeField][HideInInspector]
		public PostProcessQuality _MaximumOutlineRes = PostProcessQuality.RES_1920x1080;
		public PostProcessQuality MaximumOutlineRes
		{
			get
			{
				return _MaximumOutlineRes;
			}
			set
			{
				if(value != _MaximumOutlineRes)
                {
					// Relies on the enum values rising with resolution: the ceiling RES_1280x720
					// (3) with a screen tier of RES_1600x900 (4) applies RES_1280x720.
					ChangePostProcessQuality((PostProcessQuality)Mathf.Min((int)value, (int)Screen_PP_Quality));
					_MaximumOutlineRes = value;
                }
			}
		}

		public static Vector2Int CurrentResolution { get; private set; } = new Vector2Int(1920, 1080);
		public static PostProcessQuality Screen_PP_Quality { get; private set; }
		public static PostProcessQuality PP_Quality { get; private set; } = PostProcessQuality.RES_1920x1080;
		#endregion

		#region OnEvent
		protected override void OnSetAsInstance()
		{
			base.OnSetAsInstance();
			// Handlers are bound on Instance, so the events reach the singleton's state.
			EventSystem.Connect(GameSession.Game.GameSession, "ResolutionChanged", Instance.OnResolutionChanged);
			EventSystem.Connect(GameSession.Game.GameSession, "SettingsLoaded", Instance.OnSettingsLoaded);
		}
		private void OnSettingsLoaded(EventData obj)
		{
			ChangePostProcessQuality((PostProcessQuality)Mathf.Min((int)MaximumOutlineRes, (int)Screen_PP_Quality));
		}
		private void OnResolutionChanged(EventData obj)
		{
			var newRes = (obj as ResolutionEventData);
			CurrentResolution = newRes.NewRes;
			Screen_PP_Quality = GetBestQualityFromResolution(newRes.NewRes, false);
			ChangePostProcessQuality(GetBestQualityFromResolution(newRes.NewRes,true));
		}
		#endregion

		#region Static Helpers
		private PostProcessQuality GetBestQualityFromResolution(Vector2Int resolution,bool clampToMax)
        {
			var w = resolution.x;
			// Tiers are tested from low to high; with clampToMax the first tier equal to the
			// ceiling also stops the search. For example, width 1366 gives RES_1600x900 unclamped,
			// and RES_1024x576 under that ceiling. A ceiling of None never matches, so only width
			// decides.
			if (w <= 800 || (clampToMax && MaximumOutlineRes == PostProcessQuality.RES_800x450))
			{
				return PostProcessQuality.RES_800x450;
			}
			if(w <= 1024 || (clampToMax && MaximumOutlineRes == PostProcessQuality.RES_1024x576))
			{
				return PostProcessQuality.RES_1024x576;
			}
			if (w <= 1280 || (clampToMax && MaximumOutlineRes == PostProcessQuality.RES_1280x720))
			{
				return PostProcessQuality.RES_1280x720;
			}
			if (w <= 1600 || (clampToMax && MaximumOutlineRes == PostProcessQuality.RES_1600x900))
			{
				return PostProcessQuality.RES_1600x900;
			}
			return PostProcessQuality.RES_1920x1080;
		}

		public static Vector2Int GetBestResolutionFromQuality(PostProcessQuality quality)
        {
            switch (quality)
            {
                case PostProcessQuality.RES_1920x1080:
                    return new Vector2Int(1920, 1080);
				case PostProcessQuality.RES_1600x900:
					return new Vector2Int(1600, 900);
				case PostProcessQuality.RES_1280x720:
					return new Vector2Int(1280, 720);
				case PostProcessQuality.RES_1024x576:
					return new Vector2Int(1024, 576);
				case PostProcessQuality.RES_800x450:
					return new Vector2Int(800, 450);
				default:
					return new Vector2Int(1920, 1080);
			}
        }

		public static Vector2Int GetBestOutlineResolution()
        {
			return GetBestResolutionFromQuality(PP_Quality);
        }

		private static void ChangePostProcessQuality(PostProcessQuality quality)
        {
			// The keyword of the previous tier is switched off first so that only one tier keyword
			// stays enabled.
			Shader.DisableKeyword(PP_Quality.ToString());
			Shader.EnableKeyword(quality.ToString());
			PP_Quality = quality;
        }
		#endregion

		#region Interfaces
		public void OnBeforeSerialize()
		{ }

		public void OnAfterDeserialize()
		{
		}
		#endregion
	}
}
