// Stand-in for Rive.ViewModelInstance: a view-model instance: named properties with values.
namespace Rive
{
    public class ViewModelInstance
    {
    }
}
