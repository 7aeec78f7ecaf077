// Stand-in for Unity's UI, event system and TextMesh Pro (UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems, TMPro): the members that the plug-in calls, drawing nothing. The
// methods that the plug-in patches stay real calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray())
                listener(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public Selectable selectOnUp;
        public Selectable selectOnDown;
    }

    public class Selectable : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool interactable = true;

        public Navigation navigation { get; set; }

        /// <summary>
        /// Reads only the interactable field, unlike Unity, which also respects the CanvasGroup
        /// settings.
        /// </summary>
        public bool IsInteractable() => interactable;

        /// <summary>
        /// Empty here, unlike Unity, where entering and leaving set the pointer-inside state and
        /// play the transition.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPointerEnter(PointerEventData eventData) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPointerExit(PointerEventData eventData) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnDisable() { }
    }

    public class Button : Selectable { }

    public class InputField : Selectable { }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool _isOn;

        /// <summary>A change raises onValueChanged.</summary>
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (value == _isOn) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }

    public class TMP_InputField : UnityEngine.UI.Selectable { }
}
