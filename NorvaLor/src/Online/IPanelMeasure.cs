using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// Text measure for panel layout at a pixel size: Measure gives the ink width, the height above
    /// the baseline and the depth below it; Cap gives the cap height.
    /// </summary>
    public interface IPanelMeasure
    {
        Vector3 Measure(string text, int px);
        float Cap(int px);
    }
}
