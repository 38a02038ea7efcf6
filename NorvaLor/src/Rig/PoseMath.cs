using UnityEngine;

namespace NorvaLor.Rig
{
	/// <summary>
	/// Pose arithmetic and the frame helpers the rider's solve is built from.
	/// </summary>
	public static class PoseMath
	{
		/// <summary>
		/// Interpolate two poses. Continuous channels are blended linearly; the
		///	discrete fields take the nearer pose's value.
		/// </summary>
		public static void Lerp(RiderPose a, RiderPose b, float t, RiderPose result)
		{
			float u = 1.0f - t;

			// The nearer pose supplies the name and the state label.
			RiderPose near = t < 0.5f ? a : b;
			result.name = near.name;
			result.labState = near.labState;

			result.boardRoll = a.boardRoll * u + b.boardRoll * t;
			result.boardPitch = a.boardPitch * u + b.boardPitch * t;
			result.boardYaw = a.boardYaw * u + b.boardYaw * t;
			result.boardLift = a.boardLift * u + b.boardLift * t;
			result.flexNose = a.flexNose * u + b.flexNose * t;
			result.flexTail = a.flexTail * u + b.flexTail * t;
			result.pelvisHeight = a.pelvisHeight * u + b.pelvisHeight * t;
			result.pelvisShiftToe = a.pelvisShiftToe * u + b.pelvisShiftToe * t;
			result.pelvisShiftNose = a.pelvisShiftNose * u + b.pelvisShiftNose * t;
			result.pelvisOpen = a.pelvisOpen * u + b.pelvisOpen * t;
			result.pelvisPitch = a.pelvisPitch * u + b.pelvisPitch * t;
			result.pelvisRoll = a.pelvisRoll * u + b.pelvisRoll * t;
			result.chestTwist = a.chestTwist * u + b.chestTwist * t;
			result.chestPitch = a.chestPitch * u + b.chestPitch * t;
			result.chestRoll = a.chestRoll * u + b.chestRoll * t;
			result.headYaw = a.headYaw * u + b.headYaw * t;
			result.headPitch = a.headPitch * u + b.headPitch * t;
			result.gazeWeight = a.gazeWeight * u + b.gazeWeight * t;
			result.kneeSpreadFront = a.kneeSpreadFront * u + b.kneeSpreadFront * t;
			result.kneeSpreadRear = a.kneeSpreadRear * u + b.kneeSpreadRear * t;

			// Arm goals are created so LerpArm has a target; if either source arm is null, the
			// result keeps what the target held, a fresh default here.
			if (result.frontArm == null)
			{
				result.frontArm = new ArmGoal();
			}
			if (result.rearArm == null)
			{
				result.rearArm = new ArmGoal();
			}
			LerpArm(a.frontArm, b.frontArm, t, result.frontArm);
			LerpArm(a.rearArm, b.rearArm, t, result.rearArm);
		}

		/// <summary>
		///	Allocating convenience overload of <c>Lerp</c>.
		/// </summary>
		public static RiderPose Lerp(RiderPose a, RiderPose b, float t)
		{
			RiderPose result = new RiderPose();
			PoseMath.Lerp(a, b, t, result);
			return result;
		}

		/// <summary>
		/// Interpolate two arm goals. Leaves <c>r</c> untouched when either is missing.
		/// </summary>
		public static void LerpArm(ArmGoal a, ArmGoal b, float t, ArmGoal r)
		{
			if (a == null || b == null)
			{
				return;
			}

			float u = 1.0f - t;
			ArmGoal near = t < 0.5f ? a : b;
			r.space = near.space;
			r.locator = near.locator;
			r.orient = near.orient;
			r.position = a.position * u + b.position * t;
			r.elbowSwivel = a.elbowSwivel * u + b.elbowSwivel * t;
			r.follow = a.follow * u + b.follow * t;
			r.handEuler = a.handEuler * u + b.handEuler * t;
			r.fingerCurl = a.fingerCurl * u + b.fingerCurl * t;
		}
		
		/// <summary>
		///	Clears every body channel.
		///	</summary>
		public static void ClearBody(RiderPose p)
		{
			// Name, state label and arms are left as they are.
			p.boardRoll = p.boardPitch = p.boardYaw = p.boardLift = p.flexNose = p.flexTail = 0.0f;
			p.pelvisHeight = p.pelvisShiftToe = p.pelvisShiftNose = p.pelvisOpen = p.pelvisPitch = p.pelvisRoll = 0.0f;
			p.chestTwist = p.chestPitch = p.chestRoll = 0.0f;
			p.headYaw = p.headPitch = p.gazeWeight = 0.0f;
			p.kneeSpreadFront = p.kneeSpreadRear = 0.0f;
		}

		/// <summary>
		/// Adds p scaled by w into acc. Weights are not normalized here, so clear acc first and
		/// keep the weights summing to 1 for an average. Arms are not summed.
		/// </summary>
		public static void AddBody(RiderPose acc, RiderPose p, float w)
		{
			acc.boardRoll += p.boardRoll * w;
			acc.boardPitch += p.boardPitch * w;
			acc.boardYaw += p.boardYaw * w;
			acc.boardLift += p.boardLift * w;
			acc.flexNose += p.flexNose * w;
			acc.flexTail += p.flexTail * w;
			acc.pelvisHeight += p.pelvisHeight * w;
			acc.pelvisShiftToe += p.pelvisShiftToe * w;
			acc.pelvisShiftNose += p.pelvisShiftNose * w;
			acc.pelvisOpen += p.pelvisOpen * w;
			acc.pelvisPitch += p.pelvisPitch * w;
			acc.pelvisRoll += p.pelvisRoll * w;
			acc.chestTwist += p.chestTwist * w;
			acc.chestPitch += p.chestPitch * w;
			acc.chestRoll += p.chestRoll * w;
			acc.headYaw += p.headYaw * w;
			acc.headPitch += p.headPitch * w;
			acc.gazeWeight += p.gazeWeight * w;
			acc.kneeSpreadFront += p.kneeSpreadFront * w;
			acc.kneeSpreadRear += p.kneeSpreadRear * w;
		}
		
		public static void ClearWeights(float[] w)
		{
			for (int s = 0; s < w.Length; s++)
			{
				w[s] = 0.0f;
			}
		}

		/// <summary>
		///	Blends <c>slot</c> in with weight <c>t</c>: every weight is scaled by
		///	1 - t and the slot gains t. t is clamped to 1; a non-positive t or an
		///	out-of-range slot changes nothing.
		///	</summary>
		public static void LerpWeights(float[] w, int slot, float t)
		{
			// The negated test also rejects a NaN t.
			if (slot < 0 || slot >= w.Length || !(t > 0.0f))
			{
				return;
			}

			if (t > 1.0f)
			{
				t = 1.0f;
			}

			// A total S becomes S(1 - t) + t, so weights summing to 1 still do. Example: [1, 0],
			// slot 1, t = 0.25 gives [0.75, 0.25].
			float u = 1.0f - t;
			for (int s = 0; s < w.Length; s++)
			{
				w[s] *= u;
			}
			w[slot] += t;
		}
		
		public static void AddWeights(float[] acc, float[] w, float s)
		{
			// Only the overlapping prefix is added; extra entries in the longer array are ignored.
			int n = Mathf.Min(acc.Length, w.Length);
			for (int i = 0; i < n; i++)
			{
				acc[i] += w[i] * s;
			}
		}

		/// <summary>
		///	Maps a Regular-authored vector into the physical body frame.
		/// </summary>
		public static Vector3 StanceToBody(Vector3 v, float toeSign)
		{
			// Swaps x and z. For Regular, (1,0,0) becomes (0,0,1) and (0,0,1) becomes (-1,0,0);
			// Goofy flips the new x, so (0,0,1) becomes (1,0,0).
			return new Vector3(-toeSign * v.z, v.y, v.x);
		}

		/// <summary>
		///	Maps a Regular-authored board-local vector into physical board-local
		///	coordinates by signing its x with the toe sign.
		/// </summary>
		public static Vector3 StanceToBoard(Vector3 v, float toeSign)
		{
			return new Vector3(v.x * toeSign, v.y, v.z);
		}

		/// <summary>
		///	A bone's rest-to-posed rotation: the rotation that carries the rest
		///	frame onto the posed frame.
		/// </summary>
		public static Quaternion RestToPosed(Quaternion posedFrame, Quaternion restFrame)
		{
			return posedFrame * Quaternion.Inverse(restFrame);
		}

		/// <summary>
		///	A bone's output rotation once composed with its rest frame.
		///	Inverse of <see cref="RestToPosed"/>.
		/// </summary>
		public static Quaternion Posed(Quaternion g, Quaternion restRot)
		{
			// Posed(RestToPosed(p, r), r) gives p back.
			return g * restRot;
		}

		/// <summary>
		///	The rider's base frame: its heading projected into the contact plane,
		///	up along the normal. When the heading lies along the normal, the
		///	fallback's forward is projected instead.
		/// </summary>
		public static Quaternion BaseFrame(
			Vector3 heading,
			Vector3 normal,
			Quaternion fallback)
		{
			Vector3 n = RigMath.SafeNormalize(normal, fallback * Vector3.up);
			Vector3 f = heading - n * Vector3.Dot(heading, n);
			// The negated test also takes the fallback for a NaN projection. If the fallback's
			// forward also lies along the normal, the result is left to SafeLookRotation's
			// fallback.
			if (!(f.sqrMagnitude > 1e-8f))
			{
				Vector3 w = fallback * Vector3.forward;
				f = w - n * Vector3.Dot(w, n);
			}
			return RigMath.SafeLookRotation(f, n, fallback);
		}

		/// <summary>
		///	The frame rolled by the balance lean: fRot rotated by -phi degrees
		///	about its forward.
		/// </summary>
		public static Quaternion BalanceFrame(Quaternion fRot, float phi)
		{
			return fRot * Quaternion.AngleAxis(-phi, Vector3.forward);
		}

		/// <summary>
		///	Board orientation in the rider's frame: yawed about up, then pitched
		///	about right and rolled about forward, both with negated angles.
		/// </summary>
		public static Quaternion BoardRotation(
			Quaternion fRot,
			float yaw, float pitch, float roll)
		{
			return fRot
				* Quaternion.AngleAxis(yaw, Vector3.up)
				* Quaternion.AngleAxis(-pitch, Vector3.right)
				* Quaternion.AngleAxis(-roll, Vector3.forward);
		}

		/// <summary>
		///	World-space board-center offset that keeps both rail endpoints resting
		///	on the support plane as the board pitches and rolls around its posed
		/// center.
		/// </summary>
		public static Vector3 BoardContactOffset(
			Quaternion fRot,
			float yaw, float pitch, float roll,
			float halfWidth, float contactHalfLength)
		{
			// In Unity, positive roll here lowers the +x rail and positive pitch lowers the tail,
			// so the corner picked is the one the tilt drops. The offset moves the center so that
			// corner returns to its untilted place; zero pitch and roll give zero offset.
			Vector3 lateral = new Vector3(
				roll >= 0.0f ? halfWidth : -halfWidth, 0.0f,
				pitch >= 0.0f ? -contactHalfLength : contactHalfLength);
			Quaternion tilt =
				Quaternion.AngleAxis(-pitch, Vector3.right)
				* Quaternion.AngleAxis(-roll, Vector3.forward);
			return fRot * Quaternion.AngleAxis(yaw, Vector3.up) * (lateral - tilt * lateral);
		}
		
		// The hips midpoint: the origin plus the pelvis offset in the rider
		// frame. Toe and nose shifts and the pelvis height scale with leg length;
		// the toe shift takes the toe sign.
		public static Vector3 HipsMid(
			Vector3 origin,
			Quaternion kRot,
			float shiftToe, float shiftNose,
			float pelvisHeight, float toeSign, float legLength,
			float baseHeight, float suspension)
		{
			// Only the toe shift is mirrored; base height and suspension are added unscaled.
			// Example: shiftToe 0.1, legLength 0.9, Goofy gives x = -0.09.
			Vector3 offset = new Vector3(
				shiftToe * legLength * toeSign,
				baseHeight + pelvisHeight * legLength + suspension,
				shiftNose * legLength);
			return origin + kRot * offset;
		}

		// The hips' rotation: a facing yaw of toeSign * (90 - open * travel)
		// about up, then pitch, then roll signed by the toe sign.
		public static Quaternion HipsRotation(
			Quaternion kRot, float toeSign, float travel,
			float open, float pitch, float roll)
		{
			// Example: open 0 turns the hips a full 90 degrees toward the toe side; open 0.5 with
			// travel 40 gives 70 degrees.
			return kRot
				* Quaternion.AngleAxis(
					toeSign * (90.0f - open * travel), Vector3.up)
				* Quaternion.AngleAxis(pitch, Vector3.right)
				* Quaternion.AngleAxis(roll * toeSign, Vector3.forward);
		}

		/// <summary>
		///	Chest offset: twist about up, pitch about right, and roll about
		///	forward signed by the toe sign.
		/// </summary>
		public static Quaternion ChestOffset(
			float twist, float pitch, float roll, float toeSign)
		{
			return Quaternion.AngleAxis(twist, Vector3.up)
				* Quaternion.AngleAxis(pitch, Vector3.right)
				* Quaternion.AngleAxis(roll * toeSign, Vector3.forward);
		}
		
		/// <summary>
		///	The chest's rotation: a counter-lean about the direction the rider is
		///	facing, applied on top of the hips and the chest offset.
		/// </summary>
		public static Quaternion ChestRotation(
			Vector3 fForward, float counterLeanDeg,
			Quaternion gHips, Quaternion chestOffset)
		{
			// The counter-lean multiplies on the left, so it turns about the world-space fForward
			// after hips and offset are applied, not about a local axis.
			return Quaternion.AngleAxis(
				counterLeanDeg, fForward) * gHips * chestOffset;
		}

		/// <summary>
		///	Knee pole vector: 0.7 of the foot's forward plus 0.3 of the pelvis's
		///	forward, bent outward by the knee spread (clamped to ±60 degrees).
		/// </summary>
		public static Vector3 LegPole(
			Vector3 footForward,
			Vector3 pelvisForward,
			Vector3 outward,
			float kneeSpreadDeg, Vector3 fallback)
		{
			// The clamp keeps tan bounded, at most about 1.73 at 60 degrees; 45 degrees gives bend
			// 1.
			float bend = Mathf.Tan(
				Mathf.Clamp(kneeSpreadDeg, -60.0f, 60.0f) * Mathf.Deg2Rad);
			return RigMath.SafeNormalize(
				0.7f * footForward + 0.3f * pelvisForward + bend * outward,
				fallback);
		}

		// ─── arms ────────────────────────────────────────────────────────────────

		/// <summary>
		/// Arm pole vector, rotated about the shoulder->wrist line by the arm
		/// swivel. Elbows aim down and out.
		/// </summary>
		public static Vector3 ArmPole(
			Vector3 chestForward,
			Vector3 chestUp,
			Vector3 outward,
			Vector3 shoulderToWrist,
			float swivelDeg)
		{
			Vector3 pole = RigMath.SafeNormalize(
				-0.6f * chestForward - 0.8f * chestUp + 0.3f * outward,
				-chestUp);

			// With a zero fallback, a shoulder sitting on the wrist yields a zero axis, and the
			// unswiveled pole is returned.
			Vector3 axis = RigMath.SafeNormalize(shoulderToWrist, Vector3.zero);
			if (axis == Vector3.zero || swivelDeg == 0.0f)
			{
				return pole;
			}

			return Quaternion.AngleAxis(swivelDeg, axis) * pole;
		}

		// ─── gaze ────────────────────────────────────────────────────────────────

		/// <summary>
		/// Yaw and pitch, in degrees, that turn the head toward a direction in the
		///	given frame. Both are zero for a vanishing or non-finite direction.
		/// </summary>
		public static void GazeAngles(Quaternion frame, Vector3 dir, out float yaw, out float pitch)
		{
			Vector3 local = Quaternion.Inverse(frame) * dir;
			// flat is used only after the direction passes the check below.
			float flat = Mathf.Sqrt(local.x * local.x + local.z * local.z);
			if (!(local.sqrMagnitude > 1e-10f) || !RigMath.IsFinite(local))
			{
				yaw = pitch = 0.0f;
				return;
			}
			// Straight ahead gives yaw 0 and +x gives +90. Pitch is positive downward: local (0,
			// -1, 1) gives 45, matching the positive down limit in ClampHeadPitch.
			yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
			pitch = Mathf.Atan2(-local.y, flat) * Mathf.Rad2Deg;
		}

		/// <summary>
		///	The point the rider gazes at when no focus is specified: the given
		///	distance along the travel direction from the root.
		/// </summary>
		public static Vector3 GroundGazePoint(
			Vector3 root, Vector3 travelDir, float distance)
		{
			return root + travelDir * distance;
		}

		/// <summary>
		///	Asymmetric clamp on the head pitch: [-|upLimit|, |downLimit|].
		/// </summary>
		public static float ClampHeadPitch(float pitch, float upLimit, float downLimit)
		{
			// Limit signs are ignored, so an up limit of 30 or -30 both allow looking up 30
			// degrees.
			return Mathf.Clamp(
				pitch, -Mathf.Abs(upLimit), Mathf.Abs(downLimit));
		}

		/// <summary>
		/// The head's world rotation for a gaze offset on top of the body frame.
		/// Yaw first (about up), pitch second.
		/// </summary>
		public static Quaternion GazeRotation(Quaternion frame, float yaw, float pitch)
		{
			return frame
				* Quaternion.AngleAxis(yaw, Vector3.up)
				* Quaternion.AngleAxis(pitch, Vector3.right);
		}
	}
}
