// Stand-in for UnityEngine.InputSystem.InputSystem: the devices (virtual ones the game adds), state and text events queued and applied at the next input update (one at the start of each frame, or Update()), device changes, any-button presses.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        static readonly Queue<(InputDevice device, object state, char text)> s_Events = new Queue<(InputDevice, object, char)>();
        static int s_NextId = 1;
        internal static readonly AnyButton s_AnyButton = new AnyButton();

        public static InputSettings settings { get; set; } = new InputSettings();
        public static ReadOnlyArray<InputDevice> devices => s_Devices.ToArray();
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static IObservable<InputControl> onAnyButtonPress => s_AnyButton;

        /// <summary>
        /// In fixed-update mode this still updates once per frame at EarlyUpdate, whereas Unity
        /// processes events in FixedUpdate in that mode.
        /// </summary>
        static InputSystem() { StandIn.PlayerLoopRunner.EarlyUpdate += () => { if (settings.updateMode != InputSettings.UpdateMode.ProcessEventsManually) Update(); }; }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var d = new TDevice();
            d.name = name ?? typeof(TDevice).Name;
            d.description = new InputDeviceDescription { product = d.name, interfaceName = "Virtual" };
            AddDevice(d);
            return d;
        }
        public static void AddDevice(InputDevice device)
        {
            if (device.added) return;
            device.deviceId = s_NextId++;
            device.added = true;
            s_Devices.Add(device);
            if (device is Gamepad g) Gamepad.Added(g);
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }
        public static void RemoveDevice(InputDevice device)
        {
            if (!s_Devices.Remove(device)) return;
            device.added = false;
            if (device is Gamepad g) Gamepad.Forget(g);
            if (device is Keyboard k) Keyboard.Forget(k);
            if (device is Mouse m) Mouse.Forget(m);
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }
        /// <summary>
        /// Nothing here re-enables a device, whereas Unity has EnableDevice for that.
        /// </summary>
        public static void DisableDevice(InputDevice device)
        {
            if (!device.enabled) return;
            device.enabled = false;
            device.Reset();
            onDeviceChange?.Invoke(device, InputDeviceChange.Disabled);
        }

        /// <summary>
        /// The time argument is ignored and lastUpdateTime takes the real time of processing,
        /// whereas Unity uses the event's time.
        /// </summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1) where TState : struct
        {
            lock (s_Events) s_Events.Enqueue((device, state, '\0'));
        }
        public static void QueueTextEvent(InputDevice device, char character, double time = -1)
        {
            lock (s_Events) s_Events.Enqueue((device, null, character));
        }

        // An input update: every control keeps its value as the previous one, then the queued events apply.
        public static void Update()
        {
            foreach (InputDevice d in s_Devices.ToArray()) d.Latch();
            while (true)
            {
                (InputDevice device, object state, char text) e;
                lock (s_Events) { if (s_Events.Count == 0) break; e = s_Events.Dequeue(); }
                if (!e.device.added || !e.device.enabled) continue;
                if (e.state == null) { (e.device as Keyboard)?.RaiseText(e.text); continue; }
                e.device.Apply(e.state);
                e.device.lastUpdateTime = Time.realtimeSinceStartupAsDouble;
                e.device.MakeCurrent();
                foreach (InputControl c in e.device.m_Controls)
                    if (c is ButtonControl b && b.wasPressedThisFrame) s_AnyButton.Raise(b);
            }
        }

        internal sealed class AnyButton : IObservable<InputControl>
        {
            readonly List<IObserver<InputControl>> observers = new List<IObserver<InputControl>>();
            public IDisposable Subscribe(IObserver<InputControl> observer)
            {
                observers.Add(observer);
                return new Unsubscriber(() => observers.Remove(observer));
            }
            internal void Raise(InputControl c) { foreach (var o in observers.ToArray()) o.OnNext(c); }
        }

        sealed class Unsubscriber : IDisposable
        {
            readonly Action undo;
            public Unsubscriber(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }
    }
}
