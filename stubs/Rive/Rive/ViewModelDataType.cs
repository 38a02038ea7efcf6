// Stand-in for Rive.ViewModelDataType: view-model property types.
namespace Rive
{
    public enum ViewModelDataType { None, String, Number, Boolean, Color, List, Enum, Trigger, ViewModel }
}
