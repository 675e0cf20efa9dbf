// Stand-in for Unity's packages: UnityEngine.Events, UnityEngine.InputSystem and TextMesh Pro.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var call in listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var call in listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class StickControl
    {
        public Vector2 Value { get; set; }

        public Vector2 ReadValue() => Value;
    }

    public class Gamepad
    {
        /// <summary>
        /// Settable from outside in this stub, unlike the Input System, where it is read-only and
        /// tracks the last used or added gamepad.
        /// </summary>
        public static Gamepad current { get; set; }

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
    }
}
