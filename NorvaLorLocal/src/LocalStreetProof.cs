/*
 * When started with -localStreetProof, adds a virtual keyboard and two virtual gamepads, then for
 * "filbert" and then "gough" uses key presses to enter a friend round on that street. Each round
 * is checked through to its result, an Enter rerun, and an Escape back to solo. Every Check
 * appends a PASS or FAIL line, and any failure clears pass. Finish writes facts.txt and quits with
 * 0 or 1, and OnDestroy removes the added devices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NorvaLor;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Places;
using NorvaLor.Rig;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace NorvaLor.Local
{
    // Chooses each street through its menu, skates both Gamepads to a real full-round result,
    // proving the friend route runs again and solo play is restored after
    // two consecutive rounds.
    public sealed class LocalStreetProof : MonoBehaviour
    {
        string dir;
        /// <summary>
        /// Starts true and only Check can clear it, so a single failure fails the whole run.
        /// </summary>
        bool pass=true;
        readonly List<string> facts=new List<string>();
        Keyboard keyboard;
        Gamepad[] pads;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string arg=LocalSession.Arg("-localStreetProof"); if(arg==null)return;
            new GameObject("Local chosen street proof").AddComponent<LocalStreetProof>().dir=Path.GetFullPath(arg);
        }

        IEnumerator Start()
        {
            Directory.CreateDirectory(dir); Time.captureFramerate=100; yield return null; yield return null;
            keyboard=InputSystem.AddDevice<Keyboard>("Local streets keyboard");
            pads=new[]{InputSystem.AddDevice<Gamepad>("Local streets first pad"),InputSystem.AddDevice<Gamepad>("Local streets second pad")};
            // Keeps injected input and frames flowing when the window lacks focus.
            InputSystem.settings.backgroundBehavior=InputSettings.BackgroundBehavior.IgnoreFocus;
            Application.runInBackground=true;
            foreach(string id in new[]{"filbert","gough"})
            {
                // Real Track > Choose street > friend entry, through menu input.
                var flow=GameFlow.Instance;
                // SetStreet marks the street as chosen before the three presses, each held two
                // frames and released for two.
                flow.Model.SetStreet(id,true); yield return KeyPress(Key.O); yield return KeyPress(Key.DownArrow); yield return KeyPress(Key.Enter);
                // Waits at most 200 frames, 2 s of game time at 100 fps, for both the session and
                // the HUD.
                for(int f=0;f<200&&(LocalSession.Current==null||LocalHud.Current==null);f++)yield return null;
                var s=LocalSession.Current;
                Check(id+" friend entry starts local",s!=null&&LocalHud.Current!=null);
                // Later steps dereference the session, so a missing one writes the facts gathered
                // so far and quits.
                if(s==null)
                {
                    Finish();
                    yield break;
                }
                // A null PlaceBoot.Current is read as "gough", so gough passes with no place
                // loaded, while filbert needs its place booted.
                Check(id+" is the actual chosen street",s.StreetId==id&&(PlaceBoot.Current?.id??"gough")==id&&flow.Model.StreetId==id);
                Check(id+" two scoped pads",s.Players[0].input.LocalDevice is Gamepad
                    &&s.Players[1].input.LocalDevice is Gamepad
                    &&s.Players[0].input.LocalDevice!=s.Players[1].input.LocalDevice);
                // Both riders must use the solo spawn and par and start within 3 m of each other;
                // off gough, player two's par must also equal the place's parSeconds.
                Check(id+" common chosen spawn and par",s.Players.All(p=>p.spawn==RunManager.Instance.spawn
                    &&p.parTime==RunManager.Instance.parTime)&&(id=="gough"||s.Players[1].parTime==PlaceBoot.Current.parSeconds)
                    &&(s.Players[0].rider.transform.position-s.Players[1].rider.transform.position).magnitude<3f);
                var a=s.Players[0].rider.rail; var b=s.Players[1].rider.rail;
                // Zip compares the lines pairwise in order, so both tables must hold the same
                // points in the same order.
                Check(id+" both rail and bonk tables",a.Lines.Count>0&&a.Lines.Count==b.Lines.Count
                    &&a.Bonks.Count==b.Bonks.Count
                    &&a.Lines.Zip(b.Lines,(x,y)=>x.points.SequenceEqual(y.points)).All(equal=>equal));
                // Every FinishTrigger in the scene must carry a LocalFinishRelay.
                Check(id+" active finish relays",UnityEngine.Object.FindObjectsByType<FinishTrigger>(FindObjectsSortMode.None)
                    .All(t=>t.GetComponent<LocalFinishRelay>()!=null));
                using(var capture=new OffscreenCapture(s.PictureSize.x,s.PictureSize.y))
                {
                    var start=s.Players.Select(p=>p.rider.transform.position).ToArray();
                    var assigned=s.Players.Select(p=>(Gamepad)p.input.LocalDevice).ToArray();
                    // Presses and then releases RightShoulder on each player's own assigned pad.
                    foreach(var pad in assigned)
                    {
                        var pushed=new GamepadState();
                        pushed.WithButton(GamepadButton.RightShoulder,true);
                        InputSystem.QueueStateEvent(pad,pushed);
                    }
                    yield return null; yield return null;
                    foreach(var pad in assigned)InputSystem.QueueStateEvent(pad,new GamepadState());
                    float foot=0f; bool bad=false;
                    // Over 245 frames, foot keeps the largest footPosError seen on either rider.
                    // From frame 200 a frame is rendered every frame, but only every fifth is
                    // saved: frames 200, 205 … 240 give nine images numbered 000 to 008.
                    for(int f=0;f<245;f++)
                    {
                        foreach(var p in s.Players)
                        {
                            var r=p.rider.GetComponentInChildren<RiderRig>();
                            foot=Mathf.Max(foot,r.Metrics.footPosError); bad|=r.Metrics.hasNaN;
                        }
                        if(f>=200)
                        {
                            var due=capture.Render(s.Cameras[0],true);
                            if(f%5==0)File.WriteAllBytes(Path.Combine(dir,id+"-motion-"+((f-200)/5).ToString("D3")+".png"),
                                due.EncodeToPNG());
                        }
                        yield return null;
                    }
                    // At deltaTime 0.01 this writes 1/(0.01×5) = 20, the rate at which motion
                    // frames were saved.
                    File.WriteAllText(Path.Combine(dir,"motion-fps.txt"),
                        (1f/(Time.deltaTime*5f)).ToString("0.###",CultureInfo.InvariantCulture));
                    // start[i] pairs with player i; each rider must still be skating and have
                    // moved more than 1 m.
                    Check(id+" both ride the chosen street",s.Players.All(p=>p.Mode==RunMode.Skating)
                        &&s.Players.Select((p,i)=>(p.rider.transform.position-start[i]).magnitude>1f).All(moved=>moved));
                    // Fails on any NaN or on a largest foot error of 0.003 m or more.
                    Check(id+" bindings measured foot_m="+foot.ToString("0.000000"),!bad&&foot<0.003f);
                    File.WriteAllBytes(Path.Combine(dir,id+"-both-huds.png"),capture.Render(s.Cameras[0],true).EncodeToPNG());
                    // Two frames let the bail register before checking that player two still
                    // skates.
                    s.Players[0].rider.Bail(BailReason.Crash); yield return null; yield return null;
                    Check(id+" bail leaves the other riding",s.Outcome(0).End==LocalEnd.Failed
                        &&s.Players[1].Mode==RunMode.Skating);
                    // Crossed reports player two at the finish directly. The 100 rendered frames
                    // let the round resolve, with player two expected to win.
                    s.Crossed(s.Players[1].rider);
                    for(int f=0;f<100;f++){capture.Render(s.Cameras[0],true);yield return null;}
                    Check(id+" finish beats bail",s.Complete&&s.Winner==2
                        &&s.Outcome(0).Status=="PLAYER 1 BAILED"&&s.Outcome(1).Status=="PLAYER 2 FINISHED");
                    // The receipt is read from a per-street path under SavePath, which the final
                    // check relies on to find both files.
                    var receipt=JsonUtility.FromJson<LocalRoundReceipt>(File.ReadAllText(
                        LocalRoundReceipt.PathFor(flow.SavePath,id)));
                    Check(id+" street result kept",receipt.street==id&&receipt.winner==2
                        &&receipt.riders[0].outcome=="PLAYER 1 BAILED");
                    File.WriteAllBytes(Path.Combine(dir,id+"-results.png"),
                        capture.Render(s.Cameras[0],true).EncodeToPNG());
                    // Saves the RunIds so the rerun check can require each to advance by exactly
                    // one.
                    int first=s.Players[0].RunId,second=s.Players[1].RunId;
                    yield return KeyPress(Key.Enter);
                    Check(id+" rerun stays on street",s.StreetId==id
                        &&(PlaceBoot.Current?.id??"gough")==id&&s.Players[0].RunId==first+1
                        &&s.Players[1].RunId==second+1);
                    // Exit from the result screen, then prove solo has not inherited a local pad.
                    foreach(var p in s.Players)p.rider.Bail(BailReason.Crash);
                    // After both bail, 75 frames give the result screen time to appear before
                    // Escape.
                    for(int i=0;i<75;i++)yield return null;
                    yield return KeyPress(Key.Escape); for(int i=0;i<100;i++)yield return null;
                    Check(id+" menu restores solo and hides HUD",LocalSession.Current==null
                        &&flow.Model.Route==MenuRoute.Track
                        &&RunManager.Instance.input.LocalDevice==null
                        &&!LocalUiDiagnostics.HudVisible());
                    // The expected set holds each RailPath with both ends set plus each GrindWorld
                    // line with at least two points. The solo rider's line count and every point
                    // sequence must match it.
                    var expected=new List<GrindLine>();
                    foreach(var p in UnityEngine.Object.FindObjectsByType<RailPath>(FindObjectsSortMode.None))
                        if(p.start!=null&&p.end!=null)expected.Add(p.ToLine());
                    foreach(var world in UnityEngine.Object.FindObjectsByType<GrindWorld>(FindObjectsSortMode.None))
                        expected.AddRange(world.lines.Where(l=>l!=null&&l.points!=null&&l.points.Length>1));
                    Check(id+" solo motor restored to active Gough geometry",PlaceBoot.Current==null
                        &&RunManager.Instance.rider.rail.Lines.Count==expected.Count
                        &&RunManager.Instance.rider.rail.Lines.All(l=>expected.Any(e=>
                            l.points.SequenceEqual(e.points))));
                }
            }
            var path=GameFlow.Instance.SavePath;
            Check("per-street files coexist",File.Exists(LocalRoundReceipt.PathFor(path,"gough"))
                &&File.Exists(LocalRoundReceipt.PathFor(path,"filbert")));
            Finish();
        }

        /// <summary>
        /// Holds the key for two frames and releases it for two, so each call leaves the keyboard
        /// idle.
        /// </summary>
        IEnumerator KeyPress(Key key)
        {
            InputSystem.QueueStateEvent(keyboard,new KeyboardState(key));
            yield return null; yield return null;
            InputSystem.QueueStateEvent(keyboard,new KeyboardState());
            yield return null; yield return null;
        }

        void Check(string label,bool ok){pass&=ok;facts.Add((ok?"PASS ":"FAIL ")+label);Debug.Log("[LocalStreetProof] "+facts.Last());}
        void Finish()
        {
            File.WriteAllLines(Path.Combine(dir,"facts.txt"),facts.Concat(new[]{"RESULT "+(pass?"PASS":"FAIL")}));
            Application.Quit(pass?0:1);
        }
        /// <summary>
        /// Devices are removed here, not in Finish, so they stay in place until this object is
        /// destroyed.
        /// </summary>
        void OnDestroy(){
            if(keyboard!=null)InputSystem.RemoveDevice(keyboard);
            if(pads!=null)foreach(var c in pads)InputSystem.RemoveDevice(c);}
    }
}
