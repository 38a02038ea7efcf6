// Stand-in for Rive.ViewModelPropertyData: a view-model property's name and type.
namespace Rive
{
    public class ViewModelPropertyData
    {
    }
}
