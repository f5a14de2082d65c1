// Stand-in for the Input System package's action maps, action assets and action references
// (UnityEngine.InputSystem) written for this build: named collections of actions found by name, id or "Map/Action".
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        readonly List<InputAction> m_Actions = new List<InputAction>();

        public InputActionMap(string name = null) { this.name = name; }

        public string name { get; }
        public Guid id { get; } = Guid.NewGuid();
        public InputActionAsset asset { get; internal set; }
        public IReadOnlyList<InputAction> actions => m_Actions;
        public bool enabled => m_Actions.Exists(a => a.enabled);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null, string interactions = null)
        {
            var action = new InputAction(name, type, binding, interactions) { actionMap = this };
            m_Actions.Add(action);
            return action;
        }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var found = m_Actions.Find(a => Matches(a.name, a.id, actionNameOrId));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'", nameof(actionNameOrId));
            return found;
        }

        internal static bool Matches(string name, Guid id, string nameOrId)
            => string.Equals(name, nameOrId, StringComparison.OrdinalIgnoreCase) || Guid.TryParse(nameOrId, out var guid) && guid == id;

        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }

        public IEnumerator<InputAction> GetEnumerator() => m_Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        public IReadOnlyList<InputActionMap> actionMaps => m_Maps;
        public bool enabled => m_Maps.Exists(m => m.enabled);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);

        public InputActionMap AddActionMap(string name)
        {
            var map = new InputActionMap(name);
            AddActionMap(map);
            return map;
        }
        public void AddActionMap(InputActionMap map)
        {
            map.asset = this;
            m_Maps.Add(map);
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var found = m_Maps.Find(m => InputActionMap.Matches(m.name, m.id, nameOrId));
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'", nameof(nameOrId));
            return found;
        }

        /// <summary>Finds "Map/Action", else an action of that name or id in any map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            for (int i = 0; found == null && i < m_Maps.Count; i++) found = m_Maps[i].FindAction(actionNameOrId);
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'", nameof(actionNameOrId));
            return found;
        }

        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }

        public IEnumerator<InputAction> GetEnumerator() { foreach (var m in m_Maps) foreach (var a in m) yield return a; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionReference : ScriptableObject
    {
        public InputAction action { get; private set; }

        public static InputActionReference Create(InputAction action)
        {
            if (action == null) return null;
            var reference = CreateInstance<InputActionReference>();
            reference.action = action;
            reference.name = action.ToString();
            return reference;
        }

        public InputAction ToInputAction() => action;
    }
}
