using UnityEngine;

namespace NorvaLor.Rig
{
	/// <summary>
	/// How the rider's stance enters the behavior code.
	///
	///	Board-local +X is the toe rail. A Regular rider's front foot is on the toe
	///	rail; a Goofy rider is the mirror of that across the board's x axis.
	/// </summary>
	public static class StanceMap
	{
		/// <summary>
		/// Toe side of the rider's frame in board space: +1 for every stance
		/// except Goofy, -1 for Goofy.
		/// </summary>
		public static float ToeSign(Stance s)
		{
			// Regular and every other stance share the +1 side; only Goofy flips.
			return (s == Stance.Goofy) ? -1.0f : 1.0f;
		}

		/// <summary>
		/// Is the rider's front foot on the toe (+x) rail? Yes for every stance
		/// except Goofy.
		/// </summary>
		public static bool FrontIsLeft(Stance s)
		{
			return s != Stance.Goofy;
		}

		/// <summary>
		///	Is a pair member on the toe (+x) rail? <c>front</c> says which member.
		/// </summary>
		public static bool IsLeft(Stance s, bool front)
		{
			return front == FrontIsLeft(s);
		}

		/// <summary>
		///	For a Goofy rider, fetches the complementary locator by swapping
		///	"Toe" and "Heel" in its name. Other stances use the name as given.
		/// </summary>
		public static string Locator(string name, Stance s)
		{
			if (s != Stance.Goofy || string.IsNullOrEmpty(name))
			{
				return name;
			}

			// Matching is ordinal and case-sensitive. When a name holds both words, only its "Toe"
			// occurrences are swapped.
			if (name.IndexOf("Toe", System.StringComparison.Ordinal) >= 0)
			{
				return name.Replace("Toe", "Heel");
			}

			if (name.IndexOf("Heel", System.StringComparison.Ordinal) >= 0)
			{
				return name.Replace("Heel", "Toe");
			}

			return name;
		}

		/// <summary>
		///	Converts a locator transform into the physical frame used by solves.
		///	For a Goofy rider the locator's position and its forward and up axes
		///	are mirrored across the board's x axis; other stances pass through.
		/// </summary>
		public static void BindingFrame(
			Stance s,
			Vector3 locatorPos,
			Quaternion locatorRot,
			Vector3 boardPos,
			Quaternion boardRot,
			out Vector3 pos,
			out Quaternion rot)
		{
			if (s != Stance.Goofy)
			{
				pos = locatorPos;
				rot = locatorRot;
				return;
			}

			// Mirroring is done in board-local space, so it is taken across the board wherever the
			// board sits in the world.
			Quaternion inverseBoardRot = Quaternion.Inverse(boardRot);
			Vector3 y = inverseBoardRot * (locatorPos - boardPos);
			Vector3 forward = inverseBoardRot * (locatorRot * Vector3.forward);
			Vector3 up = inverseBoardRot * (locatorRot * Vector3.up);
			y.x = -y.x;
			forward.x = -forward.x;
			up.x = -up.x;

			pos = boardPos + boardRot * y;
			// A quaternion cannot hold a reflection, so the two mirrored axes are rebuilt into a
			// rotation; the side axis follows from them.
			rot = boardRot * RigMath.SafeLookRotation(forward, up);
		}
	}
}
