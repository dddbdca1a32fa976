// Stand-in for Unity's UI, event and event-system modules: only the members that the Part
// scripts call. ScrollRect works out its normalized position from where its content stands in
// the ScrollRect's own rect, taking the content's pivot at its centre.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        protected List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }

    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call)
        {
            listeners.Add(call);
        }

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> call in listeners.ToArray())
            {
                call(arg0, arg1);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType
    {
    }

    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable()
        {
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class Selectable : UIBehaviour
    {
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public ToggleEvent onValueChanged = new ToggleEvent();
    }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content;

        // 0 at the left or bottom, 1 at the right or top; content that fits gives 1 where it
        // stands below the view's bottom edge, else 0, as Unity does.
        public Vector2 normalizedPosition
        {
            get
            {
                Rect view = ((RectTransform)transform).rect;
                Rect size = content.rect;
                return new Vector2(
                    Normalized(view.width, content.anchorMin.x + content.anchorMax.x, content.anchoredPosition.x, size.width),
                    Normalized(view.height, content.anchorMin.y + content.anchorMax.y, content.anchoredPosition.y, size.height));
            }
        }

        private static float Normalized(float view, float anchors, float position, float size)
        {
            float min = view * anchors / 2 + position - size / 2;
            return size > view ? -min / (size - view) : (min < 0 ? 1 : 0);
        }
    }
}
