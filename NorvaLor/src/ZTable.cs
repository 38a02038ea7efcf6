using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    // Z-bucketed item table: each item is filed into every fixed z-bucket its padded
    // extent crosses, and a query visits only the buckets its span crosses instead of
    // every item.
    public sealed class ZTable
    {
        public const float BucketSize = 4f; // metres of z

        private readonly Dictionary<int, List<int>> buckets = new Dictionary<int, List<int>>();
        /// <summary>
        /// Doubles as the item count. The per-item stamp stops an item filed in several buckets
        /// from being returned twice by one query.
        /// </summary>
        private readonly List<int> stamps = new List<int>(); // per item, query id that last took it
        private readonly List<int> result = new List<int>();
        private int stamp;

        public int Count => stamps.Count;

        private static int Bucket(float z)
        {
            // FloorToInt keeps negative z in its own bucket. z 9 is bucket 2, z -1 is bucket -1,
            // not 0.
            return Mathf.FloorToInt(z / BucketSize);
        }

        public void Clear()
        {
            buckets.Clear();
            stamps.Clear();
            result.Clear();
        }

        // Files an item spanning [z0,z1] under its id (its returned index). Ids are
        // assigned in call order, so the caller's own identities index straight back.
        public int Add(float z0, float z1)
        {
            int id = stamps.Count;
            stamps.Add(0);
            // z0 and z1 may come in either order.
            int lo = Bucket(Mathf.Min(z0, z1));
            int hi = Bucket(Mathf.Max(z0, z1));
            for (int b = lo; b <= hi; b++)
            {
                if (!buckets.TryGetValue(b, out List<int> list)) buckets[b] = list = new List<int>();
                list.Add(id);
            }
            return id;
        }

        // Ids whose extent may overlap [z0,z1], ascending so callers see insertion order.
        // The result is reused: fine for this one-query-per-frame use.
        public List<int> Query(float z0, float z1)
        {
            result.Clear();
            // A fresh stamp per query, so marks left by earlier queries never match.
            stamp++;
            int lo = Bucket(Mathf.Min(z0, z1));
            int hi = Bucket(Mathf.Max(z0, z1));
            for (int b = lo; b <= hi; b++)
            {
                if (!buckets.TryGetValue(b, out List<int> list)) continue;
                foreach (int id in list)
                {
                    if (stamps[id] == stamp) continue;
                    stamps[id] = stamp;
                    result.Add(id);
                }
            }
            // A multi-bucket query must sort; one bucket is already
            // ascending because items were filed in id order.
            if (hi > lo) result.Sort();
            // The list belongs to the table and is overwritten by the next Query or Clear.
            return result;
        }
    }
}
