// Stands in for the Unity engine: UnityEngine.InputSystem devices, fed by the host (a desktop player: keyboard and mouse).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// This holds only a subset of Unity's keys, and the numbers differ: Unity starts with None
        /// = 0 and Space = 1, while here Space is 0.
        /// </summary>
        Space, Enter, Tab, Backspace, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, PageUp, PageDown,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, NumpadEnter, NumpadPlus, NumpadMinus,
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> _devices = new List<InputDevice> { new Keyboard(), new Mouse() };
        static event Action<InputControl> _pressed;
        internal static int frame;

        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(_devices.ToArray());
        public static IObservable<InputControl> onAnyButtonPress { get; } = new Presses();

        // A new frame begins before the scripts run: what the host fed since the last one shows in it.
        static InputSystem() => PlayerLoopHost.EarlyUpdate += () => frame++;

        // Host: a further device (a touchscreen or gamepad) becomes current.
        public static TDevice AddDevice<TDevice>() where TDevice : InputDevice, new() { var d = new TDevice(); _devices.Add(d); return d; }

        internal static T Current<T>() where T : InputDevice
        {
            // Takes the most recently added device of the type; in Unity, a device also becomes
            // current when it receives input.
            for (int i = _devices.Count - 1; i >= 0; i--) if (_devices[i] is T d) return d;
            return null;
        }
        internal static T[] All<T>() where T : InputDevice => _devices.FindAll(d => d is T).ConvertAll(d => (T)d).ToArray();
        internal static void Pressed(InputControl c) => _pressed?.Invoke(c);

        sealed class Presses : IObservable<InputControl>
        {
            public IDisposable Subscribe(IObserver<InputControl> o) { Action<InputControl> a = o.OnNext; _pressed += a; return new Undo(() => _pressed -= a); }
        }
        sealed class Undo : IDisposable
        {
            readonly Action _undo;
            public Undo(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }
    }

    public class InputDevice : InputControl<float>
    {
        /// <summary>
        /// Settable here; in Unity this property is read-only, and devices are switched through
        /// InputSystem.EnableDevice and DisableDevice.
        /// </summary>
        public bool enabled { get; set; } = true;
        public string layout => GetType().Name;
        public InputDevice() { displayName = layout; path = "/" + layout; }
        internal T Add<T>(string name) where T : InputControl, new() => new T { path = "/" + layout + "/" + name, displayName = name };
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputSystem.Current<Keyboard>();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public event Action<char> onTextInput;

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key))) { string n = k.ToString(); _keys[k] = Add<KeyControl>(char.ToLowerInvariant(n[0]) + n.Substring(1)); }
            anyKey = new AnyKeyControl { keys = new List<KeyControl>(_keys.Values).ToArray(), path = "/Keyboard/anyKey" };
            // These three controls get no path or displayName here, whereas Unity names them
            // shift, ctrl and alt under the keyboard.
            shiftKey = new AnyKeyControl { keys = new[] { leftShiftKey, rightShiftKey } };
            ctrlKey = new AnyKeyControl { keys = new[] { this[Key.LeftCtrl], this[Key.RightCtrl] } };
            altKey = new AnyKeyControl { keys = new[] { this[Key.LeftAlt], this[Key.RightAlt] } };
        }

        public KeyControl this[Key key] => _keys[key];
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl sKey => this[Key.S];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];

        // Host: text typed on the keyboard, one character at a time.
        public void Type(string text) { foreach (char c in text) onTextInput?.Invoke(c); }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current => InputSystem.Current<Pointer>();
        public ButtonControl press { get; protected set; }
        public Vector2Control position { get; protected set; }
        public DeltaControl delta { get; }
        public Pointer() { delta = Add<DeltaControl>("delta"); }

        // Host: the pointer moves to a screen point (pixels, origin bottom-left).
        public void MoveTo(Vector2 p) { delta.Set(p - position.ReadValue()); position.Set(p); }
    }

    public class Mouse : Pointer
    {
        public static new Mouse current => InputSystem.Current<Mouse>();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public DeltaControl scroll { get; }

        public Mouse()
        {
            press = leftButton = Add<ButtonControl>("leftButton");
            rightButton = Add<ButtonControl>("rightButton");
            position = Add<Vector2Control>("position");
            scroll = Add<DeltaControl>("scroll");
        }
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current => InputSystem.Current<Touchscreen>();
        readonly TouchControl[] _touches = new TouchControl[10];
        public ReadOnlyArray<TouchControl> touches => new ReadOnlyArray<TouchControl>(_touches);
        public TouchControl primaryTouch => _touches[0];

        public Touchscreen()
        {
            // Each touch gets a fixed touchId of its index plus one; in Unity, touchId is 0 while
            // no touch is in progress and each new touch receives a fresh id.
            for (int i = 0; i < _touches.Length; i++) { _touches[i] = Add<TouchControl>("touch" + i); _touches[i].touchId.value = i + 1; }
            press = primaryTouch.press;
            position = primaryTouch.position;
        }
    }

    public class Gamepad : InputDevice
    {
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(InputSystem.All<Gamepad>());
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        public Gamepad()
        {
            buttonSouth = Add<ButtonControl>("buttonSouth"); buttonEast = Add<ButtonControl>("buttonEast");
            buttonNorth = Add<ButtonControl>("buttonNorth"); buttonWest = Add<ButtonControl>("buttonWest");
            leftShoulder = Add<ButtonControl>("leftShoulder"); rightShoulder = Add<ButtonControl>("rightShoulder");
            leftTrigger = Add<ButtonControl>("leftTrigger"); rightTrigger = Add<ButtonControl>("rightTrigger");
            leftStickButton = Add<ButtonControl>("leftStickPress");
            startButton = Add<ButtonControl>("start"); selectButton = Add<ButtonControl>("select");
            leftStick = Add<StickControl>("leftStick"); rightStick = Add<StickControl>("rightStick");
            dpad = Add<DpadControl>("dpad");
        }
    }
}
