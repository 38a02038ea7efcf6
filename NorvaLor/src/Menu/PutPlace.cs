/*
 * Places a name tag in artboard units so that it sits inside the artboard margin and clear of the
 * named face and of fixed screen blocks. Blocks supplies the rectangles to avoid, TagWidth sizes
 * the tag, and Tag tries a few preferred spots before scanning a grid for the nearest free one,
 * using Free as its single test.
 */
using UnityEngine;

namespace NorvaLor.Menu
{
    /// Where a name tag goes, chosen to land on open background rather than
    /// on a panel or the face it names.
    public static class PutPlace
    {
        public const float TagH = 48f;
        public const float TagPad = 24f;
        public const float TagChar = 16.5f;
        public const float TagMaxW = 380f;
        public const float Gap = 16f;
        public const float Below = 40f;
        public const float Left = 60f;

        /// <summary>
        /// A null name is sized as 12 characters and any name as at least 4, so "BO" gives 24 +
        /// 16.5 × 4 = 90, and twelve letters give 24 + 198 = 222; the width never exceeds 380.
        /// </summary>
        public static float TagWidth(string name)
            => Mathf.Min(TagMaxW, TagPad + TagChar * Mathf.Max(4, name != null ? name.Length : 12));

        /// <summary>
        /// Two fixed rectangles plus the prompts rectangle and the option arrows; Free ignores any
        /// entry with zero width or height, so an empty prompts rect blocks nothing.
        /// </summary>
        public static Rect[] Blocks(Vector2 units, Rect prompts) => new[]
        {
            Rect.MinMaxRect(96f, 54f, 660f, 360f),
            Rect.MinMaxRect(MenuLayout.PanelLeft(units.x), 54f, units.x - 96f, 735f),
            prompts,
            MenuLayout.OptionArrows(units),
        };

        public static Vector2 Tag(float x, float y, Rect face, float w, Vector2 units, Rect[] blocks)
        {
            float h = TagH;
            // The candidates are tried in order: below and left of the point, to its right, to its
            // left, then centred on the face's bottom edge (or below the point when there is no
            // face).
            Vector2[] cand =
            {
                new Vector2(x - Left, y + Below),
                new Vector2(x + Gap, y - h * 0.5f),
                new Vector2(x - Gap - w, y - h * 0.5f),
                new Vector2(x - w * 0.5f, face.height > 0 ? face.yMax + Gap : y + Below),
            };
            foreach (var at in cand)
                if (Free(at, w, h, face, units, blocks)) return at;
            // The grid search keeps the free spot closest to the first candidate; the strict
            // comparison means that on a tie the spot found first (smaller row, then smaller
            // column) stays.
            Vector2 want = cand[0], best = want;
            float bestD = float.MaxValue;
            for (float row = Gap; row + h <= units.y - Gap; row += Gap)
                for (float col = Gap; col + w <= units.x - Gap; col += Gap)
                {
                    var at = new Vector2(col, row);
                    float d = (at - want).sqrMagnitude;
                    if (d >= bestD || !Free(at, w, h, face, units, blocks)) continue;
                    bestD = d;
                    best = at;
                }
            // When no grid spot is free, the first candidate is only pushed inside the margin,
            // even if it then overlaps something.
            return bestD < float.MaxValue ? best : OnArtboard(want, w, h, units);
        }

        public static bool Free(Vector2 at, float w, float h, Rect face, Vector2 units, Rect[] blocks)
        {
            var r = new Rect(at.x, at.y, w, h);
            // A Gap margin is kept on every side of the artboard.
            if (r.xMin < Gap || r.yMin < Gap || r.xMax > units.x - Gap || r.yMax > units.y - Gap) return false;
            if (face.width > 0 && face.height > 0 && r.Overlaps(face)) return false;
            if (blocks != null)
                foreach (var b in blocks)
                    if (b.width > 0 && b.height > 0 && r.Overlaps(b)) return false;
            return true;
        }

        /// <summary>
        /// The Mathf.Max keeps the clamp range valid when the tag is wider or taller than the
        /// artboard, pinning it at Gap.
        /// </summary>
        private static Vector2 OnArtboard(Vector2 at, float w, float h, Vector2 units)
            => new Vector2(Mathf.Clamp(at.x, Gap, Mathf.Max(Gap, units.x - Gap - w)),
                           Mathf.Clamp(at.y, Gap, Mathf.Max(Gap, units.y - Gap - h)));
    }
}
