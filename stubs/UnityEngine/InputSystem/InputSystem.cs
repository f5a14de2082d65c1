// Stand-in for the Input System package's InputSystem class and its interactions (UnityEngine.InputSystem)
// written for this build: interactions registered by name drive an action whose "interactions" names them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly Dictionary<string, Type> s_Interactions = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterInteraction<T>(string name = null) where T : IInputInteraction
        {
            lock (s_Interactions) s_Interactions[name ?? typeof(T).Name] = typeof(T);
        }

        // "Name(field=value,...)": the first interaction listed, with its public fields set; null if none is
        // registered under that name.
        internal static IInputInteraction CreateInteraction(string interactions)
        {
            if (string.IsNullOrEmpty(interactions)) return null;
            var text = interactions.Split(';')[0];
            int open = text.IndexOf('(');
            Type type;
            lock (s_Interactions)
                if (!s_Interactions.TryGetValue((open < 0 ? text : text.Substring(0, open)).Trim(), out type)) return null;
            var interaction = (IInputInteraction)Activator.CreateInstance(type);
            if (open >= 0)
                foreach (var pair in text.Substring(open + 1).TrimEnd(')').Split(','))
                {
                    var kv = pair.Split('=');
                    var field = kv.Length == 2 ? type.GetField(kv[0].Trim()) : null;
                    field?.SetValue(interaction, Convert.ChangeType(kv[1].Trim(), field.FieldType, CultureInfo.InvariantCulture));
                }
            return interaction;
        }
    }

    public interface IInputInteraction
    {
        void Process(ref InputInteractionContext context);
        void Reset();
    }

    public struct InputInteractionContext
    {
        internal InputInteractionContext(InputAction action, InputControl control)
        {
            this.action = action;
            this.control = control;
        }

        public InputAction action { get; }
        public InputControl control { get; }
        public InputActionPhase phase => action.phase;

        public void Started() => action.ChangePhase(InputActionPhase.Started, control);
        public void Performed()
        {
            if (phase == InputActionPhase.Waiting) Started();
            action.ChangePhase(InputActionPhase.Performed, control);
        }
        public void Canceled()
        {
            if (phase != InputActionPhase.Waiting) action.ChangePhase(InputActionPhase.Canceled, control);
        }
    }
}
