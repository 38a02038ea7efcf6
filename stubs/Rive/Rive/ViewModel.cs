// Stand-in for Rive.ViewModel: a view model of a Rive file: its properties (one instance, the default).
using System.Collections.Generic;

namespace Rive
{
    public sealed class ViewModel
    {
        readonly File.ArtboardData m_Data;
        internal ViewModel(File file, File.ArtboardData data) { m_Data = data; }

        public string Name => m_Data.viewModel ?? m_Data.name;
        public IReadOnlyList<ViewModelPropertyData> Properties
        {
            get { var list = new List<ViewModelPropertyData>(); foreach (var p in m_Data.properties) list.Add(new ViewModelPropertyData(p.name, p.type)); return list; }
        }
        public IReadOnlyList<string> InstanceNames => new[] { "Default" };
    }
}
