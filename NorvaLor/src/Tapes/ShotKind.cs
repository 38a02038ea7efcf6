/*
 * Lists shot kinds; Grind is an alias with Rail's value, zero.
 */
using NorvaLor.Station;
using UnityEngine;

namespace NorvaLor.Tapes
{
    public enum ShotKind
    {
        Rail = 0,
        Air,
        Ground,
        Follow,
        Title,
        End,
        Grind = Rail
    }
}
