/*
 * Cross-fades between named options from a fixed list. Setting Option to a new name records the
 * previous target and starts a fade, and Update then advances Blend from 0 to 1 over Duration
 * while a cooldown counts down. AlphaOf gives each option its weight, using the fade-in curve for
 * the target and the fade-out curve for the option being left. A change made during a fade or
 * cooldown skips the fade and switches at once.
 */
using System.Collections;
using System.Linq;
using MileRel.Pelbelia.Yarn;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MileRel.Pelbelia.ErrorStreamScripts.Fragments
{
    public class OptionFadeFragment
    {
        public readonly AnimationCurve FadeInCurve;
        public readonly AnimationCurve FadeOutCurve;
        public readonly float DefaultCooldown;
        public readonly float Duration;
        public readonly ReadOnlyCollection<string> Options;

        public string FadeFromOption { get; private set; }

        public float Cooldown { get; private set; }

        public string TargetOption { get; private set; }

        public float Blend { get; private set; } = 1.0f;

        /// <summary>
        /// Exact comparison holds because Update clamps Blend to exactly 1 and Cooldown to exactly
        /// 0.
        /// </summary>
        public bool InFade => Blend != 1.0f;
        public bool InCooldown => Cooldown != 0.0f;

        public bool IsValidOption(string option) => Options.Contains(option);
        public float AlphaOf(string option)
        {
            if (InFade)
            {
                // Both curves read the same Blend; with the default linear curves at Blend 0.25
                // the target gets 0.25 and the previous option 0.75.
                if (option == TargetOption) return FadeInCurve.Evaluate(Blend);
                else if (option == FadeFromOption) return FadeOutCurve.Evaluate(Blend);
                else return 0.0f;
            }
            else
            {
                if (TargetOption == option) return 1.0f;
                else return 0.0f;
            }
        }

        public OptionFadeFragment(IEnumerable<string> options, float? duration = null, float? defaultCooldown = null, AnimationCurve fadeInCurve = null, AnimationCurve fadeOutCurve = null)
        {
            // The options are copied into a list, so later changes to the source sequence do not
            // affect validation.
            Options = new(options.ToList());
            Duration = duration ?? 0.5f;
            DefaultCooldown = defaultCooldown ?? 0.1f;
            FadeInCurve = fadeInCurve ?? AnimationCurve.Linear(0.0f, 0.0f, 1.0f, 1.0f);
            FadeOutCurve = fadeOutCurve ?? AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 0.0f);
        }

        private void _instantChangeOption(string option)
        {
            TargetOption = option;
            // InstantFinish also restarts the cooldown, so another change right after an instant
            // switch is instant as well.
            InstantFinish();
        }

        private void _fadeChangeOption(string option)
        {
            FadeFromOption = TargetOption;
            TargetOption = option;
            Blend = 0.0f;
            Cooldown = DefaultCooldown;
        }

        public string Option
        {
            get => TargetOption;
            set
            {
                if (!IsValidOption(value))
                {
                    // Unknown names leave the current option unchanged.
                    Debug.LogWarning($"No option found of name '{value}'\n<b>Available options</b>\n{string.Join("\n", Options)}");
                    return;
                }
                else
                {
                    // With no current target there is nothing to fade from, so the first valid
                    // assignment applies immediately.
                    if (TargetOption == null)
                    {
                        _instantChangeOption(value);
                        return;
                    }
                    if (value == TargetOption) return;
                    
                    if (InFade || InCooldown)
                    {
                        _instantChangeOption(value);
                    }
                    else
                    {
                        _fadeChangeOption(value);
                    }
                }
            }
        }

        public void InstantFinish()
        {
            Blend = 1.0f;
            Cooldown = DefaultCooldown;
        }

        public void Update(float dt)
        {
            Cooldown = Math.Max(0.0f, Cooldown - dt);
            // With Duration 0.5 and dt 0.1, Blend rises by 0.2 per call, so a fade completes after
            // five such calls.
            Blend = Math.Min(1.0f, Blend + dt / Duration);
        }
    }
}
