using System;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// An integer point in millimetres.  Integers, because a float in a
    /// contract is a rounding question waiting for a receiver to answer it
    /// differently.
    /// </summary>
    public struct Int3 : IEquatable<Int3>
    {
        public int X, Y, Z;

        public Int3(int x, int y, int z) { X = x; Y = y; Z = z; }

        public JsonValue ToJson() => JsonValue.NewObject()
            .Set("x", X).Set("y", Y).Set("z", Z);

        /// <summary>
        /// Finish makes a point with an extra member, such as "w", fail.
        /// </summary>
        public static Int3 Read(FieldReader r)
        {
            var v = new Int3(r.Int("x"), r.Int("y"), r.Int("z"));
            r.Finish();
            return v;
        }

        public bool Equals(Int3 o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Int3 v && Equals(v);
        /// <summary>
        /// unchecked lets the multiplications wrap instead of throwing in a checked build. Since *
        /// binds tighter than ^, this is (X*397) ^ (Y*31) ^ Z.
        /// </summary>
        public override int GetHashCode() => unchecked(X * 397 ^ Y * 31 ^ Z);

        /// <summary>Ascending by x, then y, then z: the board's ordering.</summary>
        public static int Compare(Int3 a, Int3 b)
        {
            // CompareTo is used rather than subtraction, which could overflow for coordinates far
            // apart.
            var c = a.X.CompareTo(b.X);
            if (c != 0) return c;
            c = a.Y.CompareTo(b.Y);
            return c != 0 ? c : a.Z.CompareTo(b.Z);
        }

        /// <summary>
        /// The limit applies symmetrically: a limit of 100000000 allows -100000000 to 100000000 on
        /// each axis.
        /// </summary>
        public static void Validate(Problems p, string field, Int3 v, long limit)
        {
            Check.Range(p, field + ".x", v.X, -limit, limit);
            Check.Range(p, field + ".y", v.Y, -limit, limit);
            Check.Range(p, field + ".z", v.Z, -limit, limit);
        }
    }

    /// <summary>An axis-aligned box: its centre and its size, both in millimetres.</summary>
    public struct BoxMm
    {
        public Int3 CenterMm, SizeMm;

        public BoxMm(Int3 center, Int3 size) { CenterMm = center; SizeMm = size; }

        public JsonValue ToJson() => JsonValue.NewObject()
            .Set("center", CenterMm.ToJson()).Set("size", SizeMm.ToJson());

        public static BoxMm Read(FieldReader r)
        {
            var v = new BoxMm(Int3.Read(r.Obj("center")), Int3.Read(r.Obj("size")));
            r.Finish();
            return v;
        }

        public static void Validate(Problems p, string field, BoxMm b)
        {
            Int3.Validate(p, field + ".center", b.CenterMm, 100000000L);
            Int3.Validate(p, field + ".size", b.SizeMm, 100000000L);
            // The range check above still allows negatives down to the limit, but a size must be
            // zero or more. A zero size passes.
            if (b.SizeMm.X < 0) p.Add(field + ".size.x", "must not be negative");
            if (b.SizeMm.Y < 0) p.Add(field + ".size.y", "must not be negative");
            if (b.SizeMm.Z < 0) p.Add(field + ".size.z", "must not be negative");
        }
    }
}
