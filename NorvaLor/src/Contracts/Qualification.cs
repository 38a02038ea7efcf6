/*
 * Holds three qualification conditions (must finish, must be clean, minimum score) and converts
 * them to a JSON object and back from a field reader, using the same three key names in both
 * directions.
 */
namespace NorvaLor.Contracts
{
    public sealed class Qualification
    {
        public bool MustFinish;
        public bool MustBeClean;
        public int MinScore;

        public JsonValue ToJson()
        {
            return JsonValue.NewObject().Set("mustFinish", MustFinish).Set("mustBeClean", MustBeClean).Set("minScore", (long)MinScore);
        }

        public static Qualification Read(FieldReader r)
        {
            var q = new Qualification();
            q.MustFinish = r.Bool("mustFinish");
            q.MustBeClean = r.Bool("mustBeClean");
            q.MinScore = r.Int("minScore");
            r.Finish();
            return q;
        }
    }
}
