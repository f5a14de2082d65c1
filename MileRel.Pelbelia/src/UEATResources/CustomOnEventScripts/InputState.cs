/*
 * Three input phases: performed, pressed and canceled.
 */
using MileRel.OnEvent;
using MileRel.GameSession;
using UnityEngine;

namespace MileRel.Pelbelia.UEATResources.CustomOnEventScripts
{
    public enum InputState { Performed, Pressed, Canceled }
}
