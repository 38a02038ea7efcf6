// Stand-in for Rive.Components.WidgetStatus: the load state of a widget.
namespace Rive.Components
{
    public enum WidgetStatus { Uninitialized, Loading, Loaded, Error }
}
