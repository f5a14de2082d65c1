using System;
using UnityEngine;

namespace MileRel.GameSession
{
    /// <summary>
    /// Helpers for deferring work. Next-frame helpers hook session update events and fail if the
    /// session is missing; the timed helpers run on the instance's own actions.
    /// </summary>
    public static class GameSessionExtensions
    {
        /// <summary>
        /// Dispatches an event nest frame.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="eventName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static ActionSystem.ActionSequence DispatchEventNextTwoFrames(this GameObject instance, string eventName, EventData data = null)
        {
            // The sequence belongs to the instance's actions, so it follows that object's updates
            // rather than the session's.
            var seq = ActionSystem.Action.Sequence(instance.GetActions(), false);
            // The delay is half of the current frame's delta; at 60 fps, about 0.0083 seconds.
            // Whether that spans one or two frames depends on later frame times.
            ActionSystem.Action.Delay(seq, Time.deltaTime/2.0f);
            ActionSystem.Action.Call(seq, EventSystem.DispatchEvent, instance, eventName, data);
            return seq;
        }

        /// <summary>
        /// Dispatches an event nest frame.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="eventName"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static EventRoutine DispatchEventNextFrame(this GameObject instance, string eventName, EventData data = null)
            => EventRoutine.Create<bool>(
                Game.GameSession, Update.Events.Update,
                (EventRoutine routine) =>
                {
                    // Runs once on the session's next Update event; the routine is attached to the
                    // session, not to the instance, so disabling the instance does not stop it.
                    EventSystem.DispatchEvent(instance, eventName, data);
                }, false, false);

        /// <summary>
        /// Dispatches a delayed event.
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="eventName"></param>
        /// <param name="delay"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static ActionSystem.ActionSequence DispatchDelayedEvent(this GameObject instance, string eventName, float delay, EventData data = null)
        {
            // A delay of zero or less still goes through the sequence, so the dispatch happens on
            // a later update rather than during this call.
            var seq = ActionSystem.Action.Sequence(instance.GetActions(), false);
            ActionSystem.Action.Delay(seq, delay);
            ActionSystem.Action.Call(seq, EventSystem.DispatchEvent, instance, eventName, data);
            return seq;
        }

        /// <summary>
        /// Call the specified function method on the next update. This does not falter if the instance is disabled or destroyed and will throw exceptions instead.
        /// </summary>
        public static EventRoutine CallFunctionOnLateUpdate(this GameObject instance, Action func) =>
            EventRoutine.Create<bool>(
                Game.GameSession,
                Update.Events.LateUpdate,
                delegate (EventRoutine routine)
                {
                    // Runs on the session's LateUpdate event, which the handler forwards from
                    // Unity's LateUpdate.
                    func();
                }, false, false);

        /// <summary>
        /// Call the specified function method on the next update. This does not falter if the instance is disabled or destroyed and will throw exceptions instead.
        /// </summary>
        public static EventRoutine CallFunctionNextFrame(this GameObject instance, Action func) =>
            EventRoutine.Create<bool>(
                Game.GameSession,
                Update.Events.Update,
                delegate (EventRoutine routine)
                {
                    // Runs on the session's next Update event, independent of whether the instance
                    // is active.
                    func();
                }, false, false);

        /// <summary>
        /// Call the specified function method with an argument on the next update. This does not falter if the instance is disabled or destroyed and will throw exceptions instead.
        /// </summary>
        public static EventRoutine CallFunctionNextFrame<T>(this GameObject instance, Action<T> func, T arg1) =>
            EventRoutine.Create<bool>(
                Game.GameSession,
                Update.Events.Update,
                delegate (EventRoutine routine)
                {
                    // The argument is captured at call time, so later changes to the caller's
                    // variable do not affect the value passed.
                    func(arg1);
                }, false, false);

        /// <summary>
        /// Call the specified function method after a time delay. This does not falter if the instance is disabled or destroyed and will throw exceptions instead.
        /// </summary>
        public static ActionSystem.ActionSequence CallDelayedFunction(this GameObject instance, Action func, float delay)
        {
            // Runs on the instance's actions, so the delay follows that object's updates, unlike
            // the next-frame helpers which run through the session.
            var seq = ActionSystem.Action.Sequence(instance.GetActions(), false);
            ActionSystem.Action.Delay(seq, delay);
            ActionSystem.Action.Call(seq, func);
            return seq;
        }

        /// <summary>
        /// Call the specified function method with an argument after a time delay. This does not falter if the instance is disabled or destroyed and will throw exceptions instead.
        /// </summary>
        public static ActionSystem.ActionSequence CallDelayedFunction<T>(this GameObject instance, Action<T> func, T arg1, float delay)
        {
            var seq = ActionSystem.Action.Sequence(instance.GetActions(), false);
            ActionSystem.Action.Delay(seq, delay);
            // The argument is captured when the sequence is built, not when the delay ends.
            ActionSystem.Action.Call(seq, func, arg1);
            return seq;
        }
    }
}
