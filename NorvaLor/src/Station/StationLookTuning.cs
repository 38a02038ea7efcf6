/*
 * Holds the station scene's lighting, haze, bloom and depth-of-field numbers as serializable
 * fields with built-in defaults, and builds a set for one mood by layering JSON files over them.
 * ForMood starts from a fresh instance, applies the shared look file, then the mood's own file
 * when one is named, so the later file wins field by field. A missing or unreadable file is logged
 * and leaves the values already in place.
 */
using System;
using System.IO;
using NorvaLor.Look;
using UnityEngine;

namespace NorvaLor.Station
{
    // The station's light. Keep the ambient up, so the dark is a mood and not a blindfold.
    // Hold the colour, so pink is foreground. None of it is hardcoded: every number can be
    // overwritten from the look files.
    [Serializable]
    public sealed class StationLookTuning
    {
        /// <summary>
        /// Has no initializer, so it stays 0 unless a look file sets it.
        /// </summary>
        public float stationSunKeep;
        /// <summary>
        /// Each colour is split into separate R, G and B floats, so a look file can change one
        /// channel alone.
        /// </summary>
        public float stationAmbientSkyR = 0.10f;
        public float stationAmbientSkyG = 0.11f;
        public float stationAmbientSkyB = 0.15f;
        public float stationAmbientEquatorR = 0.2f;
        public float stationAmbientEquatorG = 0.19f;
        public float stationAmbientEquatorB = 0.2f;
        public float stationAmbientGroundR = 0.16f;
        public float stationAmbientGroundG = 0.14f;
        public float stationAmbientGroundB = 0.12f;
        public float stationAmbientIntensity = 1.0f;
        public float stationReflection = 0.15f;
        public float stationTubeKelvin = 4300f;
        public float stationTubeIntensity = 3.2f;
        public float stationTubeRange = 6.5f;
        public float stationTubeGlow = 1.4f;
        public float stationSignLight = 0.55f;
        public float stationSignRange = 2.4f;
        public float stationGlowStrength = 0.6f;
        public float stationGlowDrift = 24f;
        public float stationLedGlow = 2.4f;
        public float stationRiderLamp = 4.0f;
        public float stationBoothIntensity = 32f;
        public float stationBoothRange = 7f;
        public float stationBoothPulse = 0.75f;
        public float stationBoothDecay = 0.6f;
        // How far the driver turns to greet a lift, in degrees.
        public float stationNod = 5f;
        public float stationHeadlight = 40f;
        public float stationCarLight = 5f;
        public float stationCarGlow = 0.6f;
        public float stationKeyR = 0.92f;
        public float stationKeyG = 0.94f;
        public float stationKeyB = 1.0f;
        public float stationKeyIntensity = 2.2f;
        public float stationKeyPitch = 30f;
        public float stationKeyYaw = 30f;
        public float stationRimR = 1.0f;
        public float stationRimG = 0.45f;
        public float stationRimB = 0.75f;
        public float stationRimIntensity = 1.6f;
        public float stationRimPitch = 15f;
        public float stationRimYaw = -30f;
        public float stationHazeDensity = 0.035f;
        public float stationHazeR = 0.09f;
        public float stationHazeG = 0.08f;
        public float stationHazeB = 0.11f;
        public float stationExposure = 0.2f;
        public float stationBloomIntensity = 1.1f;
        public float stationBloomThreshold = 1f;
        public float stationDofStart = 2.5f;
        public float stationDofEnd = 9f;

        // look.json, and after it, one mood's file on top.
        public static StationLookTuning ForMood(LookMood mood, string streamingAssets)
        {
            StationLookTuning t = new StationLookTuning();
            // The shared file goes first so the mood file can override it; a field that neither
            // file names keeps its initializer value.
            Overwrite(t, Path.Combine(streamingAssets, "Look", "look.json"));
            // MoodFile can return null for a mood, and then only the shared file applies.
            string name = StreetLookConfig.MoodFile(mood);
            if (name != null) Overwrite(t, Path.Combine(streamingAssets, "Look", name));
            return t;
        }

        private static void Overwrite(StationLookTuning t, string path)
        {
            // Read and parse errors are caught and logged here, so a bad file never stops ForMood
            // from returning an instance.
            try
            {
                // FromJsonOverwrite changes only the keys present in the text: a file holding just
                // {"stationExposure":0.4} sets exposure and leaves every other field as it was.
                if (File.Exists(path)) JsonUtility.FromJsonOverwrite(File.ReadAllText(path), t);
                else Debug.LogWarning("[Station] " + path + ": no such file, the station's light keeps its defaults");
            }
            catch (Exception x) { Debug.LogError("[Station] " + path + " not read: " + x.Message); }
        }
    }
}
