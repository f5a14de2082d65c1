// Stand-in for the Input System package's UI module and pointer data (UnityEngine.InputSystem.UI) written for
// this build: the module reads Mouse.current each frame and sends the pointer events; pointer data names the
// control that made it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// On the current event system's object: the topmost raycast hit under the mouse gets enter/exit (with its
    /// parents, up to the parents shared with the last one) or move, and the left button down, up, click and drag.
    /// </summary>
    public class InputSystemUIInputModule : UIBehaviour
    {
        GameObject m_Hover, m_Press, m_Drag;
        Vector2 m_Last;
        bool m_Down;

        void Update()
        {
            var system = GetComponent<EventSystem>();
            if (system == null || system != EventSystem.current) return;
            var mouse = Mouse.current;
            var data = new ExtendedPointerEventData(system) { control = mouse.position, position = mouse.position.ReadValue() };
            data.delta = data.position - m_Last;
            m_Last = data.position;
            var hits = new List<RaycastResult>();
            system.RaycastAll(data, hits);
            var hover = hits.Count > 0 ? hits[0].gameObject : null;
            if (hits.Count > 0) data.pointerCurrentRaycast = hits[0];
            data.pointerEnter = hover;
            if (hover != m_Hover)
            {
                var was = Chain(m_Hover);
                foreach (var go in was.Except(Chain(hover))) Execute<IPointerExitHandler>(go, h => h.OnPointerExit(data));
                m_Hover = hover;
                foreach (var go in Chain(hover).Except(was)) Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            }
            else if (data.delta != Vector2.zero) foreach (var go in Chain(hover)) Execute<IPointerMoveHandler>(go, h => h.OnPointerMove(data));

            bool down = mouse.leftButton.isPressed;
            if (down && !m_Down)
            {
                m_Press = First<IPointerDownHandler>(hover) ?? First<IPointerClickHandler>(hover);
                m_Drag = First<IDragHandler>(hover);
                data.pointerPress = m_Press;
                Execute<IPointerDownHandler>(First<IPointerDownHandler>(hover), h => h.OnPointerDown(data));
            }
            else if (down && data.delta != Vector2.zero) Execute<IDragHandler>(m_Drag, h => h.OnDrag(data));
            if (!down && m_Down)
            {
                data.pointerPress = m_Press;
                Execute<IPointerUpHandler>(m_Press, h => h.OnPointerUp(data));
                if (m_Press != null && m_Press == First<IPointerClickHandler>(hover)) Execute<IPointerClickHandler>(m_Press, h => h.OnPointerClick(data));
                m_Press = m_Drag = null;
            }
            m_Down = down;
        }

        static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            for (var t = go ? go.transform : null; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }

        static GameObject First<T>(GameObject go) => Chain(go).FirstOrDefault(g => g.GetComponents<T>().Any(Active));
        static bool Active<T>(T handler) => !(handler is Behaviour b) || b.isActiveAndEnabled;

        static void Execute<T>(GameObject go, Action<T> call)
        {
            if (!go) return;
            foreach (var handler in go.GetComponents<T>())
                if (Active(handler)) call(handler);
        }
    }

    public class ExtendedPointerEventData : PointerEventData
    {
        public ExtendedPointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputControl control { get; set; }
    }
}
