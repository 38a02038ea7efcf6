// Stand-in for Rive.ViewModelInstanceEnumProperty: a enum property of a view-model instance, with its value.
namespace Rive
{
    public class ViewModelInstanceEnumProperty
    {
    }
}
