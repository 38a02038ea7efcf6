using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>What draws the menu: the sink the binder writes to, its size in units, and its clock.</summary>
    public interface IMenuView
    {
        IMenuSink Sink { get; }
        Vector2 Units { get; }
        void Advance(float dt);
        void Close();
    }
}
