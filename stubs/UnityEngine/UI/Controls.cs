// The engine's stand-in (UnityEngine.Events, UnityEngine.UI): UnityEvent, Selectable, Button, InputField and the
// layout components. Controls hold their state; Button.onClick is a real event whose Invoke calls its listeners.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public bool isFocused { get; internal set; }
    }

    public abstract class LayoutGroup : UIBehaviour { }

    public class ContentSizeFitter : UIBehaviour { }
}
