using NorvaLor.Station;

namespace NorvaLor.Services.Boards;

/// The station's board: this week's, all time and friends, turning through whichever has something to show.
public static class BoardsOnStation
{
    public static readonly string[] Order = { "week", "all", "friends" };

    public static int Showing;

    /// One board's page, whether there is one to show. Friends only shows with more than one row on it.
    public static BoardsPage PageOf(BoardsCache c, int view)
        => c == null ? null : view switch { 1 => c.AllTime, 0 => c.Week, _ => c.Friends };

    public static bool Shows(BoardsPage p, int view) => p != null && (view != 2 || p.Rows.Count > 1);

    public const float Turn = 8f;

    public static string CourseTitle(string courseId)
    {
        // "course." is seven characters, so "course.old-mill" becomes "OLD MILL".
        string c = (courseId ?? "").StartsWith("course.") ? courseId[7..] : courseId ?? "";
        return c switch { "gough" => "GOUGH ST.", _ => c.Replace('-', ' ').ToUpperInvariant() };
    }

    /// Ten lines: the title, the column heads, eight rows, and a line for being off the board or having nothing on it
    /// yet.
    public static StationBoard.Line[] Layout(BoardsPage p, string view, bool offline)
    {
        var lines = new StationBoard.Line[10];
        string viewName = view == "week" ? "THIS WEEK" : view == "all" ? "ALL TIME" : "FRIENDS";
        // Say which board and who else is here, flush right under the title. With no network the count says OFFLINE.
        string crowd = offline ? "OFFLINE" : p.Online > 0 ? p.Online.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ONLINE" : "";
        string title = CourseTitle(p.Course) + " " + viewName;
        int room = 28;
        // The count goes flush right in the 28 columns only with at least one space before it.
        // Otherwise it is dropped.
        string rule = title.Length + 1 + crowd.Length <= room
            ? title.PadRight(room - crowd.Length) + crowd
            : title.PadRight(room);
        rule = rule.Substring(0, room);
        // Columns 28 to 31 hold the pink "####", with column 30 yellow.
        lines[0] = Text(rule + "####", StationBoard.PaperC);
        for (int i = 28; i < 32; i++) lines[0].colours[i] = StationBoard.Pink;
        lines[0].colours[30] = StationBoard.Yellow;
        // Offline reads dimmer than a live count.
        if (offline)
            for (int i = room - crowd.Length; i < room; i++) lines[0].colours[i] = StationBoard.Dim;
        lines[1] = Text("  # " + "NAME".PadRight(12) + " " + "SCORE".PadLeft(7) + " " + "TIME".PadLeft(6), StationBoard.Dim);

        int rows = 8;
        var shown = new System.Collections.Generic.List<BoardsRow>();
        for (int i = 0; i < p.Rows.Count && shown.Count < rows; i++) shown.Add(p.Rows[i]);
        bool youShown = false;
        foreach (BoardsRow r in shown) if (r.You) youShown = true;
        string placeLine = null;
        if (!youShown)
        {
            // When you are not in the top eight, your row takes the eighth slot so the list stays
            // eight rows.
            if (p.You != null) { if (shown.Count >= rows) shown.RemoveAt(rows - 1); shown.Add(p.You); }
            else if (p.YouState == "guest") placeLine = " SIGN IN TO GET ON THE BOARD";
            else if (p.YouState == "none")
                placeLine = view == "week" ? " RIDE IT THIS WEEK TO GET ON" : view == "friends" ? " RIDE WITH FRIENDS TO SEE THEM" : " RIDE IT TO GET ON THE BOARD";
            // The place line also needs a row, so it pushes out the eighth.
            if (placeLine != null && shown.Count >= rows) shown.RemoveAt(rows - 1);
        }
        for (int i = 0; i < rows; i++)
        {
            if (i < shown.Count) lines[2 + i] = Row(shown[i]);
            else if (i == shown.Count && placeLine != null) lines[2 + i] = Text(placeLine, StationBoard.Cyan);
            else lines[2 + i] = Text("", StationBoard.Amber);
        }
        // This overwrites the blank second row.
        if (p.Rows.Count == 0 && placeLine == null && p.You == null)
            lines[3] = Text("  NOBODY YET. BE THE FIRST.", StationBoard.Amber);
        return lines;
    }

    private static StationBoard.Line Row(BoardsRow r)
    {
        string rank = r.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Ranks above 999 show as 999, and ranks below 10 are padded to two columns.
        rank = rank.Length > 3 ? "999" : rank.PadLeft(rank.Length == 3 ? 3 : 2);
        string name = StationRecords.Clean(r.Name).PadRight(12);
        if (name.Length > 12) name = name.Substring(0, 12);
        // Rows come out 31 wide whether the rank takes two columns or three.
        if (rank.Length == 3) name = name.Substring(0, 11); // keep the line to the room's own 32
        string score = r.Score.ToString("N0", System.Globalization.CultureInfo.InvariantCulture).PadLeft(7);
        string text = (r.You ? ">" : " ") + rank + " " + name + " " + score + " " + StationBoard.Time(r.TimeMs / 1000f).PadLeft(6);
        return Text(text, r.You ? StationBoard.Cyan : StationBoard.Amber);
    }

    private static StationBoard.Line Text(string s, UnityEngine.Color32 c)
    {
        if (s.Length > 32) s = s.Substring(0, 32);
        s = s.PadRight(32);
        var l = new StationBoard.Line { text = s, colours = new UnityEngine.Color32[32] };
        for (int i = 0; i < 32; i++) l.colours[i] = c;
        return l;
    }

    /// Turn to the next of the three lists that has something to show, and write it onto the board's emission map.
    public static bool Draw(UnityEngine.Material board)
    {
        var cache = BoardsCache.Current;
        if (cache == null || board == null) return false;
        // Showing is a raw counter the driver keeps bumping, so wrap it into the three lists here.
        int i = Showing % Order.Length;
        BoardsPage page = PageOf(cache, i);
        // Each list is tried at most once, starting from the current one.
        for (int tried = 0; tried < Order.Length && !Shows(page, i); tried++)
        {
            i = (i + 1) % Order.Length;
            page = PageOf(cache, i);
        }
        // When no list has anything, nothing is written and the board keeps its old image.
        if (!Shows(page, i)) return false;
        // Store the list actually drawn, so the next turn moves on from it.
        Showing = i;

        var t = board.GetTexture("_EmissionMap") as UnityEngine.Texture2D;
        // An existing map is reused only if it is CPU-readable and exactly board-sized; otherwise
        // SetPixels32 cannot fill it.
        if (t == null || t.width != StationBoard.Width || t.height != StationBoard.Height || !t.isReadable)
        {
            t = new UnityEngine.Texture2D(StationBoard.Width, StationBoard.Height, UnityEngine.TextureFormat.RGBA32, true) { name = "StationBoard" };
            t.filterMode = UnityEngine.FilterMode.Bilinear;
            t.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            t.anisoLevel = 4;
        }
        t.SetPixels32(StationBoard.Pixels(Layout(page, Order[i], cache.State == BoardsState.Offline)));
        // Passing true rebuilds the mipmaps the texture was created with.
        t.Apply(true);
        board.SetTexture("_EmissionMap", t);
        board.SetTexture("_BaseMap", t);
        UnityEngine.Debug.Log("[Boards] the station's board: " + Order[i] + ", " + page.Rows.Count + " rows" +
            (page.You != null ? ", you " + page.You.Rank : "") + (cache.Fake ? " (made-up)" : ""));
        return true;
    }
}

/// Keeps the station's board turning while someone is inside: asks the cache for the lists and redraws only when the data
/// or the shown list moved.
public sealed class BoardsOnStationDriver : UnityEngine.MonoBehaviour
{
    private int drawnRevision = -1;
    private float turnedAt;

    private void Update()
    {
        var cache = BoardsCache.Current;
        // Leaving the station, or losing the cache, marks the board undrawn, so the next visit
        // starts again at this week.
        if (cache == null || !NorvaLor.Station.StationLook.Inside) { drawnRevision = -1; return; }

        if (drawnRevision == -1) { BoardsOnStation.Showing = 0; turnedAt = UnityEngine.Time.unscaledTime; }

        cache.Want(BoardsView.Week);
        cache.Want(BoardsView.AllTime);
        cache.Want(BoardsView.Friends);
        cache.Want(BoardsView.Feed);

        // Unscaled time keeps the board turning every eight seconds even when the game's time
        // scale is changed.
        bool turn = UnityEngine.Time.unscaledTime - turnedAt >= BoardsOnStation.Turn;
        if (turn) { BoardsOnStation.Showing++; turnedAt = UnityEngine.Time.unscaledTime; }
        // A turn or new data forces a redraw. drawnRevision of -1 means nothing has been drawn
        // since entering.
        if (turn || cache.Revision != drawnRevision)
        {
            drawnRevision = cache.Revision;
            NorvaLor.Station.StationLook.Redraw();
        }
    }
}
