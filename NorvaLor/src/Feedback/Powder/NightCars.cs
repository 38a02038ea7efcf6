/*
 * Once at start, it finds every transform named "Car" and matches its z position against fixed
 * spots. Idling cars get emissive head and tail spheres, two spot beams and an exhaust point. The
 * hazard car gets four amber spheres, each with a point light. Each frame the hazards blink
 * together. Every 0.18s one exhaust puff leaves each idling car, provided a PowderCloud exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Feedback.Powder
{
    /// Parked cars at four known spots idle at night with head and tail lamps, headlight
    /// beams and exhaust; one more car blinks its hazards. All other cars stay dark.
    public sealed class NightCars : MonoBehaviour
    {
        static readonly float[] Idling = { 97.9f, 116.5f, 157.2f, 220.2f };   // z positions of the idling cars
        const float Hazard = 139.1f;        // z position of the car with hazards
        readonly List<(Transform car, Vector3 pipe)> idle = new List<(Transform, Vector3)>();
        readonly List<(Light, Renderer)> hazards = new List<(Light, Renderer)>();
        Material amberOn, amberOff;
        PowderCloud cloud;
        float nextPuff;
        int n;

        static Material Glow(Color c, float k)
        {
            // The lamp glows by emission alone on a black base, and is kept out of global
            // illumination.
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Night car lamp" };
            m.SetColor("_BaseColor", Color.black);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * k);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            return m;
        }
        static Renderer Lamp(Transform car, Vector3 local, Material m, float size)
        {
            var q = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The sphere's collider is removed so lamp spheres never block physics or raycasts.
            UnityEngine.Object.Destroy(q.GetComponent<Collider>());
            q.name = "Night car lamp";
            q.transform.SetParent(car, false);
            q.transform.localPosition = local;
            q.transform.localScale = Vector3.one * size;
            var r = q.GetComponent<Renderer>();
            r.sharedMaterial = m;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return r;
        }

        void Start()
        {
            // The head and tail materials are made once and shared by every lamp of that kind.
            var head = Glow(new Color(1.0f, 0.93f, 0.8f), 8.0f);
            var tail = Glow(new Color(1.0f, 0.08f, 0.05f), 4.0f);
            amberOn = Glow(new Color(1.0f, 0.55f, 0.08f), 9.0f);
            amberOff = Glow(new Color(0.3f, 0.16f, 0.04f), 0.4f);
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
            {
                if (t.name != "Car") continue;
                float z = t.position.z;
                // A car matches a spot when its z lies within 1 unit, so a car at z 116.9 counts
                // as idling at 116.5.
                bool parked = Array.Exists(Idling, v => Mathf.Abs(v - z) < 1f);
                bool spare = Mathf.Abs(z - Hazard) < 1f;
                if (!parked && !spare) continue;
                // Side −1 and +1 mirror each lamp across the car's local x axis.
                for (int side = -1; side <= 1; side += 2)
                {
                    if (parked)
                    {
                        Lamp(t, new Vector3(0.62f * side, 0.72f, 2.24f), head, 0.13f);
                        Lamp(t, new Vector3(0.68f * side, 0.8f, -2.24f), tail, 0.10f);
                        var beam = new GameObject("Night headlight");
                        beam.transform.SetParent(t, false);
                        beam.transform.localPosition = new Vector3(0.62f * side, 0.72f, 2.32f);
                        beam.transform.localRotation = Quaternion.Euler(6, 0, 0);  // tipped slightly toward the road
                        var l = beam.AddComponent<Light>();
                        l.type = LightType.Spot;
                        l.color = new Color(1.0f, 0.92f, 0.78f);
                        l.intensity = 9.0f;
                        l.range = 14f;
                        l.spotAngle = 55f;
                        l.innerSpotAngle = 35f;
                        l.shadows = LightShadows.None;
                    }
                    else for (int corner = -1; corner <= 1; corner += 2)   // a hazard lamp at each corner
                    {
                        // Hazard spheres start dark; Update swaps their material to blink.
                        var q = Lamp(t, new Vector3(0.78f * side, 0.75f, 2.2f * corner), amberOff, 0.11f);
                        var hz = new GameObject("Hazard");
                        hz.transform.SetParent(t, false);
                        hz.transform.localPosition = new Vector3(0.85f * side, 0.75f, 2.3f * corner);
                        var l = hz.AddComponent<Light>();
                        l.type = LightType.Point;
                        l.color = new Color(1.0f, 0.55f, 0.1f);
                        l.intensity = 2.5f;
                        l.range = 4f;
                        l.shadows = LightShadows.None;
                        // Two sides times two corners give four entries per hazard car, hence the
                        // division by 4 in the log.
                        hazards.Add((l, q));
                    }
                }
                if (parked)
                    // Exhaust mouth at the rear, low and to one side.
                    idle.Add((t, new Vector3(0.55f, 0.3f, -2.35f)));
            }
            Debug.Log($"[Night] cars: {idle.Count} idling with lights and exhaust, {hazards.Count / 4} with hazards");
        }

        void Update()
        {
            // The blink period is 1.5s, lit for the first half; at t = 2.0 the remainder is 0.5
            // (on), at t = 2.3 it is 0.8 (off).
            bool on = Mathf.Repeat(Time.time, 1.5f) < 0.75f;
            foreach (var (l, r) in hazards)
            {
                if (l != null) l.enabled = on;
                // Swapping between the two shared materials blinks every lamp without changing
                // either material.
                if (r != null) r.sharedMaterial = on ? amberOn : amberOff;
            }
            // The cloud lookup repeats each frame until one is found.
            if (cloud == null) cloud = UnityEngine.Object.FindAnyObjectByType<PowderCloud>();
            // A single timer paces every idling car, so they all puff in the same frame.
            if (cloud == null || Time.time < nextPuff) return;
            nextPuff = Time.time + 0.18f;
            foreach (var (t, pipe) in idle)
            {
                if (t == null) continue;
                var mouth = t.TransformPoint(pipe);
                // Slow, low puffs drifting back and slightly up.
                float u = Mathf.Repeat(n++ * 0.618f, 1.0f);
                // With u = 0.236, the puff drifts back at 0.57 and rises at 0.144.
                cloud.Puff(mouth, -t.forward * (0.5f + 0.3f * u) + Vector3.up * (0.12f + 0.1f * u), 0.16f, 2.4f, 0.16f);
            }
        }
    }
}
