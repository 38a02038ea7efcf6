/*
 * Course geometry records: the course's bounds, a start point, the finish zone, checkpoints and
 * colliders. Each stores whole millimetres and thousandths of a degree as ints, writes them as
 * JSON longs, reads them back through a FieldReader that is finished once its last field is read,
 * and checks itself into a shared Problems list under a field path the caller passes in. The
 * Validate methods add problems instead of throwing, so one pass can gather every bad field before
 * FromJson-style callers throw on the first. ColliderDef alone also defines an ordering.
 */
using System;

namespace NorvaLor.Contracts
{
    public sealed class CourseBounds
    {
        public int ZMinMm;     // from the city end, along the road away from it
        public int ZMaxMm;
        public int HalfWidthMm;
        public int FloorYMm;

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("zMinMm", (long)ZMinMm).Set("zMaxMm", (long)ZMaxMm)
                .Set("halfWidthMm", (long)HalfWidthMm).Set("floorYMm", (long)FloorYMm);
        }
        public static CourseBounds Read(FieldReader r)
        {
            var b = new CourseBounds
            {
                ZMinMm = r.Int("zMinMm"), ZMaxMm = r.Int("zMaxMm"),
                HalfWidthMm = r.Int("halfWidthMm"), FloorYMm = r.Int("floorYMm")
            };
            r.Finish();
            return b;
        }
        /// <summary>
        /// f is the caller's path to this object: with f = "bounds" a bad maximum is reported under
        /// "bounds.zMaxMm", so nested records name their own fields without knowing where they sit.
        /// </summary>
        public void Validate(Problems p, string f)
        {
            Check.Range(p, f + ".zMinMm", ZMinMm, -100000000, 100000000, "mm");
            Check.Range(p, f + ".zMaxMm", ZMaxMm, -100000000, 100000000, "mm");
            // Equal ends are rejected too: zMinMm = zMaxMm = 500 adds a problem. This check runs
            // after both range checks, so a maximum of -200000000 against a minimum of 0 is
            // reported twice.
            if (ZMaxMm <= ZMinMm) p.Add(f + ".zMaxMm", "must be greater than zMinMm");
            Check.Range(p, f + ".halfWidthMm", HalfWidthMm, 1, 100000000, "mm");
            Check.Range(p, f + ".floorYMm", FloorYMm, -100000000, 100000000, "mm");
        }
    }

    public sealed class StartPoint
    {
        public string Id = "";
        public Int3 PositionMm;
        /// <summary>
        /// The range check below accepts -360000 to 360000 inclusive, so one heading can be stored
        /// two ways, such as -90000 and 270000.
        /// </summary>
        public int YawMdeg;    // the way the board points, thousandths of a degree

        public JsonValue ToJson()
        {
            return JsonValue.NewObject().Set("id", Id).Set("positionMm", PositionMm.ToJson())
                .Set("yawMdeg", (long)YawMdeg);
        }
        public static StartPoint Read(FieldReader r)
        {
            var s = new StartPoint { Id = r.Str("id"), PositionMm = Int3.Read(r.Obj("positionMm")), YawMdeg = r.Int("yawMdeg") };
            r.Finish();
            return s;
        }
        public void Validate(Problems p, string f)
        {
            // Start, finish and checkpoint ids share the KIND.NAME feature-id form, which lets a
            // challenge's checkpoint list name any of them.
            Check.Id(p, f + ".id", Id, ContractIds.IsFeatureId, "KIND.NAME, e.g. start.main");
            Int3.Validate(p, f + ".positionMm", PositionMm, 100000000);
            Check.Range(p, f + ".yawMdeg", YawMdeg, -360000, 360000, "thousandths of a degree");
        }
    }

    public sealed class FinishZone
    {
        public string Id = "";
        public BoxMm Box;

        public JsonValue ToJson() { return JsonValue.NewObject().Set("id", Id).Set("box", Box.ToJson()); }
        public static FinishZone Read(FieldReader r)
        {
            var f = new FinishZone { Id = r.Str("id"), Box = BoxMm.Read(r.Obj("box")) };
            r.Finish();
            return f;
        }
        public void Validate(Problems p, string f)
        {
            Check.Id(p, f + ".id", Id, ContractIds.IsFeatureId, "KIND.NAME, e.g. finish.subway");
            BoxMm.Validate(p, f + ".box", Box);
        }
    }

    public sealed class CheckpointDef
    {
        public string Id = "";
        public CheckpointKind Kind;
        public BoxMm Box;

        public JsonValue ToJson() { return JsonValue.NewObject().Set("id", Id).Set("kind", Lists.CheckpointKinds.Text(Kind)).Set("box", Box.ToJson()); }
        public static CheckpointDef Read(FieldReader r)
        {
            var c = new CheckpointDef { Id = r.Str("id"), Kind = r.Enum<CheckpointKind>("kind", Lists.CheckpointKinds), Box = BoxMm.Read(r.Obj("box")) };
            r.Finish();
            return c;
        }
        public void Validate(Problems p, string f)
        {
            Check.Id(p, f + ".id", Id, ContractIds.IsFeatureId, "KIND.NAME, e.g. checkpoint.one");
            Check.Defined(p, f + ".kind", Kind, Lists.CheckpointKinds);
            BoxMm.Validate(p, f + ".box", Box);
        }
    }

    // One solid. What it is built from lives with its layer in the manifest, never repeated.
    public sealed class ColliderDef
    {
        public int Layer;
        public ColliderShape Shape;
        public bool Trigger;
        public Int3 CenterMm;
        public Int3 SizeMm;
        public Int3 RotationMdeg;

        public JsonValue ToJson()
        {
            return JsonValue.NewObject().Set("layer", (long)Layer).Set("shape", Lists.ColliderShapes.Text(Shape))
                .Set("trigger", Trigger).Set("centerMm", CenterMm.ToJson()).Set("sizeMm", SizeMm.ToJson())
                .Set("rotationMdeg", RotationMdeg.ToJson());
        }
        public static ColliderDef Read(FieldReader r)
        {
            var c = new ColliderDef { Layer = r.Int("layer"), Shape = r.Enum<ColliderShape>("shape", Lists.ColliderShapes),
                Trigger = r.Bool("trigger"), CenterMm = Int3.Read(r.Obj("centerMm")),
                SizeMm = Int3.Read(r.Obj("sizeMm")), RotationMdeg = Int3.Read(r.Obj("rotationMdeg")) };
            r.Finish();
            return c;
        }
        public void Validate(Problems p, string f)
        {
            // Only layers 9 through 12 inclusive are accepted; any other number adds a problem but
            // the collider is still read.
            Check.Range(p, f + ".layer", Layer, 9, 12, "");
            Check.Defined(p, f + ".shape", Shape, Lists.ColliderShapes);
            Int3.Validate(p, f + ".centerMm", CenterMm, 100000000);
            Int3.Validate(p, f + ".sizeMm", SizeMm, 100000000);
            Int3.Validate(p, f + ".rotationMdeg", RotationMdeg, 360000);
        }

        // By layer, then shape, trigger state, centre, size, rotation — so "added in another
        // order" is not a difference the course's hash can see.
        public static int Compare(ColliderDef a, ColliderDef b)
        {
            // Fields are compared in a fixed order and the first difference decides. Shape is
            // compared by its enum number, and a non-trigger comes before a trigger because false
            // sorts below true. For two colliders both on layer 9 and with the same shape, only
            // Trigger then separates them.
            int c = a.Layer.CompareTo(b.Layer); if (c != 0) return c;
            c = ((int)a.Shape).CompareTo((int)b.Shape); if (c != 0) return c;
            c = a.Trigger.CompareTo(b.Trigger); if (c != 0) return c;
            // Int3.Compare decides the centre, size and rotation steps, so equal vectors fall
            // through to the next field; two colliders equal in every field compare as 0.
            c = Int3.Compare(a.CenterMm, b.CenterMm); if (c != 0) return c;
            c = Int3.Compare(a.SizeMm, b.SizeMm); if (c != 0) return c;
            return Int3.Compare(a.RotationMdeg, b.RotationMdeg);
        }
    }
}
