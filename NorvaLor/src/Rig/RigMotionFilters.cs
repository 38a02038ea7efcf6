using UnityEngine;

namespace NorvaLor.Rig
{
	/// <summary>
	/// Low-pass filters used at the behavior boundary to absorb breaks in the
	/// controller input so the rider does not snap with the contact.
	///	</summary>
	public static class RigMotionFilters
	{
		/// <summary>
		/// Blend factor for a first-order low-pass step. The filter is frame-rate
		/// independent.
		/// </summary>
		public static float Alpha(float dt, float tau)
		{
			// A non-positive step holds the current value; a near-zero tau snaps to the target.
			if (dt <= 0.0f)
			{
				return 0.0f;
			}

			if (tau <= 1e-6f)
			{
				return 1.0f;
			}

			// Example: dt = tau gives 1 - e^-1, about 0.63. Two steps of dt/2 leave e^(-dt/tau) of
			// the gap, the same as one step of dt.
			return 1.0f - Mathf.Exp(-dt / tau);
		}

		public static float LowPass(float current, float target, float dt, float tau)
		{
			return current + (target - current) * Alpha(dt, tau);
		}

		public static Vector3 LowPass(Vector3 current, Vector3 target, float dt, float tau)
		{
			return current + (target - current) * Alpha(dt, tau);
		}

		/// <summary>
		///	Limits each component of a vector to [-|limit|, |limit|].
		///	</summary>
		public static Vector3 ClampComponents(Vector3 v, float limit)
		{
			limit = Mathf.Abs(limit);
			return new Vector3(
				Mathf.Clamp(v.x, -limit, limit),
				Mathf.Clamp(v.y, -limit, limit),
				Mathf.Clamp(v.z, -limit, limit));
		}

		/// <summary>
		///	Filters an acceleration: the finite difference of the two velocities
		///	is clamped, low-passed into the filtered value and clamped again. At
		///	a bridge the filtered value is held.
		/// </summary>
		public static Vector3 FilterAcceleration(
			Vector3 filtered, Vector3 previousVelocity, Vector3 velocity,
			float dt, float tau, float limit, bool bridge)
		{
			if (bridge)
			{
				return filtered;
			}
			// Clamping before the low-pass keeps a single spike out of the filter state; the
			// second clamp bounds a filtered value that arrived out of range.
			Vector3 rate = ClampComponents(Rate(previousVelocity, velocity, dt), limit);
			return ClampComponents(LowPass(filtered, rate, dt, tau), limit);
		}

		/// <summary>
		/// Whether a transition between two consecutive ride states is a break in
		/// the acceleration signal: entering or leaving a grind, leaving the air,
		/// or bailing.
		/// </summary>
		public static bool IsDiscontinuity(RideState from, RideState to)
		{
			if (from == to)
			{
				return false;
			}
			if (from == RideState.Grinding || to == RideState.Grinding)
			{
				return true;
			}
			// Entering the air is not a break; landing is.
			if (from == RideState.Airborne)
			{
				return true;
			}
			return to == RideState.Bailed;
		}

		/// <summary>
		/// Inclination of the specific-force axis about the board's forward, in
		/// degrees, clamped to ±|limit|. Zero for a vanishing force or a NaN angle.
		/// </summary>
		public static float Inclination(
			Vector3 specificForce, Vector3 right, Vector3 up, float limit)
		{
			if (specificForce.sqrMagnitude < 1e-8f)
			{
				return 0.0f;
			}

			// A force along up gives 0; a force toward right is positive.
			float degrees = Mathf.Atan2(
				Vector3.Dot(specificForce, right),
				Vector3.Dot(specificForce, up)) * Mathf.Rad2Deg;
			if (float.IsNaN(degrees))
			{
				return 0.0f;
			}
			limit = Mathf.Abs(limit);
			return Mathf.Clamp(degrees, -limit, limit);
		}

		/// <summary>
		/// Finite-difference rate of change between two samples; zero when the
		/// time step is not positive.
		/// </summary>
		public static Vector3 Rate(Vector3 previous, Vector3 current, float dt)
		{
			// Steps of 1e-6 or less, and a NaN step, give zero rather than a huge rate.
			if (!(dt > 1e-6f))
			{
				return Vector3.zero;
			}

			return (current - previous) / dt;
		}
	}
}
