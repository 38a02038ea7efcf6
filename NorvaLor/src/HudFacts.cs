/*
 * One frame's state passed to the HUD as a struct of public fields with no logic; nothing here
 * checks a range or ties one field to another, so whatever fills it decides every value.
 */
using System.Collections.Generic;

namespace NorvaLor
{
    /// <summary>What StreetHudModel.Frame reads each frame: the run, the scorer, the rider and the
    /// pause menu, as plain values.</summary>
    public struct HudFacts
    {
        public RunMode mode;
        public int runId;
        public float runTime, parTime;
        public int banked, pending, multiplier;
        public bool comboActive;
        public float grace01;
        public bool suspended;
        /// <summary>
        /// This is a reference, so copying the struct still shares the one list with whoever filled
        /// it.
        /// </summary>
        public IReadOnlyList<string> labels;
        public string provisional;
        public int pushCharges, pushMax;
        public bool pushTooFast;
        public float pushLimit, speed;
        public bool bailed;
        public BailReason bailReason;
        public int finalScore;
        public bool madeTrain;
        public int sessionBest;
        public PauseMenu.Item menuFocus;
        public bool menuControls;
        public int menuFocusMoves;
        public bool controlsHeld, mainMenu, stationOffered;
    }
}
