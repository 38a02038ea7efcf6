// Stand-in for the Unity player: runs the player loop over the game's assemblies. Every
// [RuntimeInitializeOnLoadMethod] (SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen,
// BeforeSceneLoad), then the first scene (built by the caller), then AfterSceneLoad; then frames: Start, fixed
// steps (FixedUpdate, physics, WaitForFixedUpdate), Update, coroutines, LateUpdate, end of frame (coroutines,
// Destroy) until Application.Quit(code), whose code it returns. Frames follow the wall clock unless -batchmode
// or Time.captureFramerate is set.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static class PlayerLoopRunner
    {
        // Stand-in hooks: physics steps after FixedUpdate; render and audio parts run once a frame after LateUpdate.
        internal static event Action FixedStep;
        internal static event Action EndOfFrame;

        static MainThreadContext context;
        // Stand-in hook: input devices update at the start of each frame.
        internal static event Action EarlyUpdate;

        public static int Run(Assembly[] assemblies, Action buildFirstScene)
        {
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            var boots = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            foreach (Assembly a in assemblies)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) boots.Add((attr.loadType, m));
                    }
            }

            RuntimeInitializeLoadType[] before =
            {
                RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            };
            foreach (RuntimeInitializeLoadType stage in before) Boot(boots, stage);
            Guard(() => World.LoadScene(buildFirstScene));
            Guard(SceneManagement.SceneManager.RaiseLoaded);
            Boot(boots, RuntimeInitializeLoadType.AfterSceneLoad);

            var wall = Stopwatch.StartNew();
            double next = 0;
            while (!Application.m_QuitRequested)
            {
                Frame();
                if (!Application.isBatchMode && Time.captureDeltaTime <= 0f)
                {
                    int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                    next += 1.0 / rate;
                    double wait = next - wall.Elapsed.TotalSeconds;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                    else if (wait < -0.25) next = wall.Elapsed.TotalSeconds;
                }
            }
            World.Shutdown();
            PlayerPrefs.Save();
            Console.Out.Flush();
            Console.Error.Flush();
            return Application.m_ExitCode;
        }

        static void Boot(List<(RuntimeInitializeLoadType type, MethodInfo method)> boots, RuntimeInitializeLoadType stage)
        {
            foreach (var (type, method) in boots)
                if (type == stage) Guard(() => method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null));
        }

        static void Guard(Action step)
        {
            try { step(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static void Frame()
        {
            LowLevel.PlayerLoop.Phase(0, Time.NextFrame);
            LowLevel.PlayerLoop.Phase(1, () => Guard(() => EarlyUpdate?.Invoke()));
            LowLevel.PlayerLoop.Phase(2, () =>
            {
                World.RunStarts();
                if (Time.timeScale <= 0f) return;
                while (Time.m_FixedTime + Time.fixedDeltaTime <= Time.m_Time + 1e-7)
                {
                    Time.m_InFixedTimeStep = true;
                    Time.m_FixedTime += Time.fixedDeltaTime;
                    Time.m_FixedUnscaledTime += Time.fixedDeltaTime / Time.timeScale;
                    World.RunStarts();
                    World.Broadcast("FixedUpdate");
                    Guard(() => FixedStep?.Invoke());
                    Coroutines.Run(Coroutines.Wait.Fixed);
                    Time.m_InFixedTimeStep = false;
                }
            });
            LowLevel.PlayerLoop.Phase(3, World.RunStarts);
            LowLevel.PlayerLoop.Phase(4, () =>
            {
                World.Broadcast("Update");
                context.RunPending();
                Coroutines.Run(Coroutines.Wait.NextFrame);
            });
            LowLevel.PlayerLoop.Phase(5, () => World.Broadcast("LateUpdate"));
            LowLevel.PlayerLoop.Phase(6, () =>
            {
                Guard(() => EndOfFrame?.Invoke());
                Coroutines.Run(Coroutines.Wait.EndOfFrame);
                // Objects are destroyed here after the end-of-frame hook and end-of-frame
                // coroutines have run. Unity destroys them after the current Update loop but
                // before rendering.
                World.RunDestroys();
            });
        }
    }
}
