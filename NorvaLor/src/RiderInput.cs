using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor
{
    [DefaultExecutionOrder(-100)] // samples inputs before any rider updates run
    public class RiderInput : MonoBehaviour
    {
        /// <summary>
        /// Read only in Awake, where the processors are built. Changing it later has no effect on
        /// this instance.
        /// </summary>
        public float stickDeadzone = 0.15f;

        /// <summary>While set, Look reads as zero even when the ride map is enabled.</summary>
        [NonSerialized] public bool LookYields;

        /// <summary>The device this instance is bound to, and whether it is bound to one at all.</summary>
        InputDevice localDevice;
        /// <summary>
        /// Kept apart from localDevice so that "bound to nothing" (true, null) differs from "shares
        /// every pad" (false, null).
        /// </summary>
        bool localBinding;

        // actions
        InputActionMap ride, ui;
        InputAction steer, brake, pop, grab, rail, butter, push, look, recenter, trick;
        InputAction restart, pause, confirm, cancel, navigate, controls, hideHud, station;

        // pop keydown is latched so low-frame-rate pressed events are not lost
        bool popLatchPressed, popLatchReleased, pushLatch;
        /// <summary>
        /// popFresh: a Pop press seen since the last clear. butterStale: Butter was already held
        /// when the ride map was enabled.
        /// </summary>
        bool popFresh, butterStale;
        NavRepeat navRepeat = new NavRepeat();

        public Vector2 Look { get; private set; }
        public bool RecenterPressed { get; private set; }
        public bool RestartPressed { get; private set; }
        public bool PausePressed { get; private set; }
        public bool ConfirmPressed { get; private set; }
        public bool CancelPressed { get; private set; }
        public int NavigateStep { get; private set; }
        public bool ControlsHeld { get; private set; }
        public bool HideHudPressed { get; private set; }
        public bool StationPressed { get; private set; }
        public bool AnyRideInput { get; private set; }

        /// <summary>The pad this instance serves, or null when it shares them all.</summary>
        public InputDevice LocalDevice { get { return localDevice; } }

        /// <summary>This instance answers for one device and no other. A null device answers for none.</summary>
        public void BindLocalDevice(InputDevice device)
        {
            localBinding = true;
            localDevice = device;
            // a null device gets an empty list, so the maps hear no device at all
            ride.devices = device != null ? new InputDevice[] { device } : new InputDevice[0];
            ui.devices = device != null ? new InputDevice[] { device } : new InputDevice[0];
            // A press latched from the previous device set must not be reported for the new one.
            ClearLatches();
        }

        /// <summary>Back to listening to every device, for when the pad has left.</summary>
        public void RestoreSoloDevices()
        {
            localBinding = false;
            localDevice = null;
            // Null devices lets both maps hear every device again. An empty array would hear none.
            ride.devices = null;
            ui.devices = null;
            ClearLatches();
        }

        /// <summary>Fires when a device this instance listens to is removed or disconnected.</summary>
        public event Action DeviceLost;

        // Keyboard WASD+arrows; left stick doubles as steer (ride) and as navigation (menus).

        void Awake()
        {
            // Maps must exist before OnEnable, which enables them. Awake runs first on the same
            // component.
            BuildMaps(stickDeadzone, out ride, out ui);
            steer = ride.FindAction("Steer", true);
            brake = ride.FindAction("Brake", true);
            pop = ride.FindAction("Pop", true);
            grab = ride.FindAction("Grab", true);
            rail = ride.FindAction("Rail", true);
            butter = ride.FindAction("Butter", true);
            push = ride.FindAction("Push", true);
            look = ride.FindAction("Look", true);
            trick = ride.FindAction("Trick", true);
            recenter = ride.FindAction("Recenter", true);
            restart = ui.FindAction("Restart", true);
            pause = ui.FindAction("Pause", true);
            confirm = ui.FindAction("Confirm", true);
            cancel = ui.FindAction("Cancel", true);
            navigate = ui.FindAction("Navigate", true);
            controls = ui.FindAction("Controls", true);
            hideHud = ui.FindAction("HideHud", true);
            station = ui.FindAction("Station", true);
        }

        static void BuildMaps(float stickDeadzone, out InputActionMap ride, out InputActionMap ui)
        {
            // Invariant culture keeps the decimal point, e.g. 0.15 gives "axisDeadzone(min=0.15)".
            // A comma would break the processor string.
            string axisProcessor = "axisDeadzone(min=" + stickDeadzone.ToString(CultureInfo.InvariantCulture) + ")";
            string stickProcessor = "stickDeadzone(min=" + stickDeadzone.ToString(CultureInfo.InvariantCulture) + ")";

            ride = new InputActionMap("Ride");
            InputAction steer = ride.AddAction("Steer");
            // Keyboard D also fires Station and S also moves Navigate down, because both maps stay
            // enabled together.
            steer.AddCompositeBinding("1DAxis").With("Negative", "<Keyboard>/a").With("Positive", "<Keyboard>/d");
            steer.AddBinding("<Gamepad>/leftStick/x").WithProcessor(axisProcessor);

            InputAction brake = ride.AddAction("Brake");
            brake.AddBinding("<Keyboard>/s");
            brake.AddBinding("<Gamepad>/leftTrigger");

            // Space and buttonSouth also fire Confirm. buttonEast is both Butter and Cancel, and
            // buttonNorth is both Rail and Station.
            InputAction pop = ride.AddAction("Pop", InputActionType.Button, "<Keyboard>/space");
            pop.AddBinding("<Gamepad>/buttonSouth");
            InputAction grab = ride.AddAction("Grab", InputActionType.Button, "<Keyboard>/j");
            grab.AddBinding("<Gamepad>/buttonWest");
            grab.AddBinding("<Gamepad>/rightTrigger");
            InputAction rail = ride.AddAction("Rail", InputActionType.Button, "<Keyboard>/k");
            rail.AddBinding("<Gamepad>/buttonNorth");
            InputAction butter = ride.AddAction("Butter", InputActionType.Button, "<Keyboard>/l");
            butter.AddBinding("<Gamepad>/buttonEast");
            InputAction push = ride.AddAction("Push", InputActionType.Button, "<Keyboard>/e");
            push.AddBinding("<Gamepad>/rightShoulder");

            InputAction look = ride.AddAction("Look");
            look.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            look.AddBinding("<Gamepad>/rightStick").WithProcessor(stickProcessor);

            // Trick has the same bindings as Look but is not muted by LookYields.
            InputAction trick = ride.AddAction("Trick");
            trick.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            trick.AddBinding("<Gamepad>/rightStick").WithProcessor(stickProcessor);

            InputAction recenter = ride.AddAction("Recenter", InputActionType.Button, "<Keyboard>/c");
            recenter.AddBinding("<Gamepad>/rightStickPress");

            // menu actions live in their own map: modal menus must silence the ride map,
            // never unbind actions, or Action (Pop) / Restart (R) context buttons break.
            ui = new InputActionMap("UI");
            InputAction restart = ui.AddAction("Restart", InputActionType.Button, "<Keyboard>/r");
            restart.AddBinding("<Gamepad>/select");
            InputAction pause = ui.AddAction("Pause", InputActionType.Button, "<Keyboard>/escape");
            pause.AddBinding("<Gamepad>/start");
            InputAction confirm = ui.AddAction("Confirm", InputActionType.Button, "<Keyboard>/space");
            confirm.AddBinding("<Gamepad>/buttonSouth");
            confirm.AddBinding("<Keyboard>/enter");
            ui.AddAction("Cancel", InputActionType.Button, "<Gamepad>/buttonEast");
            InputAction navigate = ui.AddAction("Navigate");
            // Only Up and Down parts are bound, so keyboard Navigate never has an x value. Only y
            // is read.
            navigate.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Up", "<Keyboard>/upArrow")
                .With("Down", "<Keyboard>/s").With("Down", "<Keyboard>/downArrow");
            navigate.AddBinding("<Gamepad>/dpad");
            navigate.AddBinding("<Gamepad>/leftStick");
            ui.AddAction("Controls", InputActionType.Button, "<Keyboard>/tab");
            ui.AddAction("HideHud", InputActionType.Button, "<Keyboard>/h");
            InputAction station = ui.AddAction("Station", InputActionType.Button, "<Keyboard>/d");
            station.AddBinding("<Gamepad>/buttonNorth");
        }

        /// <summary>Every binding of freshly built maps, one line each as "map/action path".</summary>
        public static List<string> DescribeBindings()
        {
            List<string> d = new List<string>();
            InputActionMap ride, ui;
            // Uses a fixed 0.15 deadzone, not any instance's stickDeadzone. It is built apart from
            // the live maps, so the running ones are untouched.
            BuildMaps(0.15f, out ride, out ui);
            try
            {
                InputActionMap[] maps = { ride, ui };
                for (int m = 0; m < maps.Length; ++m)
                {
                    foreach (InputBinding b in maps[m].bindings)
                    {
                        // composite roots are skipped; their parts get a line each
                        if (b.isComposite) continue;
                        d.Add(maps[m].name + "/" + b.action + " " + b.path);
                    }
                }
            }
            finally
            {
                // Disposed in finally so the temporary maps are released even if listing throws.
                ride.Dispose();
                ui.Dispose();
            }
            return d;
        }

        void OnEnable()
        {
            ride.Enable();
            ui.Enable();
            InputSystem.onDeviceChange += OnDeviceChange;
        }

        void OnDisable()
        {
            ride.Disable();
            ui.Disable();
            InputSystem.onDeviceChange -= OnDeviceChange;
        }

        void OnDestroy() { ride?.Dispose(); ui?.Dispose(); }

        /// <summary>Clears the latches and raises DeviceLost when a device this instance listens to
        /// is removed or disconnected. A bound instance hears only its own device, and in a batch
        /// run native devices are ignored.</summary>
        void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            // When bound to null, every non-null device is ignored here.
            if (localBinding && device != localDevice) return;
            // Mirrors BatchInputGuard: in a batch run a native device never raises DeviceLost.
            if (Application.isBatchMode && device != null && device.native) return;
            if (change == InputDeviceChange.Disconnected || change == InputDeviceChange.Removed)
            {
                ClearLatches();
                DeviceLost?.Invoke();
            }
        }

        void Update()
        {
            // ride presses are latched only while the ride map is enabled
            if (ride.enabled)
            {
                if (pop.WasPressedThisFrame()) { popLatchPressed = true; popFresh = true; }
                // A release counts only after a press seen since the last clear. A key held across
                // ClearLatches gives no stray release.
                if (pop.WasReleasedThisFrame() && popFresh) { popLatchReleased = true; popFresh = false; }
                if (push.WasPressedThisFrame()) pushLatch = true;
                // LookYields mutes Look only. AnyRideInput below still counts the look stick.
                Look = LookYields ? Vector2.zero : look.ReadValue<Vector2>();
                RecenterPressed = recenter.WasPressedThisFrame();
                // 0.04 is 0.2 squared, so look uses the same 0.2 threshold as steer and brake.
                AnyRideInput = Mathf.Abs(steer.ReadValue<float>()) > 0.2f || brake.ReadValue<float>() > 0.2f
                    || pop.IsPressed() || grab.IsPressed() || rail.IsPressed() || butter.IsPressed() || push.IsPressed()
                    || look.ReadValue<Vector2>().sqrMagnitude > 0.04f;
            }
            else
            {
                Look = Vector2.zero;
                RecenterPressed = false;
                AnyRideInput = false;
            }
            // the UI map is read whether or not the ride map is enabled
            RestartPressed = restart.WasPressedThisFrame();
            PausePressed = pause.WasPressedThisFrame();
            ConfirmPressed = confirm.WasPressedThisFrame();
            CancelPressed = cancel.WasPressedThisFrame();
            ControlsHeld = controls.IsPressed();
            HideHudPressed = hideHud.WasPressedThisFrame();
            StationPressed = station.WasPressedThisFrame();
            // Unscaled time keeps menu repeat working while Time.timeScale is 0.
            NavigateStep = navRepeat.Step(navigate.ReadValue<Vector2>().y, Time.unscaledTime);
            // a Butter held when the ride was enabled counts only after it has been let go
            if (butterStale && !AnyControlPressed(butter)) butterStale = false;
        }

        /// <summary>Returns the ride input for this step and clears the press latches.</summary>
        public RideInputFrame ConsumeFrame()
        {
            RideInputFrame f = new RideInputFrame();
            // With the ride map disabled, the analog and held fields stay at their defaults.
            if (ride.enabled)
            {
                f.steer = Mathf.Clamp(steer.ReadValue<float>(), -1f, 1f);
                f.brake = Mathf.Clamp01(brake.ReadValue<float>());
                // held pop button only counts after a fresh keydown
                f.popHeld = popFresh && pop.IsPressed();
                f.grabHeld = grab.IsPressed();
                f.railHeld = rail.IsPressed();
                f.butterHeld = !butterStale && butter.IsPressed();
                f.trick = Vector2.ClampMagnitude(trick.ReadValue<Vector2>(), 1f);
            }
            // Latches are returned even when ride is disabled. SetRideEnabled clears them, and
            // Update latches nothing while ride is off.
            f.popPressed = popLatchPressed;
            f.popReleased = popLatchReleased;
            f.pushPressed = pushLatch;
            // Cleared after copying, so a press between two physics steps is reported exactly
            // once, however many frames pass.
            popLatchPressed = popLatchReleased = pushLatch = false;
            return f;
        }

        public void ClearLatches() { popLatchPressed = popLatchReleased = pushLatch = false; popFresh = false; }

        public void SetRideEnabled(bool enabled)
        {
            if (enabled) ride.Enable(); else ride.Disable();
            ClearLatches();
            // Reads the controls' own state after enabling. A Butter held through the switch stays
            // ignored until released.
            butterStale = enabled && AnyControlPressed(butter);
        }

        /// <summary>
        /// True if any control the action resolves to is pressed, whether or not its map is
        /// enabled.
        /// </summary>
        static bool AnyControlPressed(InputAction a)
        {
            foreach (InputControl c in a.controls)
            {
                if (c.IsPressed()) return true;
            }
            return false;
        }
    }
}
