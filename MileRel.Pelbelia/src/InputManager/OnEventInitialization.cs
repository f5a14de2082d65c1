/*
 * Before the first scene loads, assigns the UI Point action of PelbeliaInputActions to the Point
 * property of InputSystemSupport's shared instance.
 */
using MileRel.OnEvent;
using MileRel.Pelbelia.InputManager;
using UnityEngine;

namespace MileRel.Pelbelia.InputManager
{
    static class OnEventInitialization
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]

        public static void InitializeOnEventPackage()
        {
            InputSystemSupport.Instance.Point = PelbeliaInputActions.Instance.UI.Point;
        }
    }
}
