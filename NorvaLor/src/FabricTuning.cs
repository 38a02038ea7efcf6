/*
 * Holds the garment spring numbers that a tuning panel edits, along with two reference sets. The
 * measured set is read with no override file, and the lively set is read from lively.json when
 * that file loads. FromGame records the GarmentPresets override that was active at start, reads
 * all three sets and copies the start set into the editable fields. OnChanged and Apply turn the
 * current numbers into a preset file through ToPresetFile, install it as the override and make
 * each spring chain reapply presets. RestoreStart puts the starting override back. Read and
 * ToPresetFile share the static override in GarmentPresets, which Read swaps and then restores.
 */
using System;
using System.IO;

using NorvaLor.Rig;

using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The cloth side - hem, anorak, sleeves, gathers - editable beside the ride.
    /// Its own class, so SceneTuning stays ride and camera.
    /// </summary>
    public class FabricTuning
    {
        /// <summary>
        /// When OnChanged sees the "tuning" path, this choice decides whether the lively or the
        /// measured set overwrites the ten numbers below.
        /// </summary>
        public GarmentTuningChoice tuning;
        /// <summary>
        /// Read takes each number from one representative chain, and ToPresetFile writes them back
        /// as rows. liftTravel comes from TravelScalePos and goes out as travelScale.
        /// </summary>
        public float liftStiffness;
        public float liftTravel;
        public float panelStiffness;
        public float panelSuction;
        public float panelGust;
        public float bellStiffness;
        public float bellDrag;
        public float bellGust;
        public float bellAir;
        /// <summary>
        /// Read takes this from GatherL only, but ToPresetFile writes it to both the GatherL and
        /// GatherR rows.
        /// </summary>
        public float gatherAir;

        /// <summary>
        /// The path is relative to the streaming assets folder given to FromGame. Its file name,
        /// lively.json, is also what FromGame compares to pick the starting choice.
        /// </summary>
        public const String LivelyFile = "Rig/Garment/lively.json";

        /// <summary>
        /// The override active when FromGame ran. It may be null, and then the game started on the
        /// measured numbers.
        /// </summary>
        NorvaLor.Rig.GarmentPresetFile startFile;
        NorvaLor.Rig.GarmentPresetFile livelyFile;
        String startPath;
        String livelyPath;
        /// <summary>
        /// The ten numbers read with no override. livelyValues falls back to this same object when
        /// lively.json could not be read.
        /// </summary>
        FabricTuning measuredValues;
        FabricTuning livelyValues;

        public static FabricTuning FromGame(String streamingAssets)
        {
            FabricTuning t;

            t = new FabricTuning();
            // These are captured before any Read. Read restores the override when it finishes, so
            // these stay the ones the game started with.
            t.startFile = NorvaLor.Rig.GarmentPresets.Override;
            t.startPath = NorvaLor.Rig.GarmentPresets.OverridePath;
            t.livelyPath = Path.Combine(streamingAssets, LivelyFile);

            // If lively.json is missing or cannot be parsed, only a warning is logged. livelyFile
            // then stays null and choosing Lively yields the measured numbers.
            try
            {
                t.livelyFile = NorvaLor.Rig.GarmentPresets.Load(t.livelyPath);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Tuning] " + LivelyFile + " not read: " + e.Message);
            }

            // Read(null) reads through no override file, which gives the measured set.
            t.measuredValues = Read(null);
            t.livelyValues = t.livelyFile != null ? Read(t.livelyFile) : t.measuredValues;

            // The editable fields start at the start file's numbers. With a null start file this
            // reads the same as the measured set.
            t.CopyNumbers(Read(t.startFile));

            // The start counts as Lively only when it came from lively.json
            t.tuning = t.startFile != null && Path.GetFileName(t.startPath) == "lively.json"
                ? GarmentTuningChoice.Lively
                : GarmentTuningChoice.Measured;

            return t;
        }

        // Reads the numbers through the given file, then puts the override back
        public static FabricTuning Read(NorvaLor.Rig.GarmentPresetFile f)
        {
            NorvaLor.Rig.GarmentPresetFile e;
            String p;

            // The current override is saved so the finally block can reinstate it. The same path p
            // goes with both the temporary and the restored file, so only the file changes.
            e = NorvaLor.Rig.GarmentPresets.Override;
            p = NorvaLor.Rig.GarmentPresets.OverridePath;
            NorvaLor.Rig.GarmentPresets.SetOverride(f, p);

            try
            {
                NorvaLor.Rig.GarmentPreset l;
                NorvaLor.Rig.GarmentPreset a;
                NorvaLor.Rig.GarmentPreset sl;
                NorvaLor.Rig.GarmentPreset sg;

                // One chain stands for each group: Lift for the hem, ShellB for the anorak, ThighL
                // for sleeves and legs, and GatherL for the gathers.
                l = NorvaLor.Rig.GarmentPresets.For(GarmentKind.Lift, "Lift");
                a = NorvaLor.Rig.GarmentPresets.For(GarmentKind.Panel, "ShellB");
                sl = NorvaLor.Rig.GarmentPresets.For(GarmentKind.Bell, "ThighL");
                sg = NorvaLor.Rig.GarmentPresets.For(GarmentKind.Bell, "GatherL");

                return new FabricTuning
                {
                    liftStiffness = l.stiffness,
                    liftTravel = l.TravelScalePos,
                    panelStiffness = a.stiffness,
                    panelSuction = a.suction,
                    panelGust = a.gust,
                    bellStiffness = sl.stiffness,
                    bellDrag = sl.drag,
                    bellGust = sl.gust,
                    bellAir = sl.airScale,
                    gatherAir = sg.airScale,
                };
            }
            finally
            {
                // This runs even if For throws, so a failed read never leaves the temporary file
                // installed.
                NorvaLor.Rig.GarmentPresets.SetOverride(e, p);
            }
        }

        /// <summary>
        /// Only the ten numbers are copied. The tuning choice and the file and path references stay
        /// as they were.
        /// </summary>
        void CopyNumbers(FabricTuning o)
        {
            liftStiffness = o.liftStiffness;
            liftTravel = o.liftTravel;
            panelStiffness = o.panelStiffness;
            panelSuction = o.panelSuction;
            panelGust = o.panelGust;
            bellStiffness = o.bellStiffness;
            bellDrag = o.bellDrag;
            bellGust = o.bellGust;
            bellAir = o.bellAir;
            gatherAir = o.gatherAir;
        }

        bool SameNumbers(FabricTuning o)
        {
            // The comparison goes through Same, so 0 and -0 count as different, while two NaNs
            // with identical bits count as equal.
            return Same(liftStiffness, o.liftStiffness)
                && Same(liftTravel, o.liftTravel)
                && Same(panelStiffness, o.panelStiffness)
                && Same(panelSuction, o.panelSuction)
                && Same(panelGust, o.panelGust)
                && Same(bellStiffness, o.bellStiffness)
                && Same(bellDrag, o.bellDrag)
                && Same(bellGust, o.bellGust)
                && Same(bellAir, o.bellAir)
                && Same(gatherAir, o.gatherAir);
        }

        // Bit for bit: the same slider value is the same float
        static Boolean Same(Single a, Single b) =>
            BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);

        public void OnChanged(TuningField f, NorvaLor.Rig.SpringChains[] chains)
        {
            // Choosing Measured or Lively is choosing a file - its numbers, not
            // the ones it was left on
            if (f != null && f.Path == "tuning")
            {
                // An f of null skips this step and only applies the current numbers.
                this.CopyNumbers(this.tuning == GarmentTuningChoice.Lively ? this.livelyValues : this.measuredValues);
            }

            this.Apply(chains);
        }

        // The numbers as a file, or null for the measured set
        public NorvaLor.Rig.GarmentPresetFile ToPresetFile(out String path)
        {
            FabricTuning o;

            // Matches are tried in order: the start file, then the measured set, then the lively
            // set. If the game started on lively.json, the first check already returns startFile
            // and startPath.
            o = Read(this.startFile);

            // Back to what was started with
            if (this.SameNumbers(o))
            {
                path = this.startPath;

                return this.startFile;
            }

            // Back to the measured numbers: no override
            if (this.SameNumbers(this.measuredValues))
            {
                // An empty path together with a null file removes any override, so the measured
                // numbers apply.
                path = "";

                return null;
            }

            if (this.livelyFile != null && this.SameNumbers(this.livelyValues))
            {
                path = this.livelyPath;

                return this.livelyFile;
            }

            // This is a label rather than a file path, because the returned file is built in
            // memory.
            path = "tuning panel";

            // A new file from the panel's numbers, keeping the start's hood block
            // when there is one
            NorvaLor.Rig.GarmentPresetFile f;

            // The new file carries only the hood block, copied from the start file, and the five
            // rows below.
            f = new NorvaLor.Rig.GarmentPresetFile();

            if (this.startFile != null)
            {
                f.hoodStiffness = this.startFile.hoodStiffness;
                f.hoodDrag = this.startFile.hoodDrag;
                f.hoodGravity = this.startFile.hoodGravity;
                f.hoodHoldFrame = this.startFile.hoodHoldFrame;
            }

            // The lift, panel and bell rows name only a kind. The two gather rows name their
            // chains and set only airScale.
            f.presets.Add(new NorvaLor.Rig.GarmentPresetRow { kind = "lift", stiffness = this.liftStiffness, travelScale = this.liftTravel });
            f.presets.Add(new NorvaLor.Rig.GarmentPresetRow { kind = "panel", stiffness = this.panelStiffness, suction = this.panelSuction, gust = this.panelGust });
            f.presets.Add(new NorvaLor.Rig.GarmentPresetRow { kind = "bell", stiffness = this.bellStiffness, drag = this.bellDrag, gust = this.bellGust, airScale = this.bellAir });
            f.presets.Add(new NorvaLor.Rig.GarmentPresetRow { kind = "bell", chain = "GatherL", airScale = this.gatherAir });
            f.presets.Add(new NorvaLor.Rig.GarmentPresetRow { kind = "bell", chain = "GatherR", airScale = this.gatherAir });

            return f;
        }

        public void Apply(NorvaLor.Rig.SpringChains[] chains)
        {
            String p;

            // The preset file is rebuilt from the fields on every call. With chains null, only the
            // override is installed.
            NorvaLor.Rig.GarmentPresets.SetOverride(this.ToPresetFile(out p), p);

            if (chains == null)
            {
                return;
            }

            // Null entries in chains are skipped. Every other chain reapplies presets from the
            // override set just above.
            for (Int32 i = 0; i < chains.Length; ++i)
            {
                if (chains[i] != null)
                {
                    chains[i].ReapplyGarmentPresets();
                }
            }
        }

        public void RestoreStart(NorvaLor.Rig.SpringChains[] chains)
        {
            // This reinstates the start override directly, without touching the panel's numbers,
            // which keep whatever values they were left on.
            NorvaLor.Rig.GarmentPresets.SetOverride(this.startFile, this.startPath);

            if (chains == null)
            {
                return;
            }

            for (Int32 i = 0; i < chains.Length; ++i)
            {
                if (chains[i] != null)
                {
                    chains[i].ReapplyGarmentPresets();
                }
            }
        }

    }
}
