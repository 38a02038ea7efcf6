/*
 * When started with the -localResultKeys argument, creates a runtime object that starts a two-pad
 * local round through LocalPadProof and crashes both riders to reach the result screen. It then
 * presses Enter and, after a second crash, Escape on an added virtual keyboard. Screenshots and a
 * facts.txt line go into the given directory, and the app quits with code 0 if every check holds,
 * otherwise 1.
 */
using System.Collections;
using System.IO;
using NorvaLor;
using NorvaLor.Look;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace NorvaLor.Local
{
    // One shared keyboard pulses Return/Escape on the real local result screen.
    public sealed class LocalResultKeyProof : MonoBehaviour
    {
        string dir;
        Keyboard keyboard;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Without the argument nothing is created, so normal launches are untouched.
            string arg=LocalSession.Arg("-localResultKeys"); if(arg==null)return;
            new GameObject("Local shared keyboard proof").AddComponent<LocalResultKeyProof>().dir=Path.GetFullPath(arg);
        }

        IEnumerator Start()
        {
            // captureFramerate fixes game time at 1/100 s per frame, so the frame-count waits
            // below are deterministic: 70 frames are 0.7 s.
            Directory.CreateDirectory(dir); Time.captureFramerate=100; yield return null;
            keyboard=InputSystem.AddDevice<Keyboard>("Local results keyboard");
            var pads=gameObject.AddComponent<LocalPadProof>(); pads.Begin();
            // Waits until player two has a run (RunId nonzero) and the HUD exists; indexing [1]
            // needs at least two players.
            var s=pads.Session; while(s.Players==null||s.Players[1].RunId==0||LocalHud.Current==null)yield return null;
            // Passes only if each player is bound to a Gamepad and the two devices differ.
            bool twoPads=s.Players[0].input.LocalDevice is Gamepad&&s.Players[1].input.LocalDevice is Gamepad&&s.Players[0].input.LocalDevice!=s.Players[1].input.LocalDevice;
            int first=s.Players[0].RunId,second=s.Players[1].RunId;
            foreach(var p in s.Players)p.rider.Bail(BailReason.Crash);
            while(!s.Complete)yield return null;
            // Gives the result screen 70 frames to appear before any key is sent.
            for(int i=0;i<70;i++)yield return null;
            Shot(s,"before-enter");
            // Enter is held for two frames, then an all-keys-up state releases it.
            InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.Enter));
            yield return null; yield return null;
            InputSystem.QueueStateEvent(keyboard,new KeyboardState());
            yield return null;
            // Each RunId must advance by exactly one, e.g. 3 and 3 becoming 4 and 4, with the
            // round running again.
            bool retry=s.Players[0].RunId==first+1&&s.Players[1].RunId==second+1&&!s.Complete;
            foreach(var p in s.Players)p.rider.Bail(BailReason.Crash);
            while(!s.Complete)yield return null;
            for(int i=0;i<70;i++)yield return null;
            InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.Escape));
            yield return null; yield return null;
            InputSystem.QueueStateEvent(keyboard,new KeyboardState());
            for(int i=0;i<200;i++)yield return null;
            bool back=LocalSession.Current==null&&LocalHud.Current==null&&RunManager.Instance.Held
                &&Menu.GameFlow.Instance.Model.Route==Menu.MenuRoute.Track;
            // A null HudVisible delegate counts as a failure.
            bool hidden=LocalUiDiagnostics.HudVisible!=null&&!LocalUiDiagnostics.HudVisible();
            // The session is gone, so this captures the solo camera at the menu window size.
            using(var due=new OffscreenCapture(Mathf.RoundToInt(LocalMenuLayout.WindowSize.x),Mathf.RoundToInt(LocalMenuLayout.WindowSize.y)))
                File.WriteAllBytes(Path.Combine(dir,"after-escape-menu.png"),due.Render(RunManager.Instance.cameraRig.GetComponent<Camera>(),true).EncodeToPNG());
            bool ok=twoPads&&retry&&back&&hidden;
            string report="RESULT "+(ok?"PASS":"FAIL")+" two_pad_maps="+twoPads+" enter_restarts_both="+retry
                +" escape_returns="+back+" hud_hidden="+hidden+"\n";
            File.WriteAllText(Path.Combine(dir,"facts.txt"),report); Debug.Log("[LocalResultKeys] "+report);
            InputSystem.RemoveDevice(keyboard); Application.Quit(ok?0:1);
        }

        /// <summary>
        /// Renders player one's camera at the session picture size to dir/name.png.
        /// </summary>
        void Shot(LocalSession s,string name)
        {
            using(var capture=new OffscreenCapture(s.PictureSize.x,s.PictureSize.y))
                File.WriteAllBytes(Path.Combine(dir,name+".png"),capture.Render(s.Cameras[0],true).EncodeToPNG());
        }
    }
}
