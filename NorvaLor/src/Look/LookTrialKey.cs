using UnityEngine.InputSystem;

namespace NorvaLor.Look
{
    /// <summary>One key of the look trial: the key, its printed word, what it does, and the pass it flips (Pass only).</summary>
    public struct LookTrialKey
    {
        public Key Key;
        public string Word;
        public LookTrialAction Action;
        public string Pass;
    }
}
