// Stand-in for Rive.ViewModelInstanceStringProperty: a string property of a view-model instance, with its value.
namespace Rive
{
    public class ViewModelInstanceStringProperty
    {
    }
}
