// Stand-in for Rive.ViewModelInstanceTriggerProperty: a trigger property of a view-model instance, with its value.
namespace Rive
{
    public class ViewModelInstanceTriggerProperty
    {
    }
}
