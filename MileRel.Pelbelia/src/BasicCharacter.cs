/*
 * A sprite character whose flip, colour, alpha and pose are applied across its child sprite
 * renderers and its animator. The fade and colour-shift builders return action groups for the
 * caller to run. Before a scene activates, the character detaches from its parent, is kept across
 * the load and is deactivated.
 */
using UnityEngine;
using MileRel.Extensions.SpriteRenderer;
using ActionSystem;
using MileRel.Pelbelia.Posing;
using MileRel.GameSession;

namespace MileRel.Pelbelia
{
	public class BasicCharacter : MonoBehaviour, ICharacter
	{
		private EventRoutine preSceneLoadRoutine;

		public bool FlipX
		{
			get
			{
				// Getters read only the first child renderer found, while setters write to every
				// one.
				return GetComponentInChildren<SpriteRenderer>().flipX;
			}
			set
			{
				foreach (var renderer in GetComponentsInChildren<SpriteRenderer>())
				{
					renderer.flipX = value;
				}
			}
		}

		public Color Color
		{
			get
			{
				return GetComponentInChildren<SpriteRenderer>().color;
			}
			set
			{
				foreach (var renderer in GetComponentsInChildren<SpriteRenderer>())
				{
					renderer.color = value;
				}
			}
		}

		private string _Pose = "";
		public string Pose
		{
			get => _Pose;
			set
			{
				if (value == "Default")
				{
					Debug.LogWarning("Attempted to set pose to 'Default', this feature is not yet implemented.");
					return;
				}

				_Pose = value;
				Animator anim = GetComponent<Animator>();
				// The pose is stored either way, but the trigger named after it fires only while
				// the animator is active and enabled.
				if (anim.isActiveAndEnabled)
					anim.SetTrigger(value);
			}
		}

		public ActionGroup GetFade(float alphaTarget, float fadeDuration, Curve fadeCurve)
		{
			ActionGroup group = new ActionGroup(false);

			foreach (var renderer in GetComponentsInChildren<SpriteRenderer>())
			{
				// Renderers with IgnoreFadeChild are skipped; those with defaults fade toward a
				// target scaled by their initial alpha, so target 1 with initial alpha 0.5 gives
				// 0.5.
				if (renderer.gameObject.GetComponent<IgnoreFadeChild>()) continue;
				float actualAlphaTarget = alphaTarget;
				var defaults = renderer.gameObject.GetComponent<SpriteRendererDefaults>();
				if (defaults)
				{
					actualAlphaTarget = alphaTarget * defaults.InitialColor.a;
				}

				Action.Property(group, renderer.GetAlphaProperty(), actualAlphaTarget, fadeDuration, fadeCurve);
			}

			return group;
		}

		public float Alpha
		{
			get
			{
				return GetComponentInChildren<SpriteRenderer>().color.a;
			}
			set
			{
				foreach (var renderer in GetComponentsInChildren<SpriteRenderer>())
				{
					renderer.SetAlpha(value);
				}
			}
		}

		public ActionGroup GetColorShift(Color target, float duration, Curve curve)
		{
			ActionGroup group = new ActionGroup(false);

			foreach (var renderer in GetComponentsInChildren<SpriteRenderer>())
			{
				Action.Property(group, renderer.GetProperty(o => o.color), target, duration, curve);
			}

			return group;
		}

		void Awake()
		{
			preSceneLoadRoutine = EventRoutine.Create(Game.GameSession, Events.PreSceneActivate, PreSceneLoad);
		}

		void OnDestroy()
		{
			// Stops the pre-scene-activate subscription so it no longer acts on this destroyed
			// object.
			preSceneLoadRoutine.KillRoutine();
			preSceneLoadRoutine = null;
		}

		private void PreSceneLoad()
		{
			transform.SetParent(null);
			DontDestroyOnLoad(gameObject);
			gameObject.SetActive(false);
		}
	}
}
