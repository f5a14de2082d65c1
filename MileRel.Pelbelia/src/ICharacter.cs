/*
 * Contract for a displayed character. Flip, colour, pose and alpha can be set directly, and colour
 * shifts and fades come back as ActionGroups built from a target, a duration and a curve.
 */
using ActionSystem;
using UnityEngine;

namespace MileRel.Pelbelia
{
    internal interface ICharacter
    {
        bool FlipX { get; set; }
        Color Color { get; set; }
        string Pose { get; set; }
        float Alpha { get; set; }

         ActionGroup GetColorShift(Color target, float duration, Curve curve);
        ActionGroup GetFade(float alphaTarget, float fadeDuration, Curve fadeCurve);
    }

    internal interface ICharacterNodeChild
    {
        string NodeName { set; }
    }
}
