// Stand-in for Rive.ViewModelInstanceColorProperty: a color property of a view-model instance, with its value.
using UnityEngine;

namespace Rive
{
    public sealed class ViewModelInstanceColorProperty
    {
        public Color32 Value32 { get; set; }
        public Color Value { get => Value32; set => Value32 = value; }
    }
}
