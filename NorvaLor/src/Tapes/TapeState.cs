/*
 * Writes a plain-text snapshot of a run, with one key and value per line. Write creates Dir and
 * saves Dump's text as name.txt. It does nothing when Dir is unset or the run is null, and it logs
 * a warning instead of throwing when writing fails. Dump records the global time and physics
 * settings, the rider's rigidbody, and every transform, collider and MonoBehaviour under the
 * rider. It then adds the run manager with its tracker and input, and every other active
 * rigidbody. Component fields are read by reflection: Fields walks each class's declared fields,
 * and Value formats each one, recursing into lists and nested objects to a bounded depth.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace NorvaLor.Tapes
{
    // A text dump of the run's state: time, physics settings, the rider's
    // body, transforms, colliders and component fields, and the other
    // rigidbodies in the scene.
    public static class TapeState
    {
        /// <summary>
        /// Output directory; while it is null or empty, Write writes nothing.
        /// </summary>
        public static string Dir;

        public static void Write(string name, RunManager r)
        {
            if (string.IsNullOrEmpty(Dir) || r == null) { return; }
            try
            {
                Directory.CreateDirectory(Dir);
                // An existing file with the same name is replaced.
                File.WriteAllText(Path.Combine(Dir, name + ".txt"), Dump(r));
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[Tapes] state not written: " + e.Message);
            }
        }

        /// <summary>
        /// Every float in the dump goes through Tape.F; V and Q join the components with single
        /// spaces.
        /// </summary>
        private static string F(float v) { return Tape.F(v); }
        private static string V(Vector3 v) { return F(v.x) + " " + F(v.y) + " " + F(v.z); }
        private static string Q(Quaternion q) { return F(q.x) + " " + F(q.y) + " " + F(q.z) + " " + F(q.w); }

        public static string Dump(RunManager r)
        {
            var sb = new StringBuilder(32 * 1024);
            // L writes the key and value separated by a space, one entry per line.
            void L(string go, string gr) { sb.Append(go).Append(' ').Append(gr).Append('\n'); }

            L("time.fixedTime", F(Time.fixedTime));
            // The double is written with "R" in invariant culture, so it parses back to the same
            // value.
            L("time.fixedTimeAsDouble", Time.fixedTimeAsDouble.ToString("R", CultureInfo.InvariantCulture));
            L("time.fixedDeltaTime", F(Time.fixedDeltaTime));
            L("time.timeScale", F(Time.timeScale));
            L("time.inFixedTimeStep", Time.inFixedTimeStep.ToString());
            L("clock.step", TapeClock.Step.ToString(CultureInfo.InvariantCulture));

            L("physics.gravity", V(Physics.gravity));
            L("physics.contactOffset", F(Physics.defaultContactOffset));
            L("physics.solverIterations", Physics.defaultSolverIterations + " " + Physics.defaultSolverVelocityIterations);
            L("physics.sleepThreshold", F(Physics.sleepThreshold));
            L("physics.bounce", F(Physics.bounceThreshold));
            L("physics.simulationMode", Physics.simulationMode.ToString());
            L("physics.autoSync", Physics.autoSyncTransforms.ToString());

            var rider = r.rider;
            // All body lines read the Rigidbody on the rider's own object, not on its children.
            var rb = rider.GetComponent<Rigidbody>();
            L("body.position", V(rb.position));
            L("body.rotation", Q(rb.rotation));
            L("body.velocity", V(rb.linearVelocity));
            L("body.angularVelocity", V(rb.angularVelocity));
            L("body.kinematic", rb.isKinematic + " sleeping " + rb.IsSleeping() + " detect " + rb.detectCollisions + " gravity " + rb.useGravity);
            L("body.mass", F(rb.mass) + " drag " + F(rb.linearDamping) + " " + F(rb.angularDamping));
            L("body.com", V(rb.centerOfMass) + " world " + V(rb.worldCenterOfMass));
            L("body.inertia", V(rb.inertiaTensor) + " rot " + Q(rb.inertiaTensorRotation));
            L("body.constraints", rb.constraints + " interp " + rb.interpolation + " cd " + rb.collisionDetectionMode + " iter " + rb.solverIterations + " " + rb.solverVelocityIterations);
            L("body.sleepThreshold", F(rb.sleepThreshold) + " maxDepen " + F(rb.maxDepenetrationVelocity) + " maxAng " + F(rb.maxAngularVelocity));

            // Inactive children are included; each line gives world position and rotation, then
            // local position, rotation and scale, then whether the object is active in the
            // hierarchy, split by " | ".
            foreach (var tr in rider.GetComponentsInChildren<Transform>(true))
            {
                string p = PathOf(tr, rider.transform);
                L("tf " + p, V(tr.position) + " | " + Q(tr.rotation) + " | " + V(tr.localPosition) + " | " + Q(tr.localRotation) + " | " + V(tr.localScale) + " | " + tr.gameObject.activeInHierarchy);
            }

            foreach (var c in rider.GetComponentsInChildren<Collider>(true))
            {
                string p = PathOf(c.transform, rider.transform);
                string shape;
                // Capsule, box and sphere colliders get their shape written; any other collider
                // gets only its type name.
                if (c is CapsuleCollider cap) { shape = V(cap.center) + " r " + F(cap.radius) + " h " + F(cap.height) + " dir " + cap.direction; }
                else if (c is BoxCollider box) { shape = V(box.center) + " size " + V(box.size); }
                else if (c is SphereCollider sp) { shape = V(sp.center) + " r " + F(sp.radius); }
                else { shape = c.GetType().Name; }
                // Bounds are in world space; a collider with no physics material writes "none".
                L("col " + p + " " + c.GetType().Name, c.enabled + " trigger " + c.isTrigger + " " + shape + " offset " + F(c.contactOffset)
                    + " mat " + (c.sharedMaterial != null ? c.sharedMaterial.name + " " + F(c.sharedMaterial.dynamicFriction) + " " + F(c.sharedMaterial.staticFriction) : "none")
                    + " bounds " + V(c.bounds.min) + " " + V(c.bounds.max));
            }

            foreach (var b in rider.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Unity reports destroyed components as null, and those are skipped.
                if (b == null) { continue; }
                string type = "f " + PathOf(b.transform, rider.transform) + " " + b.GetType().Name;
                L(type + " .enabled", b.enabled.ToString());
                // Field keys carry "f", the path and the type name, so components of the same type
                // on different objects stay apart.
                Fields(sb, type, b, b.GetType(), 0);
            }

            // The run manager, tracker and input are keyed by type name only, without a path; any
            // that is null is skipped.
            foreach (var b in new MonoBehaviour[] { r, r.tracker, r.input })
            {
                if (b == null) { continue; }
                Fields(sb, "f " + b.GetType().Name, b, b.GetType(), 0);
            }

            // Inactive objects are not requested, so only active rigidbodies appear; the rider's
            // body is left out because it was written above.
            foreach (var o in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                if (o == rb) { continue; }
                L("other " + o.name.Replace(" ", "_"), V(o.position) + " " + Q(o.rotation) + " v " + V(o.linearVelocity) + " kin " + o.isKinematic + " sleep " + o.IsSleeping());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a slash-separated path from root down to t, with root's name included. For Rider
        /// &gt; Hips &gt; Spine and t = Spine it goes "Spine", then "Hips/Spine", then
        /// "Rider/Hips/Spine", and stops at root. If root is not an ancestor, the path runs up to
        /// the top object. Spaces become underscores.
        /// </summary>
        private static string PathOf(Transform t, Transform root)
        {
            string p = t.name;
            while (t != root && t.parent != null) { t = t.parent; p = t.name + "/" + p; }
            return p.Replace(' ', '_');
        }

        private static void Fields(StringBuilder sb, string pre, object o, System.Type type, int depth)
        {
            // Nested objects stop being expanded past depth 3.
            if (o == null || depth > 3) { return; }
            // Climbs from the given type through its bases and stops before MonoBehaviour, object
            // or ValueType, so Unity's base-class fields are left out; DeclaredOnly lists each
            // field once, at the class that declares it, with derived classes first.
            for (System.Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object) && t != typeof(System.ValueType); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    object v;
                    // A field whose read throws is left out of the dump.
                    try { v = f.GetValue(o); }
                    catch (System.Exception) { continue; }
                    Value(sb, pre + "." + f.Name, v, f.FieldType, depth);
                }
            }
        }

        private static void Value(StringBuilder sb, string key, object v, System.Type t, int depth)
        {
            if (v == null) { sb.Append(key).Append(" null\n"); return; }
            switch (v)
            {
                case float f: sb.Append(key).Append(' ').Append(F(f)).Append('\n'); return;
                case double d: sb.Append(key).Append(' ').Append(d.ToString("R", CultureInfo.InvariantCulture)).Append('\n'); return;
                case Vector3 x: sb.Append(key).Append(' ').Append(V(x)).Append('\n'); return;
                case Vector2 x: sb.Append(key).Append(' ').Append(F(x.x) + " " + F(x.y)).Append('\n'); return;
                case Quaternion x: sb.Append(key).Append(' ').Append(Q(x)).Append('\n'); return;
                // Strings longer than 80 characters are cut to their first 80, and all strings are
                // quoted.
                case string s: sb.Append(key).Append(" \"").Append(s.Length > 80 ? s.Substring(0, 80) : s).Append("\"\n"); return;
                // Unity objects are written by name, so references to other components are not
                // followed; a destroyed but still referenced object passes Unity's null check as
                // null and is written as "destroyed".
                case Object o: sb.Append(key).Append(' ').Append(o != null ? o.name : "destroyed").Append('\n'); return;
                // Delegates write no line at all.
                case System.Delegate: return;
            }
            // The declared type t decides primitive or enum; these and decimals are written in
            // invariant culture.
            if (t.IsPrimitive || t.IsEnum || v is decimal) { sb.Append(key).Append(' ').Append(System.Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n'); return; }
            if (v is System.Collections.IList list)
            {
                sb.Append(key).Append(" count ").Append(list.Count).Append('\n');
                // The full count is written first, then at most the first 64 items; each item uses
                // its own runtime type, or object when it is null, one depth level deeper.
                for (int i = 0; i < list.Count && i < 64; i++) { Value(sb, key + "[" + i + "]", list[i], list[i]?.GetType() ?? typeof(object), depth + 1); }
                return;
            }
            // Other collections, such as dictionaries, give only their count.
            if (v is System.Collections.ICollection col) { sb.Append(key).Append(" count ").Append(col.Count).Append('\n'); return; }
            // Any other struct or class has its fields written under this key while depth is below
            // 3.
            if (depth < 3) { Fields(sb, key, v, v.GetType(), depth + 1); }
        }
    }
}
