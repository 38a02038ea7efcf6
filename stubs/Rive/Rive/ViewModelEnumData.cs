// Stand-in for Rive.ViewModelEnumData: a view-model enum and its values.
using System.Collections.Generic;

namespace Rive
{
    public sealed class ViewModelEnumData
    {
        public string Name { get; }
        public IReadOnlyList<string> Values { get; }
        internal ViewModelEnumData(string name, string[] values) { Name = name; Values = values; }
    }
}
