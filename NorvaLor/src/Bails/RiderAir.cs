using NorvaLor.Rig;
using NorvaLor.Rig.Form;
using UnityEngine;

namespace NorvaLor.Bails
{
	/// <summary>
	/// While the rider is in the air, loosens the upper body into a jump pose: the spine and
	/// chest fold, lean and twist, and both arms drop, swing and bend, with a seeded wobble on
	/// top. A new shape is picked at every take-off. It is blended in over <see cref="inTime"/>
	/// and out over <see cref="outTime"/>, gives way to a grab, and is cut back whenever the
	/// hands would end up closer to the legs than <see cref="handClear"/>.
	/// </summary>
	[DefaultExecutionOrder(96)]
	[DisallowMultipleComponent]
	public sealed class RiderAir : MonoBehaviour
	{
		const int Hips = 1;
		const int Spine = 2;
		const int Chest = 3;
		const int Head = 5;
		const int UpperArm = 1;
		const int Forearm = 2;
		const int Hand = 3;
		const int Thigh = 4;
		const int Shin = 5;
		const int Foot = 6;

		public static bool Enabled = true;
		/// <summary>
		/// When set, <see cref="Attach"/> applies it through <see cref="StrapIn.ApplyTune"/>
		/// as it creates this.
		/// </summary>
		public static string Tune;
		public static readonly System.Collections.Generic.List<RiderAir> All
			= new System.Collections.Generic.List<RiderAir>();
		public RiderRig rig;
		public RiderController rider;
		/// <summary>
		/// How much of a full air's look, 0..1 - fully off, the arms ride exactly as the ground
		/// decided.
		/// </summary>
		public float strength = 1f;
		public float inTime = 0.16f;
		public float outTime = 0.32f;
		/// <summary>
		/// How far the meeting with the ground is away when it starts to count (seconds).
		/// </summary>
		public float meetTime = 0.4f;
		/// <summary>
		/// The most the meeting adds to the fold, at the meeting itself.
		/// </summary>
		public float meetFold = 8f;
		/// <summary>
		/// How much of the twist is kept at the meeting itself.
		/// </summary>
		public float meetTwistKeep = 0.65f;
		public float twistMin = 14f;
		public float twistMax = 28f;
		public float twistAhead = 0.7f; // chance the twist goes with the travel's turn
		/// <summary>
		/// The spin rate (degrees a second) at which the twist is gone entirely.
		/// </summary>
		public float spinCut = 300f;
		public float foldMin = 8f;
		public float foldMax = 16f;
		public float leanMin = 4f;
		public float leanMax = 10f;
		/// <summary>
		/// The range each jump's arm set is scaled by.
		/// </summary>
		public float armScaleMin = 0.9f;
		public float armScaleMax = 1.4f;
		/// <summary>
		/// The arms' life in the air beyond the set: each one is lifted onto a seeded Perlin
		/// wobble with its own phase, so the two hands do not hold a fixed pose.
		/// </summary>
		public float drift = 7f;
		public float driftRate = 0.6f;
		/// <summary>
		/// The upper arm is never pulled closer than this (degrees) to the body's own down.
		/// </summary>
		public float armMinFromDown = 32f;
		/// <summary>
		/// Closest any hand may end up to either leg; where the set would bring it closer, the
		/// set is pulled back toward the untouched pose.
		/// </summary>
		public float handClear = 0.17f;
		/// <summary>
		/// Every instance uses the same fixed seed, so each one draws the same run of shapes in the
		/// order of its own take-offs.
		/// </summary>
		readonly System.Random chance = new System.Random(20261125);
		float allowed = 1f; // how much of a full air the pull gets, pulled back when handClear cannot be met
		float w, seed, wasSpin;
		float peakK, peakGrab, peakSpin, airT;
		float nearRig = 9f, nearMine = 9f; // closest the hands came to a leg, bare / with the set - per air, for the ride log
		bool subscribed, inAir;
		HandsOffTrousers clear;
		public int Airs { get; private set; }
		/// <summary>
		/// Frames on which the pull was cut back to keep the hands clear of the legs.
		/// </summary>
		public int Pulled { get; private set; }
		/// <summary>
		/// Before the first pick this reads 0.
		/// </summary>
		public int LastKind { get { return shape.kind; } }
		public float Weight { get { return w; } }

		public static RiderAir Attach(RiderRig rig, RiderController rider)
		{
			RiderAir a = rig.gameObject.AddComponent<RiderAir>();
			a.rig = rig;
			a.rider = rider;
			// On an active object AddComponent has already run OnEnable, so All already holds this
			// one. The first gets 23.7, the second 47.4; this only offsets the Perlin phase.
			a.seed = All.Count * 23.7f;
			if (!string.IsNullOrEmpty(Tune)) StrapIn.ApplyTune(a, Tune);
			return a;
		}

		struct Arm { public float drop, swing, elbow; }
		struct Shape { public Arm lead, trail; public float twist, fold, lean; public int kind; }
		Shape shape;

		void OnEnable()
		{
			// The check keeps an instance from being listed twice.
			if (!All.Contains(this)) All.Add(this);
			Subscribe();
		}

		/// <summary>
		/// On an active object, OnEnable runs inside AddComponent before Attach sets rider, so that
		/// first Subscribe returns early. This call makes the subscription once rider is set.
		/// </summary>
		void Start() { Subscribe(); }

		void Subscribe()
		{
			if (subscribed || rider == null) return;
			rider.Takeoff += OnTakeoff;
			rider.ResetPerformed += OnReset;
			subscribed = true;
		}

		void OnDisable()
		{
			All.Remove(this);
			if (subscribed && rider != null)
			{
				rider.Takeoff -= OnTakeoff;
				rider.ResetPerformed -= OnReset;
			}
			// Cleared so that a later enable subscribes again.
			subscribed = false;
		}

		void OnReset()
		{
			w = 0f;
			inAir = false;
			// a reset puts the rider on the ground - the clearance walk starts over
			allowed = 1f;
		}

		float Range(float a, float b) { return a + (b - a) * (float)chance.NextDouble(); }
		float Sign() { return chance.NextDouble() < 0.5 ? -1f : 1f; }

		void OnTakeoff(int segment) { Pick(); }

		/// <summary>
		/// One jump's shape, so each reads differently: the two arms' sets, the twist, the fold
		/// and the lean.
		/// </summary>
		void Pick()
		{
			Airs++;
			Shape s = new Shape();
			s.kind = chance.Next(3);
			float scaleLead = Range(armScaleMin, armScaleMax);
			float scaleTrail = Range(armScaleMin, armScaleMax);
			switch (s.kind)
			{
			case 0:
				s.lead = new Arm { drop = 34f * scaleLead, swing = 22f * scaleLead, elbow = 28f * scaleLead };
				s.trail = new Arm { drop = -12f * scaleTrail, swing = -26f * scaleTrail, elbow = 38f * scaleTrail };
				break;
			case 1:
				s.lead = new Arm { drop = 30f * scaleLead, swing = 10f * scaleLead, elbow = 32f * scaleLead };
				s.trail = new Arm { drop = 40f * scaleTrail, swing = -6f * scaleTrail, elbow = 22f * scaleTrail };
				break;
			default:
				s.lead = new Arm { drop = 6f * scaleLead, swing = 36f * scaleLead, elbow = 14f * scaleLead };
				s.trail = new Arm { drop = 38f * scaleTrail, swing = -14f * scaleTrail, elbow = 18f * scaleTrail };
				break;
			}
			// The sign only says whether the twist follows the travel's turn; Put multiplies it by
			// the turn's own sign.
			s.twist = Range(twistMin, twistMax) * (chance.NextDouble() < twistAhead ? 1f : -1f);
			s.fold = Range(foldMin, foldMax);
			s.lean = Range(leanMin, leanMax) * Sign();
			this.shape = s;
		}

		static float Smooth(float x)
		{
			x = Mathf.Clamp01(x);
			return x * x * (3f - 2f * x);
		}

		/// <summary>Exposed for reading - the clearance detector.</summary>
		public HandsOffTrousers Clear { get { return clear; } }

		void LateUpdate()
		{
			Loosen();
			// Loosen runs first, so clear.Apply always sees the bones with the air pose already on
			// them.
			if (rig == null || rider == null || !rig.IsBound || !rider.isActiveAndEnabled) return;
			BailRagdoll ragdoll = BailRagdoll.For(rider);
			if (ragdoll != null && ragdoll.State != BailRagdoll.Phase.Off) return;
			if (rider.State == RideState.Bailed) return;
			if (clear == null) clear = new HandsOffTrousers(rig, rider);
			clear.Apply(Time.deltaTime);
		}

		/// <summary>
		/// Logs the clearance detector's cost line on quit.
		/// </summary>
		void OnApplicationQuit()
		{
			if (clear != null) Debug.Log(clear.Cost());
		}

		void Loosen()
		{
			if (!Enabled || rig == null || rider == null || !rig.IsBound || !rider.isActiveAndEnabled)
			{
				return;
			}
			BailRagdoll ragdoll = BailRagdoll.For(rider);
			if (ragdoll != null && ragdoll.State != BailRagdoll.Phase.Off) { w = 0f; return; }
			if (rider.State == RideState.Bailed) { w = 0f; return; }
			float dt = Time.deltaTime;
			if (dt <= 0f) return;
			FormContext form = rig.FormState;
			bool airborne = rider.State == RideState.Airborne;
			// no take-off was seen before the first air - pick a shape now
			if (airborne && !inAir && Airs == 0) Pick();
			// This runs on the landing frame, before inAir is updated. Airs of 0.3 s or less are
			// not logged.
			if (!airborne && inAir && airT > 0.3f)
			{
				Debug.Log($"[Air] air {Airs} kind {shape.kind}: {airT:F2} s, layer at most {peakK:F2}, grab at most {peakGrab:F2}, spin at most {peakSpin:F0} deg/s; a hand to a leg's centre line at least {nearMine * 100f:F1} cm (the rig alone {nearRig * 100f:F1} cm), arms cut back on {Pulled} frames so far");
			}
			// The distances are in metres, and 9 only starts the minimum.
			if (airborne && !inAir) { peakK = peakGrab = peakSpin = airT = 0f; nearRig = nearMine = 9f; }
			inAir = airborne;
			if (airborne) airT += dt;
			float grabH = form != null ? Mathf.Clamp01(form.grabWeight) : 0f;
			float target = (airborne ? 1f : 0f) * (1f - grabH);
			// A full fade takes inTime or outTime, floored at 0.05 s. At 60 fps, 0.16 s is about
			// ten frames. Fading out for a grab while still airborne uses inTime.
			w = Mathf.MoveTowards(w, target, dt / Mathf.Max(0.05f, airborne ? inTime : outTime));
			// Smooth(0.25) is about 0.16.
			float k = Smooth(w) * Mathf.Clamp01(strength);
			if (airborne) { peakK = Mathf.Max(peakK, k); peakGrab = Mathf.Max(peakGrab, grabH); }
			// the untouched rig's own reach to the legs, kept for the log line
			bool trailing = airborne || w > 0f;
			// This is measured before Put, on the bones as earlier components left them.
			if (trailing && k > 0.0001f && grabH < 0.05f) nearRig = Mathf.Min(nearRig, HandToLeg(rig.Skeleton));
			if (airborne && form != null) peakSpin = Mathf.Max(peakSpin, Mathf.Abs(form.input.airYawRate));
			if (k <= 0.0001f) return;
			RigSkeleton skel = rig.Skeleton;
			Transform[] bones = skel.bones;
			Transform hips = bones[Hips];
			Transform spine = bones[Spine];
			Transform chest = bones[Chest];
			Transform head = bones[Head];
			Transform leftShoulder = bones[RigSkeleton.SideBone(UpperArm, true)];
			Transform rightShoulder = bones[RigSkeleton.SideBone(UpperArm, false)];
			if (hips == null || spine == null || chest == null || head == null || leftShoulder == null || rightShoulder == null) return;
			float spin = 0f;
			float timeToImpact = float.PositiveInfinity;
			if (form != null && form.input.state == RigState.Airborne)
			{
				spin = Mathf.Abs(form.input.airYawRate);
				if (RigMath.IsFinite(form.input.timeToImpact)) timeToImpact = form.input.timeToImpact;
			}
			// The spin eases at 900 degrees a second per second, so a jump from 0 to 300 takes a
			// third of a second.
			wasSpin = Mathf.MoveTowards(wasSpin, spin, 900f * dt);
			// Timing: 0.2 s out with meetTime 0.4 gives Smooth(0.5), so meet is 0.5. An unknown
			// impact time stays infinite and meet is 0. Off the ground, meet is 1.
			float meet = airborne ? 1f - Smooth(timeToImpact / Mathf.Max(0.05f, meetTime)) : 1f;
			// A spin of 150 with spinCut 300 keeps half the twist. At full meet, that half is cut
			// again to 0.65 of itself.
			float turnTwist = 1f - Mathf.Clamp01(wasSpin / Mathf.Max(1f, spinCut));
			turnTwist *= Mathf.Lerp(1f, meetTwistKeep, meet);
			// the body's own frame: across the shoulders, up the spine, and ahead
			Vector3 across = (rightShoulder.position - leftShoulder.position).normalized;
			Vector3 up = Vector3.ProjectOnPlane(head.position - hips.position, across).normalized;
			Vector3 ahead = Vector3.Cross(across, up);
			// the arm on the travel's side leads, and the twist follows the travel's turn
			Vector3 vel = rider.Velocity;
			// The left arm leads when the left shoulder is on the side the rider travels toward.
			bool leftLeads = Vector3.Dot(leftShoulder.position - rightShoulder.position, vel) > 0f;
			float rideSign = Mathf.Sign(Vector3.Dot(Vector3.Cross(ahead, Vector3.ProjectOnPlane(vel, up)), up));
			if (rideSign == 0f) rideSign = 1f;
			// each hand must end at least handClear from the legs, or as far as it already was
			float leftNeed = Mathf.Min(handClear, HandToLeg(skel, true));
			float rightNeed = Mathf.Min(handClear, HandToLeg(skel, false));
			// apply, measure, and where a hand falls short, pull the set back toward the
			// untouched pose in quarter steps
			Transform leftElbow = bones[RigSkeleton.SideBone(Forearm, true)];
			Transform rightElbow = bones[RigSkeleton.SideBone(Forearm, false)];
			if (leftElbow == null || rightElbow == null) return;
			// These are the rotations coming into this frame, which every retry starts again from.
			Quaternion spineRot = spine.rotation;
			Quaternion chestRot = chest.rotation;
			Quaternion leftArmRot = leftShoulder.rotation;
			Quaternion leftForearmRot = leftElbow.rotation;
			Quaternion rightArmRot = rightShoulder.rotation;
			Quaternion rightForearmRot = rightElbow.rotation;
			// The allowed share climbs back at 2.5 a second, so it goes from 0 to full in 0.4 s.
			// At 60 fps that is about 0.042 a frame.
			float allowedNow = Mathf.Min(1f, allowed + dt * 2.5f);
			// Each pass restores the saved pose, puts the set at the current share and measures.
			// From 1 the passes run 1, 0.75, 0.5, 0.25 and then 0, where nothing is put and the
			// bones stay as they came in. Six passes are always enough to reach 0 or break.
			for (int attempt = 0; attempt < 6; attempt++)
			{
				if (attempt > 0) { spine.rotation = spineRot; chest.rotation = chestRot; leftShoulder.rotation = leftArmRot; leftElbow.rotation = leftForearmRot; rightShoulder.rotation = rightArmRot; rightElbow.rotation = rightForearmRot; }
				if (allowedNow > 0f) Put(skel, k * allowedNow, meet, turnTwist, rideSign, leftLeads);
				if (allowedNow <= 0f || (HandToLeg(skel, true) >= leftNeed - 0.0001f && HandToLeg(skel, false) >= rightNeed - 0.0001f)) break;
				allowedNow = Mathf.Max(0f, allowedNow - 0.25f);
			}
			// a frame counts once, however many quarter steps it was cut back
			if (allowedNow < allowed - 0.0001f || allowedNow < 0.999f) Pulled++;
			// The share carries to the next frame.
			allowed = allowedNow;
			if (trailing && grabH < 0.05f) nearMine = Mathf.Min(nearMine, HandToLeg(skel));
		}

		/// <summary>
		/// Sets the torso's fold, lean and twist and both arms' turns on top of the bone
		/// rotations already there.
		/// </summary>
		void Put(RigSkeleton skel, float k, float meet, float twistShare, float travelTurn, bool leftLeads)
		{
			Transform[] bones = skel.bones;
			Transform hips = bones[Hips];
			Transform spine = bones[Spine];
			Transform chest = bones[Chest];
			Transform head = bones[Head];
			Transform leftShoulder = bones[RigSkeleton.SideBone(UpperArm, true)];
			Transform rightShoulder = bones[RigSkeleton.SideBone(UpperArm, false)];
			Vector3 across = (rightShoulder.position - leftShoulder.position).normalized;
			Vector3 up = Vector3.ProjectOnPlane(head.position - hips.position, across).normalized;
			Vector3 ahead = Vector3.Cross(across, up);
			// spine and chest fold, lean and twist - the lean's direction random per pick
			float fold = (shape.fold + meetFold * meet) * k;
			float lean = shape.lean * k;
			float shareTwist = shape.twist * travelTurn * twistShare * k;
			// The fold splits 0.55 and 0.45 and the twist and lean split in halves, so spine and
			// chest together give the whole angle. A fold of 12 puts 6.6 on the spine and 5.4 on
			// the chest.
			spine.rotation = Quaternion.AngleAxis(shareTwist * 0.5f, up) * Quaternion.AngleAxis(fold * 0.55f, across) * Quaternion.AngleAxis(lean * 0.5f, ahead) * spine.rotation;
			chest.rotation = Quaternion.AngleAxis(shareTwist * 0.5f, up) * Quaternion.AngleAxis(fold * 0.45f, across) * Quaternion.AngleAxis(lean * 0.5f, ahead) * chest.rotation;
			// the axes are re-read here - the torso setting above rotated the body's frame
			across = (rightShoulder.position - leftShoulder.position).normalized;
			up = Vector3.ProjectOnPlane(head.position - hips.position, across).normalized;
			ahead = Vector3.Cross(across, up);
			float armCycle = Time.time * driftRate + seed;
			for (int s = 0; s < 2; s++)
			{
				bool left = s == 0;
				// Arm is a struct, so the additions below change this copy and never the picked
				// shape.
				Arm one = left == leftLeads ? shape.lead : shape.trail;
				// the meeting: the arms come in further as the ground gets near
				one.drop += 10f * meet;
				one.swing += 6f * meet;
				// the wobble on top of the meeting
				one.drop += (Mathf.PerlinNoise(armCycle, left ? 1.3f : 5.9f) - 0.5f) * 2f * drift;
				one.swing += (Mathf.PerlinNoise(left ? 9.1f : 2.2f, armCycle * 1.2f) - 0.5f) * 2f * drift;
				ArmTurn(skel, left, one, k, up, ahead);
			}
		}

		/// <summary>
		/// How close this rig's hands come to its own legs - the worse of the two hands.
		/// </summary>
		static float HandToLeg(RigSkeleton skel)
		{
			return Mathf.Min(HandToLeg(skel, true), HandToLeg(skel, false));
		}

		/// <summary>
		/// How close one hand comes to either leg's thigh and shin segments.
		/// </summary>
		static float HandToLeg(RigSkeleton skel, bool leftHand)
		{
			Transform[] bones = skel.bones;
			float worst = 9f;
			// This runs exactly once, for the asked hand only.
			for (int h = leftHand ? 0 : 1; h == (leftHand ? 0 : 1); h++)
			{
				Transform hand = bones[RigSkeleton.SideBone(Hand, h == 0)];
				if (hand == null) continue;
				for (int l = 0; l < 2; l++)
				{
					Transform thigh = bones[RigSkeleton.SideBone(Thigh, l == 0)];
					Transform shin = bones[RigSkeleton.SideBone(Shin, l == 0)];
					Transform foot = bones[RigSkeleton.SideBone(Foot, l == 0)];
					// A leg with a missing bone is skipped. With no leg left the result stays 9,
					// which meets any need.
					if (thigh == null || shin == null || foot == null) continue;
					worst = Mathf.Min(worst, ToSegment(hand.position, thigh.position, shin.position),
						ToSegment(hand.position, shin.position, foot.position));
				}
			}
			return worst;
		}

		static float ToSegment(Vector3 p, Vector3 a, Vector3 b)
		{
			Vector3 d = b - a;
			// The point is clamped to the segment's ends. The 1e-6 floor keeps coincident bones
			// from dividing by zero.
			float t = Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(1e-6f, d.sqrMagnitude));
			return Vector3.Distance(p, a + d * t);
		}

		void ArmTurn(RigSkeleton skel, bool left, Arm arm, float k, Vector3 up, Vector3 ahead)
		{
			Transform[] bones = skel.bones;
			Transform shoulder = bones[RigSkeleton.SideBone(UpperArm, left)];
			Transform elbow = bones[RigSkeleton.SideBone(Forearm, left)];
			Transform wrist = bones[RigSkeleton.SideBone(Hand, left)];
			if (shoulder == null || elbow == null || wrist == null) return;
			Vector3 long0 = (elbow.position - shoulder.position).normalized;
			// how far the upper arm already sits from the body's own down - the most this
			// pull may move it
			float down = Vector3.Angle(long0, -up);
			// The pull is capped so the upper arm stays at least armMinFromDown from down. If it
			// sits 50 degrees from down with a minimum of 32, it moves at most 18. A negative drop
			// passes Min unchanged and turns the arm the other way.
			float pull = Mathf.Min(arm.drop * k, Mathf.Max(0f, down - armMinFromDown));
			// This axis vanishes when the arm lies along down, and then the drop is skipped.
			Vector3 outward = Vector3.Cross(long0, -up);
			if (outward.sqrMagnitude > 1e-6f) { shoulder.rotation = Quaternion.AngleAxis(pull, outward.normalized) * shoulder.rotation; }
			// swing about the axis across the upper arm and the body's ahead
			Vector3 inner = Vector3.Cross((elbow.position - shoulder.position).normalized, ahead);
			if (inner.sqrMagnitude > 1e-6f) { shoulder.rotation = Quaternion.AngleAxis(arm.swing * k, inner.normalized) * shoulder.rotation; }
			Vector3 a0 = (elbow.position - shoulder.position).normalized;
			Vector3 a1 = (wrist.position - elbow.position).normalized;
			Vector3 cross = Vector3.Cross(a0, a1);
			// Below 0.01 the arm is within about 6 degrees of straight or folded back, and the
			// bend axis is taken across the upper arm and ahead.
			if (cross.sqrMagnitude < 0.01f) cross = Vector3.Cross(a0, ahead);
			if (cross.sqrMagnitude <= 1e-6f) return;
			float angle = Vector3.Angle(a0, a1);
			// The angle counts from a straight arm. The bend stops once it reaches 125, so from
			// 100 it adds at most 25.
			float folding = Mathf.Min(arm.elbow * k, Mathf.Max(0f, 125f - angle));
			elbow.rotation = Quaternion.AngleAxis(folding, cross.normalized) * elbow.rotation;
		}
	}
}
