// Stand-in for UnityEngine.TextAreaAttribute: a multi-line inspector box for a string (kept, no effect here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public sealed class TextAreaAttribute : Attribute
    {
        public readonly int minLines, maxLines;
        public TextAreaAttribute(int minLines, int maxLines) { this.minLines = minLines; this.maxLines = maxLines; }
    }
}
