/*
 * Declares two data-only structs: a set of float cost terms with a total, and an offer holding an
 * item, a 2D point, a reach and a name.
 */
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    public struct WalkCost
    {
        public float eye;
        public float seen;
        public float rider;
        public float head;
        public float share;
        public float light;
        public float total;
        public float shareValue;
    }

    public struct WalkOffer
    {
        public int item;
        public Vector2 at;
        public float reach;
        public string name;
    }
}
