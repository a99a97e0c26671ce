// Stands in for the Unity engine: UnityEngine.InputSystem controls; the host sets their state between frames.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string displayName { get; internal set; }
        public string path { get; internal set; }
    }

    public abstract class InputControl<TValue> : InputControl
    {
        internal TValue value;
        public virtual TValue ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    // A change fed by the host between frames counts from the next frame on.
    public class ButtonControl : AxisControl
    {
        int _down = -1, _up = -1;
        /// <summary>
        /// Pressed state comes only from the frames that Press, Release and Tap set, and the
        /// inherited value is never read; Unity compares the control's value against a press point.
        /// </summary>
        public virtual bool isPressed => _down >= 0 && _down <= InputSystem.frame && InputSystem.frame < _up;
        public virtual bool wasPressedThisFrame => _down == InputSystem.frame;
        public virtual bool wasReleasedThisFrame => _up == InputSystem.frame;
        public override float ReadValue() => isPressed ? 1f : 0f;

        public void Press()
        {
            if (_down >= 0 && _up == int.MaxValue) return;
            _down = InputSystem.frame + 1; _up = int.MaxValue;
            InputSystem.Pressed(this);
        }
        public void Release() { if (_down >= 0 && _up == int.MaxValue) _up = InputSystem.frame + 1; }
        // Down for the next frame only.
        public void Tap() { Press(); _up = _down + 1; }
    }

    public class KeyControl : ButtonControl { }
    public class TouchPressControl : ButtonControl { }

    // Down while any of its keys is: Keyboard.anyKey, and shift/ctrl/alt over their left and right keys.
    public class AnyKeyControl : ButtonControl
    {
        internal ButtonControl[] keys;
        public override bool isPressed => Array.Exists(keys, k => k.isPressed);
        public override bool wasPressedThisFrame => Array.Exists(keys, k => k.wasPressedThisFrame);
        public override bool wasReleasedThisFrame => !isPressed && Array.Exists(keys, k => k.wasReleasedThisFrame);
    }

    public class IntegerControl : InputControl<int> { }

    public class Vector2Control : InputControl<Vector2>
    {
        /// <summary>
        /// Unity controls have no such setter; their values arrive through device state events.
        /// </summary>
        public virtual void Set(Vector2 v) => value = v;
    }
    public class StickControl : Vector2Control { }
    public class DpadControl : Vector2Control { }

    // An amount for one frame (pointer motion, scroll wheel); amounts set before the same frame add up.
    public class DeltaControl : Vector2Control
    {
        int _at = -1;
        public override void Set(Vector2 v) { value = _at == InputSystem.frame + 1 ? value + v : v; _at = InputSystem.frame + 1; }
        public override Vector2 ReadValue() => _at == InputSystem.frame ? value : Vector2.zero;
    }

    public class TouchControl : InputControl<Vector2>
    {
        public TouchPressControl press { get; } = new TouchPressControl();
        public Vector2Control position { get; } = new Vector2Control();
        public IntegerControl touchId { get; } = new IntegerControl();
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] _items;
        public ReadOnlyArray(TValue[] items) { _items = items; }
        public int Count => _items?.Length ?? 0;
        public TValue this[int index] => _items[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(_items ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Observable
    {
        public static IDisposable Call<TValue>(this IObservable<TValue> source, Action<TValue> action) => source.Subscribe(new Caller<TValue>(action));

        sealed class Caller<T> : IObserver<T>
        {
            readonly Action<T> _action;
            public Caller(Action<T> action) { _action = action; }
            public void OnNext(T value) => _action(value);
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }
    }
}
