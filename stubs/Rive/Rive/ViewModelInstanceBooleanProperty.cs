// Stand-in for Rive.ViewModelInstanceBooleanProperty: a boolean property of a view-model instance, with its value.
namespace Rive
{
    public class ViewModelInstanceBooleanProperty
    {
    }
}
