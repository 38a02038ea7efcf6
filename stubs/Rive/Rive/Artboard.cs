// Stand-in for Rive.Artboard: an artboard of a Rive file: its size, state machines, default view model and text runs (drawn by no one).
using System;

namespace Rive
{
    public sealed class Artboard : IDisposable
    {
        internal readonly File m_File;
        internal readonly File.ArtboardData m_Data;
        internal Artboard(File file, File.ArtboardData data) { m_File = file; m_Data = data; }

        public string Name => m_Data.name;
        public float Width => m_Data.width;
        public float Height => m_Data.height;
        public uint StateMachineCount => (uint)m_Data.stateMachines.Count;
        public string StateMachineName(uint index) => m_Data.stateMachines[(int)index];
        public ViewModel DefaultViewModel => new ViewModel(m_File, m_Data);
        public string GetTextRunValue(string runName) => m_Data.texts.TryGetValue(runName, out string v) ? v : null;
        public StateMachine StateMachine(string name = null)
        {
            if (m_Data.stateMachines.Count == 0) return null;
            string n = string.IsNullOrEmpty(name) ? m_Data.stateMachines[0] : name;
            return m_Data.stateMachines.Contains(n) ? new StateMachine(this, n) : null;
        }
        public void Dispose() { }
    }
}
