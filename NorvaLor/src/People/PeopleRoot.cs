using UnityEngine;

namespace NorvaLor.People
{
    // The people a place brings, and the switch that removes them:
    // `-people off` (or 0, false) from the command line destroys them on Awake;
    // any other value, or no flag, keeps them.
    [DefaultExecutionOrder(-150)]
    public sealed class PeopleRoot : MonoBehaviour
    {
        public const string Flag = "-people";

        public GameObject[] people = System.Array.Empty<GameObject>();

        // true unless the flag says off
        public static bool On(string[] args)
        {
            int i = System.Array.IndexOf(args, Flag);
            if (i < 0 || i + 1 >= args.Length)
                return true;
            // Case-insensitive: "OFF" and "False" also switch people off.
            var v = args[i + 1].ToLowerInvariant();
            return v != "off" && v != "0" && v != "false";
        }

        void Awake()
        {
            if (On(System.Environment.GetCommandLineArgs()))
                return;
            // Null entries are skipped. Destroy takes effect at the end of the frame.
            foreach (var p in people)
                if (p != null)
                    Destroy(p);
            // The count is the array length, null entries included.
            Debug.Log($"[{nameof(People)}] {name}: off ({Flag} off), {people.Length} people removed");
        }
    }
}
