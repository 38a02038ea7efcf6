// Stand-in for Rive.ViewModelInstanceNumberProperty: a number property of a view-model instance, with its value.
namespace Rive
{
    public class ViewModelInstanceNumberProperty
    {
    }
}
