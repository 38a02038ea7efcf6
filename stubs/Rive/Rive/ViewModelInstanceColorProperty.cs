// Stand-in for Rive.ViewModelInstanceColorProperty: a color property of a view-model instance, with its value.
namespace Rive
{
    public class ViewModelInstanceColorProperty
    {
    }
}
