/*
 * Serializable shapes for a wear data file: named parts with bone names, flat float and int arrays
 * and lists of index groups, plus glove entries and a gloveStart defaulting to 0.016.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Brands
{
    [Serializable] internal sealed class WearSub { public int[] t; }
    [Serializable] internal sealed class WearPart { public string name; public string[] bones; public float[] pos, nrm, uv, bw, src; public int[] bi; public List<WearSub> tris; }
    [Serializable] internal sealed class GloveMeta { public string side; public float[] h, a; public float tc; }
    [Serializable] internal sealed class WearFile { public List<WearPart> parts = new List<WearPart>(); public List<GloveMeta> gloves = new List<GloveMeta>(); public float gloveStart = 0.016f; }
}
