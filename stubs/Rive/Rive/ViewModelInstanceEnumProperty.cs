// Stand-in for Rive.ViewModelInstanceEnumProperty: an enum property of a view-model instance, with its value and its values.
using System.Collections.Generic;

namespace Rive
{
    public sealed class ViewModelInstanceEnumProperty
    {
        readonly List<string> m_Values;
        internal ViewModelInstanceEnumProperty(List<string> values) { m_Values = values; }
        public string Value { get; set; }
        public IReadOnlyList<string> EnumValues => m_Values;
    }
}
