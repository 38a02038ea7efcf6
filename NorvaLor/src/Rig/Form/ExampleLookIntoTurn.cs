using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// Turns the head with φ: adds to <see cref="FormContext.headYawAdd"/>, clamped, and weighted by
    /// <see cref="FormContext.stateWeight"/>[0].
    /// </summary>
    [Preserve]
    public sealed class ExampleLookIntoTurn : FormExtension
    {
        public override string Id { get { return "X0"; } }
        public override FormStage Stages { get { return FormStage.AfterBodySmoothing; } }

        /// <summary>degrees of head yaw per unit of φ.</summary>
        public float gain = 0.30f;
        /// <summary>head never turns more than this, degrees.</summary>
        public float maxDeg = 12f;

        public override void Run(FormStage stage, FormContext ctx)
        {
            // Clamped before weighting: gain 0.3 and phi 50 give 15, clamped to 12, then a weight
            // of 0.5 adds 6 degrees.
            float yaw = Mathf.Clamp(gain * ctx.phi, -maxDeg, maxDeg);
            // Added, not assigned, so other extensions' head yaw still counts.
            ctx.headYawAdd += yaw * ctx.stateWeight[0];
        }
    }
}
