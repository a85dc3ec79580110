// Stand-in for Unity's UnityEngine.UI widgets (Selectable, Button, Toggle, Slider): hold state and raise their UnityEvents.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        // Its own flag and those of the enabled CanvasGroups above it.
        public bool IsInteractable() => interactable && CanvasGroup.Allows(transform, g => g.interactable);
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        bool _isOn;
        public ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (notify) onValueChanged.Invoke(value);
        }
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float _min, _max = 1f, _value;
        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue { get => _min; set { _min = value; Set(_value); } }
        public float maxValue { get => _max; set { _max = value; Set(_value); } }
        public float value { get => _value; set => Set(value); }

        // Clamped to [min, max]; listeners hear only real changes.
        void Set(float input)
        {
            // Unity's Slider also rounds to whole numbers when wholeNumbers is set; this stub has
            // no such option.
            float v = Mathf.Clamp(input, Mathf.Min(_min, _max), Mathf.Max(_min, _max));
            if (v == _value) return;
            _value = v;
            onValueChanged.Invoke(v);
        }
    }
}
