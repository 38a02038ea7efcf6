using System;

namespace NorvaLor.Menu
{
    /// <summary>A menu view that can check its own layout after render has drawn a frame.</summary>
    public interface IMenuLayoutCheck
    {
        bool CheckLayout(Action render, out string said);
    }
}
