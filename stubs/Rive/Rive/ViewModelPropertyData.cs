// Stand-in for Rive.ViewModelPropertyData: a view-model property's name and type.
namespace Rive
{
    public sealed class ViewModelPropertyData
    {
        public string Name { get; }
        public ViewModelDataType Type { get; }
        internal ViewModelPropertyData(string name, ViewModelDataType type) { Name = name; Type = type; }
    }
}
