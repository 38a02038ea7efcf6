using NorvaLor.Contracts;

namespace NorvaLor.Services.Boards;

/// Text in, model objects out, and pure formatting: no Unity, so it is testable from a console run.
public static class BoardsJson
{
    /// The week's top and where you stand, this week and all time.
    public static BoardsHome Home(string json)
    {
        JsonValue r = Root(json);
        JsonValue week = Obj(r, "week");
        JsonValue you = Obj(r, "you");
        BoardsHome h = new()
        {
            Course = Str(r, "course"),
            WeekStart = Str(week, "start"),
            WeekEndsAtMs = Long(week, "endsAtMs"),
            Players = (int)Long(week, "players"),
            Online = (int)Long(r, "online"),
            ServiceTimeMs = Long(r, "serviceTimeMs"),
            YouState = Str(you, "state"),
            YouWeek = Row(Obj(you, "week")),
            YouAll = Row(Obj(you, "all")),
        };
        foreach (JsonValue v in Arr(week, "top")) h.Top.Add(Row(v));
        return h;
    }

    /// One list: the board's rows, and you in place.
    public static BoardsPage Page(string json)
    {
        JsonValue r = Root(json);
        JsonValue week = Obj(r, "week");
        BoardsPage p = new()
        {
            Course = Str(r, "course"),
            View = Str(r, "view"),
            WeekStart = Str(week, "start"),
            WeekEndsAtMs = Long(week, "endsAtMs"),
            Players = (int)Long(r, "players"),
            Online = (int)Long(r, "online"),
            ServiceTimeMs = Long(r, "serviceTimeMs"),
            You = Row(Obj(r, "you")),
            YouState = Str(r, "youState"),
        };
        foreach (JsonValue v in Arr(r, "rows")) p.Rows.Add(Row(v));
        foreach (JsonValue v in Arr(r, "friendsOnline"))
            if (v.Kind == JsonKind.String) p.FriendsOnline.Add(v.Str);
        return p;
    }

    /// The feed of recent runs on the board.
    public static BoardsFeed Feed(string json)
    {
        JsonValue r = Root(json);
        BoardsFeed f = new() { ServiceTimeMs = Long(r, "serviceTimeMs") };
        // Non-object entries in items are skipped.
        foreach (JsonValue v in Arr(r, "items")) if (v.Kind == JsonKind.Object)
        {
            JsonValue pv = Get(v, "previousScore");
            f.Items.Add(new BoardsFeedItem
            {
                Kind = Str(v, "kind"),
                PlayerId = Str(v, "playerId"),
                Name = Str(v, "name"),
                Course = Str(v, "course"),
                Score = (int)Long(v, "score"),
                TimeMs = (int)Long(v, "timeMs"),
                AtMs = Long(v, "atMs"),
                PreviousScore = pv != null && pv.Kind == JsonKind.Integer ? (int)pv.Int : null,
            });
        }
        return f;
    }

    /// Body for going by another name on the board.
    public static string NameBody(string name)
        => JsonWriter.Canonical(JsonValue.NewObject().Set("name", name ?? ""));

    /// Body for a party: the match and the players who rode in it.
    public static string PartyBody(string matchId, System.Collections.Generic.IEnumerable<string> playerIds)
    {
        JsonValue ids = JsonValue.NewArray();
        foreach (string id in playerIds) ids.Add(JsonValue.FromString(id));
        return JsonWriter.Canonical(JsonValue.NewObject().Set("matchId", matchId ?? "").Set("playerIds", ids));
    }

    /// seconds to two places, the way a score is read at the end of a run.
    public static string Time(int ms) => (System.Math.Max(0, ms) / 1000f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// "ENDS IN 4M" "ENDS IN 2H 3M" "ENDS IN 1D 5H"
    public static string EndsIn(long endsAtMs, long nowMs)
    {
        // Integer division drops partial minutes, and anything past the end counts as 0. For
        // example, 90,061,000 ms left is 1501 minutes, which reads "ENDS IN 1D 1H".
        long mins = System.Math.Max(0, (endsAtMs - nowMs) / 60000);
        long days = mins / 1440, hours = mins % 1440 / 60, m = mins % 60;
        // With under a minute left, or after the end, this still reads "1M", never "0M".
        return "ENDS IN " + (days > 0 ? days + "D " + hours + "H" : hours > 0 ? hours + "H " + m + "M" : System.Math.Max(1, m) + "M");
    }

    /// <summary>
    /// Only a top-level JSON object passes. Anything else throws, so callers get a model or an
    /// exception, never null.
    /// </summary>
    private static JsonValue Root(string json)
    {
        JsonValue r = JsonParser.Parse(json ?? "");
        if (r.Kind != JsonKind.Object) throw new ContractException("", "must be an object");
        return r;
    }

    private static BoardsRow Row(JsonValue r)
    {
        // A missing or non-object row comes back null, so a null You row means no standing to
        // show.
        if (r == null || r.Kind != JsonKind.Object) return null;
        BoardsRow o = new()
        {
            Rank = (int)Long(r, "rank"), PlayerId = Str(r, "playerId"), Name = Str(r, "name"),
            Score = (int)Long(r, "score"), TimeMs = (int)Long(r, "timeMs"), AtMs = Long(r, "atMs"),
        };
        JsonValue y = Get(r, "you");
        // You is set only by a literal JSON true; strings or numbers count as false.
        o.You = y != null && y.Kind == JsonKind.Boolean && y.Bool;
        return o;
    }

    /// <summary>
    /// Missing or wrongly typed fields fall back to null, "", 0 or an empty list, so a partial
    /// reply still yields a model.
    /// </summary>
    private static JsonValue Get(JsonValue o, string k) => o != null && o.Kind == JsonKind.Object && o.Members.TryGetValue(k, out JsonValue v) ? v : null;
    private static JsonValue Obj(JsonValue o, string k) => Get(o, k) is { Kind: JsonKind.Object } v ? v : null;
    private static System.Collections.Generic.IEnumerable<JsonValue> Arr(JsonValue o, string k) => Get(o, k) is { Kind: JsonKind.Array } v ? v.Items : System.Array.Empty<JsonValue>();
    private static string Str(JsonValue o, string k) => Get(o, k) is { Kind: JsonKind.String } v ? v.Str : "";
    private static long Long(JsonValue o, string k) => Get(o, k) is { Kind: JsonKind.Integer } v ? v.Int : 0;
}
