// LookPassSpeedCam.cs - the raced-in trick framing as a pass: TrickCam re-timed to speed plus a lower camera height,
// eased in and eased back out with the rider's speed.
using UnityEngine;

namespace NorvaLor.Look;

/// <summary>Widens the trick lens's FOV and distance at race speed and lowers the camera as the speed rises.</summary>
public sealed class LookPassSpeedCam : LookPass
{
    public override string Key => "speedcam";

    float from, to, drop, smooth, baseHeight;
    float w, wv;
    CameraRig? rig;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Register() => LookPasses.Register(new LookPassSpeedCam());

    public override void Set(bool on, LookPassContext c)
    {
        // Off restores the trick tuning and height; a null rig stops Tick.
        if (!on) { Undo.Restore(); rig = null; return; }
        rig = c.Rig;
        // With no rig nothing is recorded, and Tick does nothing.
        if (rig == null) return;

        from = c.Number("speedcam.from", 6f);
        to = c.Number("speedcam.to", 12f);
        smooth = c.Number("speedcam.smooth", 0.8f);
        drop = c.Number("speedcam.drop", 0.15f);
        float fov = c.Number("speedcam.fov", 7f);
        float distance = c.Number("speedcam.distance", -0.35f);

        var r = rig;
        Undo.Set("trick", () => r.trick, v => r.trick = v, LookSpeedCamMath.Retune(r.trick, from, to, fov, distance, smooth));
        baseHeight = r.height;
        // Sets the height to itself only to record the original; Tick then moves it directly, and
        // off puts back the recorded value.
        Undo.Set("height", () => r.height, v => r.height = v, r.height);

        // Start at the current target, so turning on at speed does not ease up from zero.
        w = LookLensMath.SpeedWeight(c.Speed, from, to);
        wv = 0f;
    }

    public override void Tick(LookPassContext c)
    {
        // A drop of 0 never moves the height.
        if (rig == null || drop == 0f) return;
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        float target = LookLensMath.SpeedWeight(c.Speed, from, to);
        w = Mathf.SmoothDamp(w, target, ref wv, smooth, float.PositiveInfinity, dt);   // target 0 off: eased back down
        // With drop 0.15 and weight 0.5 the camera sits 0.075 below its base.
        rig.height = baseHeight - drop * w;
    }
}
