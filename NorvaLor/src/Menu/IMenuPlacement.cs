using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>Where a gear slot's point and its tag sit on the menu's picture, in artboard
    /// units, kept off the given blocks (MenuStage answers from its camera).</summary>
    public interface IMenuPlacement
    {
        bool PutPoint(SlotKind slot, Vector2 units, float tagW, Rect[] blocks, out float x, out float y, out float tagX, out float tagY);
    }
}
