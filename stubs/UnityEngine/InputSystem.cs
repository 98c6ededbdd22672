// Stand-in for the Unity Input System package (com.unity.inputsystem: UnityEngine.InputSystem and its Controls,
// LowLevel, Utilities, DualShock and UI namespaces) and for the legacy UnityEngine.Input/KeyCode, written from the
// game's calls. Devices are plain objects holding a float per state slot; queued state and text events are applied
// in order at InputSystem.Update(), which the engine runs at the start of each frame (Engine.EarlyUpdate).
// Press edges (wasPressedThisFrame/wasReleasedThisFrame) are those seen while applying this update's events, so a
// press released within the same update still reads as pressed-this-frame. Sticks use Unity's default deadzones
// (0.125..0.925); buttons, triggers and stick directions press at 0.5. HostInput lets the player drive devices.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>A read-only view of an array (Unity's ReadOnlyArray).</summary>
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array ?? Array.Empty<TValue>(); }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => (array ?? Array.Empty<TValue>())[index];
        public TValue[] ToArray() => (TValue[])(array ?? Array.Empty<TValue>()).Clone();
        public int IndexOf(Predicate<TValue> predicate) => array == null ? -1 : Array.FindIndex(array, predicate);
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    public struct InputDeviceDescription
    {
        public string interfaceName { get; set; }
        public string deviceClass { get; set; }
        public string manufacturer { get; set; }
        public string product { get; set; }
        public string serial { get; set; }
        public string version { get; set; }
        public string capabilities { get; set; }
        public bool empty => string.IsNullOrEmpty(interfaceName) && string.IsNullOrEmpty(deviceClass) && string.IsNullOrEmpty(manufacturer)
            && string.IsNullOrEmpty(product) && string.IsNullOrEmpty(serial) && string.IsNullOrEmpty(version) && string.IsNullOrEmpty(capabilities);
        public override string ToString() => string.IsNullOrEmpty(product) ? (manufacturer ?? interfaceName ?? "") : string.IsNullOrEmpty(manufacturer) ? product : manufacturer + " " + product;
    }

    public static class InputSystem
    {
        sealed class QueuedEvent { public InputDevice device; public IInputStateTypeInfo state; public char text; public double time; }

        static readonly List<InputDevice> deviceList = new List<InputDevice>();
        static InputDevice[] deviceArray = Array.Empty<InputDevice>();
        static readonly List<QueuedEvent> queue = new List<QueuedEvent>();
        static int nextDeviceId = 1;
        /// <summary>Counts updates; a button's press/release edge is "this frame" while it equals the update it happened in.</summary>
        internal static int updateCount;

        static InputSystem() { Engine.EarlyUpdate += Update; }

        public static string version => "1.11.2";
        public static ReadOnlyArray<InputDevice> devices => deviceArray;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice));
            if (!string.IsNullOrEmpty(name)) device.baseName = name;
            AddDevice(device);
            return device;
        }

        /// <summary>Adds a device object (a new one, or one removed earlier).</summary>
        public static void AddDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (device.added) throw new InvalidOperationException($"Device '{device}' has already been added");
            string name = device.baseName;
            for (int n = 1; deviceList.Exists(d => string.Equals(d.name, name, StringComparison.OrdinalIgnoreCase)); n++) name = device.baseName + n;
            device.m_Name = name;
            if (device.deviceId == InputDevice.InvalidDeviceId) device.deviceId = nextDeviceId++;
            deviceList.Add(device);
            deviceArray = deviceList.ToArray();
            device.added = true;
            device.OnAdded();
            Notify(device, InputDeviceChange.Added);
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Cannot remove device '{device}' as it has not been added to the system");
            deviceList.Remove(device);
            deviceArray = deviceList.ToArray();
            device.added = false;
            device.OnRemoved();
            Notify(device, InputDeviceChange.Removed);
        }

        static void Notify(InputDevice device, InputDeviceChange change)
        {
            try { onDeviceChange?.Invoke(device, change); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public static InputDevice GetDeviceById(int deviceId) => deviceList.Find(d => d.deviceId == deviceId);
        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            for (int i = deviceList.Count - 1; i >= 0; i--) if (deviceList[i] is TDevice d) return d;
            return null;
        }
        public static InputDevice GetDevice(string nameOrLayout) =>
            deviceList.Find(d => string.Equals(d.name, nameOrLayout, StringComparison.OrdinalIgnoreCase))
            ?? deviceList.Find(d => string.Equals(d.layout, nameOrLayout, StringComparison.OrdinalIgnoreCase));

        /// <summary>Queues a full state for the device; it takes effect at the next Update().</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct, IInputStateTypeInfo
            => Enqueue(device, new QueuedEvent { device = device, state = state, time = time });

        /// <summary>Queues a typed character; the keyboard raises onTextInput with it at the next Update().</summary>
        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
            => Enqueue(device, new QueuedEvent { device = device, text = character, time = time });

        static void Enqueue(InputDevice device, QueuedEvent e)
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.added) throw new InvalidOperationException($"Cannot queue an event for device '{device}' because it has not been added to the system");
            if (e.time < 0) e.time = Time.realtimeSinceStartupAsDouble;
            lock (queue) queue.Add(e);
        }

        /// <summary>Applies the queued events in order and starts a new input frame (the engine calls it each frame).</summary>
        public static void Update()
        {
            updateCount++;
            QueuedEvent[] events;
            lock (queue) { events = queue.ToArray(); queue.Clear(); }
            foreach (var device in deviceArray) device.BeginUpdate();
            (Keyboard.current)?.typedThisUpdate.Clear();
            foreach (var e in events)
            {
                if (!e.device.added) continue;
                try
                {
                    if (e.state != null) e.device.ApplyState(e.state, e.time);
                    else if (e.device is Keyboard keyboard) keyboard.RaiseText(e.text);
                }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            // The focused text field edits with Backspace, Delete, Enter and Escape (typed text reaches it through RaiseText).
            if (Keyboard.current is Keyboard kb && UnityEngine.UI.InputField.focused != null)
                foreach (var (key, c) in new[] { (kb.backspaceKey, '\b'), (kb.deleteKey, (char)127), (kb.enterKey, '\n'), (kb.numpadEnterKey, '\n'), (kb.escapeKey, (char)27) })
                    if (key.wasPressedThisFrame && !kb.typedThisUpdate.Contains(c)) UnityEngine.UI.InputField.TypeCharacter(c);
        }
    }

    /// <summary>A control on a device: a button, an axis, a stick, or the device itself.</summary>
    public abstract class InputControl
    {
        internal InputDevice m_Device;
        internal InputControl m_Parent;
        internal readonly List<InputControl> m_Children = new List<InputControl>();
        internal string m_Name, m_DisplayName, m_ShortDisplayName, m_Layout;
        internal string[] m_Aliases = Array.Empty<string>();
        internal bool m_Synthetic, m_Noisy;

        public string name => m_Name;
        public string displayName => m_DisplayName ?? m_Name;
        public string shortDisplayName => m_ShortDisplayName;
        public string layout => m_Layout;
        public string path => m_Parent == null ? "/" + m_Name : m_Parent.path + "/" + m_Name;
        public InputControl parent => m_Parent;
        public InputDevice device => m_Device;
        public bool synthetic => m_Synthetic;
        public bool noisy => m_Noisy;
        public ReadOnlyArray<InputControl> children => m_Children.ToArray();
        public ReadOnlyArray<string> aliases => m_Aliases;
        public abstract Type valueType { get; }
        public abstract object ReadValueAsObject();
        public virtual float EvaluateMagnitude() => -1f;
        public float magnitude => EvaluateMagnitude();

        public InputControl this[string path] => TryGetChildControl(path) ?? throw new KeyNotFoundException($"Cannot find control '{path}' as child of '{this}'");
        public TControl GetChildControl<TControl>(string path) where TControl : InputControl =>
            TryGetChildControl<TControl>(path) ?? throw new ArgumentException($"Cannot find control '{path}' of type {typeof(TControl).Name} as child of '{this}'", nameof(path));
        public TControl TryGetChildControl<TControl>(string path) where TControl : InputControl => TryGetChildControl(path) as TControl;

        /// <summary>Finds a child by a path of names or aliases ("dpad/up", "buttonSouth", "a"), case-insensitively.
        /// A leading "&lt;Layout&gt;/" naming this device's kind (as in binding paths like "&lt;Gamepad&gt;/buttonSouth") is skipped.</summary>
        public InputControl TryGetChildControl(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var parts = path.Trim('/').Split('/');
            int start = 0;
            if (parts.Length > 0 && parts[0].StartsWith("<") && parts[0].EndsWith(">"))
            {
                if (!(this is InputDevice d) || !d.IsOfLayout(parts[0].Substring(1, parts[0].Length - 2))) return null;
                start = 1;
            }
            InputControl control = this;
            for (int i = start; i < parts.Length && control != null; i++) control = control.FindChild(parts[i]);
            return control == this ? null : control;
        }

        InputControl FindChild(string part)
        {
            foreach (var c in m_Children) if (string.Equals(c.m_Name, part, StringComparison.OrdinalIgnoreCase)) return c;
            foreach (var c in m_Children) foreach (var a in c.m_Aliases) if (string.Equals(a, part, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        public override string ToString() => $"{layout}:{path}";
    }

    /// <summary>A control with a value of type TValue, read from the device's current (or previous-frame) state.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal abstract TValue Read(float[] state, bool process);
        public override Type valueType => typeof(TValue);
        public TValue ReadValue() => Read(m_Device.state, true);
        public TValue ReadUnprocessedValue() => Read(m_Device.state, false);
        public TValue ReadValueFromPreviousFrame() => Read(m_Device.previousState, true);
        public TValue ReadDefaultValue() => default;
        public override object ReadValueAsObject() => ReadValue();
        public TValue value => ReadValue();
    }

    public class InputDevice : InputControl
    {
        public const int InvalidDeviceId = 0;
        internal string baseName;
        int slotCount;
        float[] m_State, m_Previous;
        InputControl[] m_AllControls;
        ButtonControl[] m_Buttons;
        bool[] down;
        int trackedUpdate = -1;
        int eventUpdate = -1;

        public InputDevice() { m_Device = this; baseName = m_Layout = GetType().Name; }

        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled => added;
        public bool canRunInBackground => true;
        public bool native => false;
        public bool remote => false;
        public bool updateBeforeRender => false;
        public double lastUpdateTime { get; private set; }
        public bool wasUpdatedThisFrame => eventUpdate == InputSystem.updateCount;
        public InputDeviceDescription description { get; internal set; }
        public ReadOnlyArray<InputControl> allControls => AllControls;
        public override Type valueType => typeof(byte[]);
        public override object ReadValueAsObject() => state.Clone();

        public virtual void MakeCurrent() { }
        internal virtual void OnAdded() { }
        internal virtual void OnRemoved() { }
        internal virtual bool IsOfLayout(string layoutName) =>
            string.Equals(layoutName, m_Layout, StringComparison.OrdinalIgnoreCase) || string.Equals(layoutName, GetType().Name, StringComparison.OrdinalIgnoreCase);

        // ---- state ----
        internal float[] state => m_State ??= new float[slotCount];
        internal float[] previousState => m_Previous ??= new float[slotCount];
        internal int NewSlot() => slotCount++;

        InputControl[] AllControls
        {
            get
            {
                if (m_AllControls != null) return m_AllControls;
                var list = new List<InputControl>();
                void Walk(InputControl c) { foreach (var child in c.m_Children) { list.Add(child); Walk(child); } }
                Walk(this);
                m_Buttons = list.FindAll(c => c is ButtonControl).ConvertAll(c => (ButtonControl)c).ToArray();
                down = new bool[m_Buttons.Length];
                return m_AllControls = list.ToArray();
            }
        }

        /// <summary>Start of an update: the current state becomes the previous frame's state.</summary>
        internal virtual void BeginUpdate() => Array.Copy(state, previousState, state.Length);

        /// <summary>Writes a queued state into the slots; false when the state is not this device's kind.</summary>
        internal virtual bool Write(IInputStateTypeInfo stateEvent, float[] into) => false;

        internal void ApplyState(IInputStateTypeInfo stateEvent, double time)
        {
            var s = state;
            var before = (float[])s.Clone();
            _ = AllControls;
            if (trackedUpdate != InputSystem.updateCount)
            {
                trackedUpdate = InputSystem.updateCount;
                for (int i = 0; i < m_Buttons.Length; i++) down[i] = m_Buttons[i].PressedIn(s);
            }
            if (!Write(stateEvent, s)) { Debug.LogWarning($"{GetType().Name} '{name}' ignores a {stateEvent.GetType().Name} event"); return; }
            int update = InputSystem.updateCount;
            for (int i = 0; i < m_Buttons.Length; i++)
            {
                bool now = m_Buttons[i].PressedIn(s);
                if (now && !down[i]) m_Buttons[i].pressUpdate = update;
                if (!now && down[i]) m_Buttons[i].releaseUpdate = update;
                down[i] = now;
            }
            lastUpdateTime = time;
            eventUpdate = update;
            // As in Unity, a device that receives actual input becomes the current one of its kind.
            for (int i = 0; i < s.Length; i++) if (s[i] != before[i]) { MakeCurrent(); break; }
        }

        // ---- building controls ----
        internal T Child<T>(InputControl parent, T control, string name, string display, string layout, bool synthetic = false, params string[] aliases) where T : InputControl
        {
            control.m_Device = this;
            control.m_Parent = parent;
            control.m_Name = name;
            control.m_DisplayName = display;
            control.m_Layout = layout;
            control.m_Synthetic = synthetic;
            control.m_Aliases = aliases;
            parent.m_Children.Add(control);
            return control;
        }
        internal ButtonControl Button(InputControl parent, string name, string display, params string[] aliases) =>
            Child(parent, new ButtonControl { slot = NewSlot() }, name, display, "Button", false, aliases);
        internal AxisControl Axis(InputControl parent, string name, string display, bool deadzone = false) =>
            Child(parent, new AxisControl { slot = NewSlot(), deadzone = deadzone }, name, display, "Axis");

        internal StickControl Stick(InputControl parent, string name, string display)
        {
            var s = Child(parent, new StickControl(), name, display, "Stick");
            s.x = Axis(s, "x", display + "/X", true);
            s.y = Axis(s, "y", display + "/Y", true);
            int x = s.x.slot, y = s.y.slot;
            s.up = Child(s, new ButtonControl { source = v => Math.Max(0f, v[y]), deadzone = true }, "up", display + "/Up", "Button", true);
            s.down = Child(s, new ButtonControl { source = v => Math.Max(0f, -v[y]), deadzone = true }, "down", display + "/Down", "Button", true);
            s.left = Child(s, new ButtonControl { source = v => Math.Max(0f, -v[x]), deadzone = true }, "left", display + "/Left", "Button", true);
            s.right = Child(s, new ButtonControl { source = v => Math.Max(0f, v[x]), deadzone = true }, "right", display + "/Right", "Button", true);
            return s;
        }

        internal Vector2Control Vector(InputControl parent, Vector2Control v, string name, string display, string layout)
        {
            Child(parent, v, name, display, layout);
            v.x = Axis(v, "x", display + " X");
            v.y = Axis(v, "y", display + " Y");
            return v;
        }
    }

    public class Keyboard : InputDevice
    {
        public const int KeyCount = (int)Key.OEM5;
        public static Keyboard current { get; private set; }
        readonly KeyControl[] keys = new KeyControl[KeyCount + 1];
        readonly KeyControl[] keyList;
        Action<char> textInput;

        public Keyboard()
        {
            m_Layout = "Keyboard";
            m_DisplayName = "Keyboard";
            baseName = "Keyboard";
            anyKey = Child(this, new AnyKeyControl(), "anyKey", "Any Key", "AnyKey", true);
            for (int k = 1; k <= KeyCount; k++)
            {
                var (keyName, display, aliases) = KeyInfo((Key)k);
                keys[k] = Child(this, new KeyControl { slot = NewSlot(), keyCode = (Key)k }, keyName, display, "Key", false, aliases);
            }
            keyList = new ArraySegment<KeyControl>(keys, 1, KeyCount).ToArray();
            int first = keys[1].slot;
            anyKey.source = v => { for (int i = 0; i < KeyCount; i++) if (v[first + i] >= 0.5f) return 1f; return 0f; };
            int ls = keys[(int)Key.LeftShift].slot, rs = keys[(int)Key.RightShift].slot, la = keys[(int)Key.LeftAlt].slot,
                ra = keys[(int)Key.RightAlt].slot, lc = keys[(int)Key.LeftCtrl].slot, rc = keys[(int)Key.RightCtrl].slot;
            shiftKey = Child(this, new ButtonControl { source = v => Math.Max(v[ls], v[rs]) }, "shift", "Shift", "Button", true);
            ctrlKey = Child(this, new ButtonControl { source = v => Math.Max(v[lc], v[rc]) }, "ctrl", "Control", "Button", true);
            altKey = Child(this, new ButtonControl { source = v => Math.Max(v[la], v[ra]) }, "alt", "Alt", "Button", true);
        }

        /// <summary>Raised at the input update for each character typed (feeds InputField).</summary>
        public event Action<char> onTextInput { add => textInput += value; remove => textInput -= value; }
        internal readonly System.Collections.Generic.HashSet<char> typedThisUpdate = new System.Collections.Generic.HashSet<char>();
        internal void RaiseText(char c) { typedThisUpdate.Add(c); textInput?.Invoke(c); UnityEngine.UI.InputField.TypeCharacter(c); }

        public override void MakeCurrent() => current = this;
        internal override void OnAdded() { if (current == null) current = this; }
        internal override void OnRemoved() { if (current == this) current = InputSystem.GetDevice<Keyboard>(); }

        internal override bool Write(IInputStateTypeInfo stateEvent, float[] into)
        {
            if (!(stateEvent is KeyboardState ks)) return false;
            for (int k = 1; k <= KeyCount; k++) into[keys[k].slot] = ks.Get((Key)k) ? 1f : 0f;
            return true;
        }

        public KeyControl this[Key key] => key > Key.None && (int)key <= KeyCount ? keys[(int)key] : throw new ArgumentOutOfRangeException(nameof(key));
        public ReadOnlyArray<KeyControl> allKeys => keyList;
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl spaceKey => keys[(int)Key.Space];
        public KeyControl enterKey => keys[(int)Key.Enter];
        public KeyControl tabKey => keys[(int)Key.Tab];
        public KeyControl backquoteKey => keys[(int)Key.Backquote];
        public KeyControl quoteKey => keys[(int)Key.Quote];
        public KeyControl semicolonKey => keys[(int)Key.Semicolon];
        public KeyControl commaKey => keys[(int)Key.Comma];
        public KeyControl periodKey => keys[(int)Key.Period];
        public KeyControl slashKey => keys[(int)Key.Slash];
        public KeyControl backslashKey => keys[(int)Key.Backslash];
        public KeyControl leftBracketKey => keys[(int)Key.LeftBracket];
        public KeyControl rightBracketKey => keys[(int)Key.RightBracket];
        public KeyControl minusKey => keys[(int)Key.Minus];
        public KeyControl equalsKey => keys[(int)Key.Equals];
        public KeyControl aKey => keys[(int)Key.A]; public KeyControl bKey => keys[(int)Key.B]; public KeyControl cKey => keys[(int)Key.C];
        public KeyControl dKey => keys[(int)Key.D]; public KeyControl eKey => keys[(int)Key.E]; public KeyControl fKey => keys[(int)Key.F];
        public KeyControl gKey => keys[(int)Key.G]; public KeyControl hKey => keys[(int)Key.H]; public KeyControl iKey => keys[(int)Key.I];
        public KeyControl jKey => keys[(int)Key.J]; public KeyControl kKey => keys[(int)Key.K]; public KeyControl lKey => keys[(int)Key.L];
        public KeyControl mKey => keys[(int)Key.M]; public KeyControl nKey => keys[(int)Key.N]; public KeyControl oKey => keys[(int)Key.O];
        public KeyControl pKey => keys[(int)Key.P]; public KeyControl qKey => keys[(int)Key.Q]; public KeyControl rKey => keys[(int)Key.R];
        public KeyControl sKey => keys[(int)Key.S]; public KeyControl tKey => keys[(int)Key.T]; public KeyControl uKey => keys[(int)Key.U];
        public KeyControl vKey => keys[(int)Key.V]; public KeyControl wKey => keys[(int)Key.W]; public KeyControl xKey => keys[(int)Key.X];
        public KeyControl yKey => keys[(int)Key.Y]; public KeyControl zKey => keys[(int)Key.Z];
        public KeyControl digit1Key => keys[(int)Key.Digit1]; public KeyControl digit2Key => keys[(int)Key.Digit2]; public KeyControl digit3Key => keys[(int)Key.Digit3];
        public KeyControl digit4Key => keys[(int)Key.Digit4]; public KeyControl digit5Key => keys[(int)Key.Digit5]; public KeyControl digit6Key => keys[(int)Key.Digit6];
        public KeyControl digit7Key => keys[(int)Key.Digit7]; public KeyControl digit8Key => keys[(int)Key.Digit8]; public KeyControl digit9Key => keys[(int)Key.Digit9];
        public KeyControl digit0Key => keys[(int)Key.Digit0];
        public KeyControl leftShiftKey => keys[(int)Key.LeftShift];
        public KeyControl rightShiftKey => keys[(int)Key.RightShift];
        public KeyControl leftAltKey => keys[(int)Key.LeftAlt];
        public KeyControl rightAltKey => keys[(int)Key.RightAlt];
        public KeyControl leftCtrlKey => keys[(int)Key.LeftCtrl];
        public KeyControl rightCtrlKey => keys[(int)Key.RightCtrl];
        public KeyControl leftMetaKey => keys[(int)Key.LeftMeta];
        public KeyControl rightMetaKey => keys[(int)Key.RightMeta];
        public KeyControl leftWindowsKey => keys[(int)Key.LeftMeta];
        public KeyControl rightWindowsKey => keys[(int)Key.RightMeta];
        public KeyControl leftAppleKey => keys[(int)Key.LeftMeta];
        public KeyControl rightAppleKey => keys[(int)Key.RightMeta];
        public KeyControl leftCommandKey => keys[(int)Key.LeftMeta];
        public KeyControl rightCommandKey => keys[(int)Key.RightMeta];
        public KeyControl contextMenuKey => keys[(int)Key.ContextMenu];
        public KeyControl escapeKey => keys[(int)Key.Escape];
        public KeyControl leftArrowKey => keys[(int)Key.LeftArrow];
        public KeyControl rightArrowKey => keys[(int)Key.RightArrow];
        public KeyControl upArrowKey => keys[(int)Key.UpArrow];
        public KeyControl downArrowKey => keys[(int)Key.DownArrow];
        public KeyControl backspaceKey => keys[(int)Key.Backspace];
        public KeyControl pageDownKey => keys[(int)Key.PageDown];
        public KeyControl pageUpKey => keys[(int)Key.PageUp];
        public KeyControl homeKey => keys[(int)Key.Home];
        public KeyControl endKey => keys[(int)Key.End];
        public KeyControl insertKey => keys[(int)Key.Insert];
        public KeyControl deleteKey => keys[(int)Key.Delete];
        public KeyControl capsLockKey => keys[(int)Key.CapsLock];
        public KeyControl numLockKey => keys[(int)Key.NumLock];
        public KeyControl printScreenKey => keys[(int)Key.PrintScreen];
        public KeyControl scrollLockKey => keys[(int)Key.ScrollLock];
        public KeyControl pauseKey => keys[(int)Key.Pause];
        public KeyControl numpadEnterKey => keys[(int)Key.NumpadEnter];
        public KeyControl numpadDivideKey => keys[(int)Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => keys[(int)Key.NumpadMultiply];
        public KeyControl numpadPlusKey => keys[(int)Key.NumpadPlus];
        public KeyControl numpadMinusKey => keys[(int)Key.NumpadMinus];
        public KeyControl numpadPeriodKey => keys[(int)Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => keys[(int)Key.NumpadEquals];
        public KeyControl numpad0Key => keys[(int)Key.Numpad0]; public KeyControl numpad1Key => keys[(int)Key.Numpad1]; public KeyControl numpad2Key => keys[(int)Key.Numpad2];
        public KeyControl numpad3Key => keys[(int)Key.Numpad3]; public KeyControl numpad4Key => keys[(int)Key.Numpad4]; public KeyControl numpad5Key => keys[(int)Key.Numpad5];
        public KeyControl numpad6Key => keys[(int)Key.Numpad6]; public KeyControl numpad7Key => keys[(int)Key.Numpad7]; public KeyControl numpad8Key => keys[(int)Key.Numpad8];
        public KeyControl numpad9Key => keys[(int)Key.Numpad9];
        public KeyControl f1Key => keys[(int)Key.F1]; public KeyControl f2Key => keys[(int)Key.F2]; public KeyControl f3Key => keys[(int)Key.F3];
        public KeyControl f4Key => keys[(int)Key.F4]; public KeyControl f5Key => keys[(int)Key.F5]; public KeyControl f6Key => keys[(int)Key.F6];
        public KeyControl f7Key => keys[(int)Key.F7]; public KeyControl f8Key => keys[(int)Key.F8]; public KeyControl f9Key => keys[(int)Key.F9];
        public KeyControl f10Key => keys[(int)Key.F10]; public KeyControl f11Key => keys[(int)Key.F11]; public KeyControl f12Key => keys[(int)Key.F12];
        public KeyControl oem1Key => keys[(int)Key.OEM1]; public KeyControl oem2Key => keys[(int)Key.OEM2]; public KeyControl oem3Key => keys[(int)Key.OEM3];
        public KeyControl oem4Key => keys[(int)Key.OEM4]; public KeyControl oem5Key => keys[(int)Key.OEM5];

        // Control names and display names as in Unity's Keyboard layout ("a", "1", "leftShift", "numpad0"; "A", "Left Shift").
        static readonly string[] Names =
        {
            null, "space", "enter", "tab", "backquote", "quote", "semicolon", "comma", "period", "slash", "backslash",
            "leftBracket", "rightBracket", "minus", "equals",
        };
        static readonly string[] Displays = { null, "Space", "Enter", "Tab", "`", "'", ";", ",", ".", "/", "\\", "[", "]", "-", "=" };
        static readonly Dictionary<Key, string> SpecialDisplay = new Dictionary<Key, string>
        {
            [Key.LeftMeta] = "Left System", [Key.RightMeta] = "Right System", [Key.Pause] = "Pause/Break",
            [Key.NumpadDivide] = "Numpad /", [Key.NumpadMultiply] = "Numpad *", [Key.NumpadPlus] = "Numpad +",
            [Key.NumpadMinus] = "Numpad -", [Key.NumpadPeriod] = "Numpad .", [Key.NumpadEquals] = "Numpad =",
        };
        static (string name, string display, string[] aliases) KeyInfo(Key key)
        {
            int k = (int)key;
            if (k < Names.Length) return (Names[k], Displays[k], Array.Empty<string>());
            if (key >= Key.A && key <= Key.Z) { var c = (char)('a' + (k - (int)Key.A)); return (c.ToString(), char.ToUpperInvariant(c).ToString(), Array.Empty<string>()); }
            if (key >= Key.Digit1 && key <= Key.Digit0) { var d = key == Key.Digit0 ? "0" : (k - (int)Key.Digit1 + 1).ToString(); return (d, d, Array.Empty<string>()); }
            if (key >= Key.OEM1 && key <= Key.OEM5) return (key.ToString(), key.ToString(), Array.Empty<string>());
            string enumName = key switch
            {
                Key.RightAlt => "RightAlt", Key.LeftMeta => "LeftMeta", Key.RightMeta => "RightMeta", _ => key.ToString(),
            };
            string[] aliases = key switch
            {
                Key.RightAlt => new[] { "altGr" },
                Key.LeftMeta => new[] { "leftWindows", "leftApple", "leftCommand" },
                Key.RightMeta => new[] { "rightWindows", "rightApple", "rightCommand" },
                _ => Array.Empty<string>(),
            };
            string name = char.ToLowerInvariant(enumName[0]) + enumName.Substring(1);
            if (!SpecialDisplay.TryGetValue(key, out var display))
            {
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < enumName.Length; i++)
                {
                    char c = enumName[i];
                    if (i > 0 && (char.IsUpper(c) || (char.IsDigit(c) && enumName.StartsWith("Numpad"))) && !char.IsUpper(enumName[i - 1])) sb.Append(' ');
                    sb.Append(c);
                }
                display = sb.ToString().Replace("Ctrl", "Control");
            }
            return (name, display, aliases);
        }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }
        public Pointer()
        {
            m_Layout = baseName = "Pointer";
            position = Vector(this, new Vector2Control(), "position", "Position", "Vector2");
            delta = (DeltaControl)Vector(this, new DeltaControl(), "delta", "Delta", "Delta");
            press = Child(this, new ButtonControl { slot = NewSlot() }, "press", "Press", "Button", true);
        }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public ButtonControl press { get; }
        public override void MakeCurrent() => current = this;
        internal override void OnAdded() { if (current == null) current = this; }
        internal override void OnRemoved() { if (current == this) current = InputSystem.GetDevice<Pointer>(); }
        internal override bool IsOfLayout(string layoutName) => base.IsOfLayout(layoutName) || string.Equals(layoutName, "Pointer", StringComparison.OrdinalIgnoreCase);
        internal override void BeginUpdate()
        {
            base.BeginUpdate();
            // Deltas accumulate within one update and return to zero at the next.
            state[delta.x.slot] = state[delta.y.slot] = 0;
        }
    }

    public enum MouseButton { Left, Right, Middle, Forward, Back }

    public class Mouse : Pointer
    {
        public new static Mouse current { get; private set; }
        public Mouse()
        {
            m_Layout = baseName = "Mouse";
            m_DisplayName = "Mouse";
            scroll = (DeltaControl)Vector(this, new DeltaControl(), "scroll", "Scroll", "Delta");
            leftButton = Button(this, "leftButton", "Left Button");
            rightButton = Button(this, "rightButton", "Right Button");
            middleButton = Button(this, "middleButton", "Middle Button");
            forwardButton = Button(this, "forwardButton", "Forward");
            backButton = Button(this, "backButton", "Back");
            int left = leftButton.slot;
            press.slot = -1;
            press.source = v => v[left];
        }
        public DeltaControl scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void OnAdded() { base.OnAdded(); if (current == null) current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (current == this) current = InputSystem.GetDevice<Mouse>(); }
        public void WarpCursorPosition(Vector2 position) { state[this.position.x.slot] = position.x; state[this.position.y.slot] = position.y; }
        internal override void BeginUpdate()
        {
            base.BeginUpdate();
            state[scroll.x.slot] = state[scroll.y.slot] = 0;
        }
        internal override bool Write(IInputStateTypeInfo stateEvent, float[] into)
        {
            if (!(stateEvent is MouseState ms)) return false;
            into[position.x.slot] = ms.position.x; into[position.y.slot] = ms.position.y;
            into[delta.x.slot] += ms.delta.x; into[delta.y.slot] += ms.delta.y;
            into[scroll.x.slot] += ms.scroll.x; into[scroll.y.slot] += ms.scroll.y;
            var buttons = new[] { leftButton, rightButton, middleButton, forwardButton, backButton };
            for (int i = 0; i < buttons.Length; i++) into[buttons[i].slot] = (ms.buttons & (1 << i)) != 0 ? 1f : 0f;
            return true;
        }
    }

    public class Gamepad : InputDevice
    {
        static Gamepad[] gamepads = Array.Empty<Gamepad>();
        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => gamepads;
        readonly ButtonControl[] bits = new ButtonControl[14];
        internal float lowMotorSpeed, highMotorSpeed;

        public Gamepad()
        {
            m_Layout = baseName = "Gamepad";
            m_DisplayName = "Gamepad";
            dpad = Child(this, new DpadControl(), "dpad", "D-Pad", "Dpad");
            dpad.up = Button(dpad, "up", "D-Pad Up");
            dpad.down = Button(dpad, "down", "D-Pad Down");
            dpad.left = Button(dpad, "left", "D-Pad Left");
            dpad.right = Button(dpad, "right", "D-Pad Right");
            int u = dpad.up.slot, d = dpad.down.slot, l = dpad.left.slot, r = dpad.right.slot;
            dpad.x = Child(dpad, new AxisControl { source = v => v[r] - v[l] }, "x", "D-Pad X", "Axis", true);
            dpad.y = Child(dpad, new AxisControl { source = v => v[u] - v[d] }, "y", "D-Pad Y", "Axis", true);
            buttonSouth = Button(this, "buttonSouth", "Button South", "a", "cross");
            buttonWest = Button(this, "buttonWest", "Button West", "x", "square");
            buttonNorth = Button(this, "buttonNorth", "Button North", "y", "triangle");
            buttonEast = Button(this, "buttonEast", "Button East", "b", "circle");
            leftStickButton = Button(this, "leftStickPress", "Left Stick Press");
            rightStickButton = Button(this, "rightStickPress", "Right Stick Press");
            leftShoulder = Button(this, "leftShoulder", "Left Shoulder");
            rightShoulder = Button(this, "rightShoulder", "Right Shoulder");
            startButton = Button(this, "start", "Start");
            selectButton = Button(this, "select", "Select");
            leftStick = Stick(this, "leftStick", "Left Stick");
            rightStick = Stick(this, "rightStick", "Right Stick");
            leftTrigger = Button(this, "leftTrigger", "Left Trigger");
            rightTrigger = Button(this, "rightTrigger", "Right Trigger");
            buttonSouth.m_ShortDisplayName = "A"; buttonWest.m_ShortDisplayName = "X"; buttonNorth.m_ShortDisplayName = "Y"; buttonEast.m_ShortDisplayName = "B";
            leftStickButton.m_ShortDisplayName = "LS"; rightStickButton.m_ShortDisplayName = "RS"; leftShoulder.m_ShortDisplayName = "LB";
            rightShoulder.m_ShortDisplayName = "RB"; leftTrigger.m_ShortDisplayName = "LT"; rightTrigger.m_ShortDisplayName = "RT";
            var byBit = new[] { dpad.up, dpad.down, dpad.left, dpad.right, buttonNorth, buttonEast, buttonSouth, buttonWest,
                leftStickButton, rightStickButton, leftShoulder, rightShoulder, startButton, selectButton };
            Array.Copy(byBit, bits, bits.Length);
        }

        public DpadControl dpad { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl aButton => buttonSouth;
        public ButtonControl bButton => buttonEast;
        public ButtonControl xButton => buttonWest;
        public ButtonControl yButton => buttonNorth;
        public ButtonControl crossButton => buttonSouth;
        public ButtonControl circleButton => buttonEast;
        public ButtonControl squareButton => buttonWest;
        public ButtonControl triangleButton => buttonNorth;
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }

        public ButtonControl this[GamepadButton button] => button switch
        {
            GamepadButton.LeftTrigger => leftTrigger,
            GamepadButton.RightTrigger => rightTrigger,
            _ when (int)button >= 0 && (int)button < 14 => bits[(int)button],
            _ => throw new ArgumentOutOfRangeException(nameof(button)),
        };

        public virtual void SetMotorSpeeds(float lowFrequency, float highFrequency) { lowMotorSpeed = lowFrequency; highMotorSpeed = highFrequency; }
        public virtual void PauseHaptics() { }
        public virtual void ResumeHaptics() { }
        public virtual void ResetHaptics() { lowMotorSpeed = highMotorSpeed = 0; }

        public override void MakeCurrent() => current = this;
        internal override void OnAdded()
        {
            gamepads = Append(gamepads, this);
            if (current == null) current = this;
        }
        internal override void OnRemoved()
        {
            gamepads = Array.FindAll(gamepads, g => g != this);
            if (current == this) current = gamepads.Length > 0 ? gamepads[gamepads.Length - 1] : null;
        }
        internal override bool IsOfLayout(string layoutName) => base.IsOfLayout(layoutName) || string.Equals(layoutName, "Gamepad", StringComparison.OrdinalIgnoreCase);
        internal static T[] Append<T>(T[] array, T item) { var a = new T[array.Length + 1]; Array.Copy(array, a, array.Length); a[array.Length] = item; return a; }

        internal override bool Write(IInputStateTypeInfo stateEvent, float[] into)
        {
            if (!(stateEvent is GamepadState gs)) return false;
            for (int i = 0; i < bits.Length; i++) into[bits[i].slot] = (gs.buttons & (1u << i)) != 0 ? 1f : 0f;
            into[leftStick.x.slot] = gs.leftStick.x; into[leftStick.y.slot] = gs.leftStick.y;
            into[rightStick.x.slot] = gs.rightStick.x; into[rightStick.y.slot] = gs.rightStick.y;
            into[leftTrigger.slot] = gs.leftTrigger; into[rightTrigger.slot] = gs.rightTrigger;
            return true;
        }
    }

    /// <summary>The player's way to drive devices: each call queues a state that takes effect at the next InputSystem.Update().</summary>
    internal static class HostInput
    {
        internal static Keyboard keyboard;
        internal static Mouse mouse;
        internal static Gamepad[] pads = Array.Empty<Gamepad>();
        static KeyboardState keys;
        static GamepadState[] padStates = Array.Empty<GamepadState>();

        /// <summary>Adds one keyboard, one mouse and the given number of gamepads (the first one current).</summary>
        internal static void AddDefaultDevices(int pads = 2)
        {
            if (keyboard == null || !keyboard.added) keyboard = InputSystem.AddDevice<Keyboard>();
            if (mouse == null || !mouse.added) mouse = InputSystem.AddDevice<Mouse>();
            var list = new List<Gamepad>(HostInput.pads);
            while (list.Count < pads) list.Add(InputSystem.AddDevice<Gamepad>());
            HostInput.pads = list.ToArray();
            Array.Resize(ref padStates, HostInput.pads.Length);
            if (HostInput.pads.Length > 0) HostInput.pads[0].MakeCurrent();
        }

        internal static void SetKey(Key key, bool down)
        {
            keys.Set(key, down);
            InputSystem.QueueStateEvent(keyboard, keys);
        }

        internal static void SetPadButton(int pad, GamepadButton button, bool down)
        {
            padStates[pad] = padStates[pad].WithButton(button, down);
            InputSystem.QueueStateEvent(pads[pad], padStates[pad]);
        }

        internal static void SetStick(int pad, bool left, Vector2 value)
        {
            if (left) padStates[pad].leftStick = value; else padStates[pad].rightStick = value;
            InputSystem.QueueStateEvent(pads[pad], padStates[pad]);
        }

        internal static void SetTrigger(int pad, bool left, float value)
        {
            if (left) padStates[pad].leftTrigger = value; else padStates[pad].rightTrigger = value;
            InputSystem.QueueStateEvent(pads[pad], padStates[pad]);
        }

        /// <summary>Types the text at the next update: onTextInput per character, '\n' as an Enter press and release.</summary>
        internal static void TypeText(string text)
        {
            foreach (char c in text ?? "")
            {
                if (c == '\r') continue;
                if (c == '\n')
                {
                    bool held = keys.Get(Key.Enter);
                    SetKey(Key.Enter, true);
                    if (!held) SetKey(Key.Enter, false);
                }
                else InputSystem.QueueTextEvent(keyboard, c);
            }
        }
    }

    /// <summary>Unity's Key enum (Input System key codes, in Unity's order and values).</summary>
    public enum Key
    {
        None = 0, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected,
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A float control, read from one state slot or computed from others, with optional axis deadzone.</summary>
    public class AxisControl : InputControl<float>
    {
        internal int slot = -1;
        internal Func<float[], float> source;
        internal bool deadzone;
        internal const float DeadzoneMin = 0.125f, DeadzoneMax = 0.925f;
        internal override float Read(float[] state, bool process)
        {
            float raw = source != null ? source(state) : slot >= 0 && slot < state.Length ? state[slot] : 0f;
            if (!process || !deadzone) return raw;
            float abs = Math.Abs(raw);
            if (abs < DeadzoneMin) return 0f;
            if (abs > DeadzoneMax) return Math.Sign(raw);
            return Math.Sign(raw) * ((abs - DeadzoneMin) / (DeadzoneMax - DeadzoneMin));
        }
        public override float EvaluateMagnitude() => Math.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        public static float s_GlobalDefaultButtonPressPoint = 0.5f;
        public float pressPoint = -1f;
        internal int pressUpdate, releaseUpdate;
        public float pressPointOrDefault => pressPoint > 0 ? pressPoint : s_GlobalDefaultButtonPressPoint;
        public bool IsValueConsideredPressed(float value) => value >= pressPointOrDefault;
        internal bool PressedIn(float[] state) => IsValueConsideredPressed(Read(state, true));
        public bool isPressed => m_Device != null && PressedIn(m_Device.state);
        public bool wasPressedThisFrame => pressUpdate != 0 && pressUpdate == InputSystem.updateCount;
        public bool wasReleasedThisFrame => releaseUpdate != 0 && releaseUpdate == InputSystem.updateCount;
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        public int scanCode => 0;
    }

    public class AnyKeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; internal set; }
        public AxisControl y { get; internal set; }
        internal override Vector2 Read(float[] state, bool process) => new Vector2(x.Read(state, process), y.Read(state, process));
        public override float EvaluateMagnitude() { var v = ReadValue(); return (float)Math.Sqrt(v.x * v.x + v.y * v.y); }
    }

    public class DeltaControl : Vector2Control { }

    /// <summary>A thumbstick: the vector uses Unity's radial deadzone; up/down/left/right press at 0.5.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        internal override Vector2 Read(float[] state, bool process)
        {
            float vx = x.Read(state, false), vy = y.Read(state, false);
            if (!process) return new Vector2(vx, vy);
            float m = (float)Math.Sqrt(vx * vx + vy * vy);
            float adjusted = m < AxisControl.DeadzoneMin ? 0f : m > AxisControl.DeadzoneMax ? 1f : (m - AxisControl.DeadzoneMin) / (AxisControl.DeadzoneMax - AxisControl.DeadzoneMin);
            return adjusted == 0f ? new Vector2(0f, 0f) : new Vector2(vx * adjusted / m, vy * adjusted / m);
        }
    }

    /// <summary>A d-pad: four buttons, read together as a (normalised) vector.</summary>
    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }
        internal override Vector2 Read(float[] state, bool process)
        {
            float vx = x.Read(state, false), vy = y.Read(state, false);
            if (vx != 0 && vy != 0) { const float d = 0.70710677f; vx *= d; vy *= d; }
            return new Vector2(vx, vy);
        }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>A four-character code naming a state format.</summary>
    public readonly struct FourCC : IEquatable<FourCC>
    {
        readonly int code;
        public FourCC(int code) { this.code = code; }
        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ') { code = (a << 24) | (b << 16) | (c << 8) | d; }
        public FourCC(string str) : this(str[0], str.Length > 1 ? str[1] : ' ', str.Length > 2 ? str[2] : ' ', str.Length > 3 ? str[3] : ' ') { }
        public bool Equals(FourCC other) => code == other.code;
        public override bool Equals(object obj) => obj is FourCC f && Equals(f);
        public override int GetHashCode() => code;
        public static bool operator ==(FourCC a, FourCC b) => a.code == b.code;
        public static bool operator !=(FourCC a, FourCC b) => a.code != b.code;
        public static implicit operator int(FourCC f) => f.code;
        public static implicit operator FourCC(int i) => new FourCC(i);
        public override string ToString() => $"{(char)(code >> 24)}{(char)((code >> 16) & 0xff)}{(char)((code >> 8) & 0xff)}{(char)(code & 0xff)}";
    }

    public interface IInputStateTypeInfo { FourCC format { get; } }

    /// <summary>Buttons of a gamepad, as bit indices into GamepadState.buttons (triggers are separate values).</summary>
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3, North = 4, East = 5, South = 6, West = 7,
        LeftStick = 8, RightStick = 9, LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
        LeftTrigger = 32, RightTrigger = 33,
        X = West, Y = North, A = South, B = East, Cross = South, Square = West, Triangle = North, Circle = East,
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('G', 'P', 'A', 'D');
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;
        public float leftTrigger;
        public float rightTrigger;
        public FourCC format => Format;

        public GamepadState(params GamepadButton[] buttons) : this()
        {
            foreach (var b in buttons ?? Array.Empty<GamepadButton>()) this = WithButton(b);
        }

        /// <summary>Sets or clears one button (the triggers as 1 or 0).</summary>
        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            if (button == GamepadButton.LeftTrigger) leftTrigger = value ? 1f : 0f;
            else if (button == GamepadButton.RightTrigger) rightTrigger = value ? 1f : 0f;
            else if ((int)button >= 0 && (int)button < 32)
            {
                uint bit = 1u << (int)button;
                if (value) buttons |= bit; else buttons &= ~bit;
            }
            else throw new ArgumentOutOfRangeException(nameof(button));
            return this;
        }
    }

    public struct KeyboardState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('K', 'E', 'Y', 'S');
        ulong low, high;
        public FourCC format => Format;

        public KeyboardState(params Key[] pressedKeys) : this()
        {
            foreach (var k in pressedKeys ?? Array.Empty<Key>()) Set(k, true);
        }

        public void Set(Key key, bool state)
        {
            int k = (int)key;
            if (k < 0 || k >= 128) throw new ArgumentOutOfRangeException(nameof(key));
            ulong bit = 1ul << (k & 63);
            if (k < 64) low = state ? low | bit : low & ~bit; else high = state ? high | bit : high & ~bit;
        }
        public void Press(Key key) => Set(key, true);
        public void Release(Key key) => Set(key, false);
        public bool Get(Key key)
        {
            int k = (int)key;
            if (k < 0 || k >= 128) return false;
            return ((k < 64 ? low : high) & (1ul << (k & 63))) != 0;
        }
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('M', 'O', 'U', 'S');
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
        public ushort displayIndex;
        public ushort clickCount;
        public FourCC format => Format;
        public MouseState WithButton(MouseButton button, bool state = true)
        {
            int bit = 1 << (int)button;
            buttons = (ushort)(state ? buttons | bit : buttons & ~bit);
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    /// <summary>A PlayStation controller (the game reads it as a Sony pad).</summary>
    public class DualShockGamepad : Gamepad
    {
        public new static DualShockGamepad current { get; private set; }
        public DualShockGamepad()
        {
            m_Layout = baseName = "DualShockGamepad";
            m_DisplayName = "DualShock Gamepad";
            buttonSouth.m_DisplayName = "Cross"; buttonEast.m_DisplayName = "Circle";
            buttonWest.m_DisplayName = "Square"; buttonNorth.m_DisplayName = "Triangle";
            startButton.m_DisplayName = "Options"; selectButton.m_DisplayName = "Share";
        }
        public ButtonControl optionsButton => startButton;
        public ButtonControl shareButton => selectButton;
        public ButtonControl L1 => leftShoulder;
        public ButtonControl R1 => rightShoulder;
        public ButtonControl L2 => leftTrigger;
        public ButtonControl R2 => rightTrigger;
        public ButtonControl L3 => leftStickButton;
        public ButtonControl R3 => rightStickButton;
        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
        internal override void OnAdded() { base.OnAdded(); if (current == null) current = this; }
        internal override void OnRemoved() { base.OnRemoved(); if (current == this) current = null; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The UI input module on the EventSystem object; the stand-in's UI reads devices directly, so it holds no actions.</summary>
    public class InputSystemUIInputModule : UnityEngine.EventSystems.BaseInputModule
    {
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;
        public bool deselectOnBackgroundClick { get; set; } = true;
        public void AssignDefaultActions() { }
        public void UnassignActions() { }
    }
}

namespace UnityEngine
{
    /// <summary>The legacy input manager's key codes (Unity's values).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, RightMeta = 309, LeftCommand = 310, LeftApple = 310, LeftMeta = 310,
        LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    /// <summary>The legacy input manager, answered from the Input System's current keyboard and mouse.</summary>
    public static class Input
    {
        public static bool GetKey(KeyCode key) => Control(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Control(key)?.wasPressedThisFrame ?? false;
        public static bool GetKeyUp(KeyCode key) => Control(key)?.wasReleasedThisFrame ?? false;
        public static bool GetMouseButton(int button) => MouseButton(button)?.isPressed ?? false;
        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame ?? false;
        public static bool GetMouseButtonUp(int button) => MouseButton(button)?.wasReleasedThisFrame ?? false;
        public static bool anyKey => (InputSystem.Keyboard.current?.anyKey.isPressed ?? false) || AnyMouse(b => b.isPressed);
        public static bool anyKeyDown => (InputSystem.Keyboard.current?.anyKey.wasPressedThisFrame ?? false) || AnyMouse(b => b.wasPressedThisFrame);
        public static Vector3 mousePosition
        {
            get { var m = InputSystem.Mouse.current; if (m == null) return new Vector3(0f, 0f, 0f); var p = m.position.ReadValue(); return new Vector3(p.x, p.y, 0f); }
        }
        public static Vector2 mouseScrollDelta => InputSystem.Mouse.current?.scroll.ReadValue() ?? new Vector2(0f, 0f);
        public static bool mousePresent => InputSystem.Mouse.current != null;

        static bool AnyMouse(Func<ButtonControl, bool> test)
        {
            for (int i = 0; i < 5; i++) if (MouseButton(i) is { } b && test(b)) return true;
            return false;
        }
        static ButtonControl MouseButton(int button)
        {
            var m = InputSystem.Mouse.current;
            if (m == null) return null;
            return button switch { 0 => m.leftButton, 1 => m.rightButton, 2 => m.middleButton, 3 => m.backButton, 4 => m.forwardButton, _ => null };
        }

        static ButtonControl Control(KeyCode code)
        {
            if (code >= KeyCode.Mouse0 && code <= KeyCode.Mouse6) return MouseButton(code - KeyCode.Mouse0);
            var keyboard = InputSystem.Keyboard.current;
            if (keyboard == null) return null;
            var key = ToKey(code);
            return key == InputSystem.Key.None ? null : keyboard[key];
        }

        static InputSystem.Key ToKey(KeyCode code)
        {
            if (code >= KeyCode.A && code <= KeyCode.Z) return InputSystem.Key.A + (code - KeyCode.A);
            if (code >= KeyCode.Alpha1 && code <= KeyCode.Alpha9) return InputSystem.Key.Digit1 + (code - KeyCode.Alpha1);
            if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9) return InputSystem.Key.Numpad0 + (code - KeyCode.Keypad0);
            if (code >= KeyCode.F1 && code <= KeyCode.F12) return InputSystem.Key.F1 + (code - KeyCode.F1);
            switch (code)
            {
                case KeyCode.Alpha0: return InputSystem.Key.Digit0;
                case KeyCode.Backspace: return InputSystem.Key.Backspace;
                case KeyCode.Tab: return InputSystem.Key.Tab;
                case KeyCode.Return: return InputSystem.Key.Enter;
                case KeyCode.Pause: case KeyCode.Break: return InputSystem.Key.Pause;
                case KeyCode.Escape: return InputSystem.Key.Escape;
                case KeyCode.Space: return InputSystem.Key.Space;
                case KeyCode.Quote: return InputSystem.Key.Quote;
                case KeyCode.Comma: return InputSystem.Key.Comma;
                case KeyCode.Minus: return InputSystem.Key.Minus;
                case KeyCode.Period: return InputSystem.Key.Period;
                case KeyCode.Slash: return InputSystem.Key.Slash;
                case KeyCode.Semicolon: return InputSystem.Key.Semicolon;
                case KeyCode.Equals: return InputSystem.Key.Equals;
                case KeyCode.LeftBracket: return InputSystem.Key.LeftBracket;
                case KeyCode.Backslash: return InputSystem.Key.Backslash;
                case KeyCode.RightBracket: return InputSystem.Key.RightBracket;
                case KeyCode.BackQuote: return InputSystem.Key.Backquote;
                case KeyCode.Delete: return InputSystem.Key.Delete;
                case KeyCode.KeypadPeriod: return InputSystem.Key.NumpadPeriod;
                case KeyCode.KeypadDivide: return InputSystem.Key.NumpadDivide;
                case KeyCode.KeypadMultiply: return InputSystem.Key.NumpadMultiply;
                case KeyCode.KeypadMinus: return InputSystem.Key.NumpadMinus;
                case KeyCode.KeypadPlus: return InputSystem.Key.NumpadPlus;
                case KeyCode.KeypadEnter: return InputSystem.Key.NumpadEnter;
                case KeyCode.KeypadEquals: return InputSystem.Key.NumpadEquals;
                case KeyCode.UpArrow: return InputSystem.Key.UpArrow;
                case KeyCode.DownArrow: return InputSystem.Key.DownArrow;
                case KeyCode.RightArrow: return InputSystem.Key.RightArrow;
                case KeyCode.LeftArrow: return InputSystem.Key.LeftArrow;
                case KeyCode.Insert: return InputSystem.Key.Insert;
                case KeyCode.Home: return InputSystem.Key.Home;
                case KeyCode.End: return InputSystem.Key.End;
                case KeyCode.PageUp: return InputSystem.Key.PageUp;
                case KeyCode.PageDown: return InputSystem.Key.PageDown;
                case KeyCode.Numlock: return InputSystem.Key.NumLock;
                case KeyCode.CapsLock: return InputSystem.Key.CapsLock;
                case KeyCode.ScrollLock: return InputSystem.Key.ScrollLock;
                case KeyCode.RightShift: return InputSystem.Key.RightShift;
                case KeyCode.LeftShift: return InputSystem.Key.LeftShift;
                case KeyCode.RightControl: return InputSystem.Key.RightCtrl;
                case KeyCode.LeftControl: return InputSystem.Key.LeftCtrl;
                case KeyCode.RightAlt: case KeyCode.AltGr: return InputSystem.Key.RightAlt;
                case KeyCode.LeftAlt: return InputSystem.Key.LeftAlt;
                case KeyCode.RightMeta: case KeyCode.RightWindows: return InputSystem.Key.RightMeta;
                case KeyCode.LeftMeta: case KeyCode.LeftWindows: return InputSystem.Key.LeftMeta;
                case KeyCode.Print: case KeyCode.SysReq: return InputSystem.Key.PrintScreen;
                case KeyCode.Menu: return InputSystem.Key.ContextMenu;
                default: return InputSystem.Key.None;
            }
        }
    }
}
