namespace NorvaLor
{
    /// <summary>
    /// A label and unit for one tuning value, with an optional range
    /// (NaN where none is given).
    /// </summary>
    public struct TuningHint
    {
        public string label;
        public string unit;
        /// <summary>
        /// NaN compares false with everything, so test for it with float.IsNaN, not ==.
        /// </summary>
        public float min, max;
        /// <summary>What the value means, where the inspector shows it.</summary>
        public string what;

        public TuningHint(string label, string unit = "", float min = float.NaN, float max = float.NaN)
        {
            this.label = label;
            this.unit = unit;
            this.min = min;
            this.max = max;
        }
    }
}
