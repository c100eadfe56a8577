// Stand-in for the Unity engine's UI (UnityEngine.UI) and events (UnityEngine.Events).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            listeners.Remove(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text : MonoBehaviour
    {
        public string text { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    // Its value stays within minValue..maxValue, and whole when wholeNumbers is set.
    public class Slider : MonoBehaviour
    {
        private float current;
        private float min;
        private float max = 1f;
        private bool whole;

        public float minValue
        {
            get { return min; }
            set { min = value; this.value = current; }
        }

        public float maxValue
        {
            get { return max; }
            set { max = value; this.value = current; }
        }

        public bool wholeNumbers
        {
            get { return whole; }
            set { whole = value; this.value = current; }
        }

        public float value
        {
            get { return current; }
            // Setting the value notifies no listener, while Unity's Slider raises onValueChanged
            // when its value changes.
            set
            {
                float clamped = value < min ? min : value > max ? max : value;
                current = whole ? (float)System.Math.Round(clamped) : clamped;
            }
        }
    }
}
