/*
 * Drives a character built from several pose classes, of which one is shown at a time. Awake gives
 * an OptionFadeFragment the class names; each Update copies Visibility to every class, advances
 * the fragment by the frame time and sets each class's local visibility from the fragment's alpha
 * for its name. Setting Pose picks the class that owns the pose and points the fragment at it, so
 * classes cross-fade.
 */
using MileRel.Pelbelia;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using System;
using MileRel.Pelbelia.ErrorStreamScripts;
using MileRel.Pelbelia.ErrorStreamScripts.Fragments;
using ActionSystem;

namespace MileRel.Pelbelia
{
    public class PoseClassCharacter : MonoBehaviour, ICharacter
    {
        OptionFadeFragment _opFrag;

        public AnimationCurve FadeInCurve = AnimationCurve.Linear(0, 0, 1, 1);
        public AnimationCurve FadeOutCurve = AnimationCurve.Linear(0, 0, 1, 1);

        public float Duration = .5f;

        [Range(0f, 1f)]
        public float Visibility = 1f;

        public List<PoseClass> PoseClasses = new();

        public Transform LocalOffset;
        void Update()
        {
            foreach (var cls in PoseClasses)
                cls.GlobalVisibility = Visibility;

            _opFrag.Update(Time.deltaTime);
            foreach (var cls in PoseClasses)
                cls.LocalVisibility = _opFrag.AlphaOf(cls.name);
        }

        /// <summary>
        /// Flip is carried by the sign of LocalOffset's x scale; the setter keeps the magnitude, so
        /// x = 2 becomes -2 when flipped and stays -2 if flipped again.
        /// </summary>
        public bool FlipX
        {
            get => LocalOffset.localScale.x < 0;
            set
            {
                var localScale = LocalOffset.localScale;
                localScale.x = Math.Abs(localScale.x) * (value ? -1 : 1);
                LocalOffset.localScale = localScale;
            }
        }

        public Color Color
        {
            // Reads only the first class, while the setter writes the same color to every class;
            // with an empty list First throws.
            get => PoseClasses.First().Color;
            set
            {
                foreach (var cls in PoseClasses)
                    cls.Color = value;
            }
        }


        bool ValidPose(string pose) => PoseClasses.Any(x => x.Poses.Select(y => y.name).Contains(pose));
        PoseClass PoseClassOf(string pose) => PoseClasses.FirstOrDefault(x => x.Poses.Select(y => y.name).Contains(pose));
        public string Pose
        {
            get => PoseClasses.FirstOrDefault(x => x.name == _opFrag.TargetOption)?.Pose;
            set
            {
                if (!ValidPose(value))
                {
                    Debug.LogWarning("No pose found of name '" + value + "'");
                    return;
                }

                var cls = PoseClassOf(value);
                
                // Reassigning the option the fragment already has is avoided; InstantFinish is
                // called on the fragment instead.
                if(_opFrag.Option != cls.name)
                {
                    _opFrag.Option = cls.name;
                }
                else
                {
                    _opFrag.InstantFinish();
                }

                cls.Pose = value;
            }
        }

        public ActionGroup GetFade(float alphaTarget, float fadeDuration, Curve fadeCurve)
        {
            PoseClassCharacter target = this;
            ActionGroup fade = new(false);

            // The tween writes Visibility through a delegate, so Update passes each step on to
            // every class.
            ActionSystem.Action.Property(fade, new PropertyDelegate<float>(() => target.Visibility, v => target.Visibility = v), alphaTarget, fadeDuration, fadeCurve);

            return fade;
        }
        public float Alpha { 
            get => Visibility;
            set
            {
                Visibility = value;
            }
        }
        public ActionGroup GetColorShift(Color target, float duration, Curve curve)
        {
            var actions = new ActionGroup(false);
            ActionSystem.Action.Property(actions, new PropertyDelegate<Color>(() => Color, c => Color = c), target, duration, curve);
            return actions;
        }

        private void Awake()
        {
            // Must run before the first Update, which uses the fragment; the class list is read
            // here to name its options.
            this._opFrag = new(
                this.PoseClasses.Select(x=>x.name),
                Duration,
                .5f,
                FadeInCurve,
                FadeOutCurve
                );
        }
    }
}
