using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Collects what happened between two built frames: the rider's and the scorer's callbacks
    /// raise events with their values, and every physics tick is observed so an edge into or out
    /// of a grab, a grind or a butter that lasts less than a frame is still seen. Take hands it
    /// all to one input and starts over; while paused nothing is handed out and it waits for the
    /// first frame after.
    /// </summary>
    public sealed class RideFeedbackLatch
    {
        RideFeedbackEvents events;
        float popStrength, landingSpeed;
        LandingQuality landingQuality;
        BailReason bailReason;
        int points;
        Vector3 bonkPoint;
        bool bonkTree;
        bool observed;
        RideState lastState;
        bool lastGrab;

        public void Raise(RideFeedbackEvents e) { events |= e; }

        public void RaisePopped(float strength) { events |= RideFeedbackEvents.Popped; popStrength = Mathf.Max(popStrength, strength); }

        /// <summary>Two landings before one frame keep the harder one.</summary>
        public void RaiseLanded(float speed, LandingQuality quality)
        {
            if ((events & RideFeedbackEvents.Landed) == 0 || speed >= landingSpeed) { landingSpeed = speed; landingQuality = quality; }
            events |= RideFeedbackEvents.Landed;
        }

        public void RaiseBailed(BailReason reason) { events |= RideFeedbackEvents.Bailed; bailReason = reason; }

        /// <summary>Points of one kind add up until the frame takes them.</summary>
        public void RaisePoints(RideFeedbackEvents kind, int pts) { events |= kind; points += pts; }

        public void RaiseBonk(Vector3 point, bool tree) { events |= RideFeedbackEvents.Bonked; bonkPoint = point; bonkTree = tree; }

        /// <summary>One physics tick's state: edges against the last tick become events. A reset (or the first tick) only takes the state in.</summary>
        public void ObserveTick(RideState state, bool grab, bool reset)
        {
            if (observed && !reset)
            {
                if (grab != lastGrab) events |= grab ? RideFeedbackEvents.GrabStart : RideFeedbackEvents.GrabEnd;
                Edge(state, RideState.Grinding, RideFeedbackEvents.RailStart, RideFeedbackEvents.RailEnd);
                Edge(state, RideState.Buttering, RideFeedbackEvents.ButterStart, RideFeedbackEvents.ButterEnd);
            }
            observed = true;
            lastState = state;
            lastGrab = grab;
        }

        void Edge(RideState state, RideState kind, RideFeedbackEvents into, RideFeedbackEvents outOf)
        {
            if (state == kind && lastState != kind) events |= into;
            else if (state != kind && lastState == kind) events |= outOf;
        }

        /// <summary>Hands the latched events and their values to the input and clears them; paused frames get none.</summary>
        public void Take(bool paused, ref RideFeedbackInput input)
        {
            if (paused) return;
            input.events |= events;
            if ((events & RideFeedbackEvents.Popped) != 0) input.popStrength = popStrength;
            if ((events & RideFeedbackEvents.Landed) != 0) { input.landingSpeed = landingSpeed; input.landingQuality = landingQuality; }
            if ((events & RideFeedbackEvents.Bailed) != 0) input.bailReason = bailReason;
            if ((events & RideFeedbackEvents.Bonked) != 0) { input.bonkPoint = bonkPoint; input.bonkTree = bonkTree; }
            input.points += points;
            Forget();
        }

        /// <summary>Drops everything latched and the tick observation.</summary>
        public void Clear()
        {
            Forget();
            observed = false;
        }

        void Forget()
        {
            events = RideFeedbackEvents.None;
            popStrength = landingSpeed = 0f;
            landingQuality = default;
            bailReason = default;
            points = 0;
            bonkPoint = Vector3.zero;
            bonkTree = false;
        }
    }
}
