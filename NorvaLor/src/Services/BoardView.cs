using System.Collections.Generic;

namespace NorvaLor.Services
{
    /// <summary>A board read at one revision: its key and its ranked rows.</summary>
    public sealed class BoardView
    {
        public string Key = "";
        public int Revision;
        public List<BoardRow> Rows = new List<BoardRow>();
    }
}
