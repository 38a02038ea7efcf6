using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    // Which version of each contract is current right now, and nothing else.
    //
    // The hash beside each version pins the exact contract behind that number: when the hash
    // moves and the number does not, the work to do is named in the failure, not left as a guess.
    public static class ContractVersions
    {
        /// <summary>
        /// One contract's current number, beside the hash recorded for it and the words used when
        /// they fall out of step.
        /// </summary>
        public sealed class Pin
        {
            public readonly string Name;
            public readonly int Version;
            public readonly string Hash;
            public readonly string Guards;       // what the hash is of, in words
            public readonly string Remedy;       // what bumping this number means

            public Pin(string name, int version, string hash, string guards, string remedy)
            {
                Name = name; Version = version; Hash = hash;
                Guards = guards; Remedy = remedy;
            }
        }

        // Rules: what the ride does and what the trick lexicon means.
        public const int RulesVersion = 1;
        public const string RulesName = "rules";

        // The fresh build's starting looks, in the order of its list.
        public const int GearCatalogVersion = 2;
        public const string GearCatalogueName = "gearCatalogue";

        // The online API's version.
        public const int ProtocolVersion = 5;

        /// <summary>
        /// Every pin's Name must also be a case in NumberNow, or Moved throws ArgumentException for
        /// that pin.
        /// </summary>
        public static readonly IReadOnlyList<Pin> Pins = new[]
        {
            new Pin(RulesName, RulesVersion, "e2e8aa9209856d41",
                "the shipped ride tuning (RideTuning.asset) and the trick tuning, as OnlineCompat.RulesHash writes them",
                "the shipped tuning changed: raise RulesVersion and record the new hash"),
            new Pin(GearCatalogueName, GearCatalogVersion, "b7afcf4c84d4e3ed",
                "the ids of GearCatalogue.FirstBuild in order, as OnlineCompat's CatalogueHash",
                "the gear catalogue changed: raise GearCatalogVersion and record the new hash"),
        };

        // The pin by name, or null if there is none — an error for the caller to report, not
        // one to paper over with a default.
        public static Pin Find(string name)
        {
            // The comparison is ordinal and case-sensitive, and the first match wins.
            foreach (Pin p in Pins) if (p.Name == name) return p;
            return null;
        }

        // The number a name is pinned at right now — the source the pin is checked against.
        // An unknown name throws an ArgumentException.
        public static int NumberNow(string pinName)
        {
            switch (pinName)
            {
                case RulesName: return RulesVersion;
                case GearCatalogueName: return GearCatalogVersion;
                default: throw new ArgumentException("not a pin: " + pinName);
            }
        }

        // Whether a pin is out of step with the number it names, with what moved spelled out
        // when it is: the number or the hash, and which. Null when the pin matches the scan.
        public static string Moved(Pin pin, string hashNow)
        {
            int version;
            // This throws for a name NumberNow does not know before anything is compared.
            version = NumberNow(pin.Name);
            bool hashMoved = !string.Equals(pin.Hash, hashNow, StringComparison.Ordinal);
            bool numberMoved = version != pin.Version;
            if (!hashMoved && !numberMoved) return null;
            string now = "pinned: version " + pin.Version + ", hash " + pin.Hash
                + "; now: version " + version + ", hash " + hashNow;
            // Only the hash moved. The advice names the next number: at version 1 it says to set
            // 2.
            if (hashMoved && !numberMoved)
                return pin.Remedy + " (" + pin.Name + " guards " + pin.Guards + "; " + now + "). Decide whether old boards and tapes still compare, "
                    + "set the number to " + (version + 1) + ", change the pin in ContractVersions.Pins to version " + (version + 1) + " and hash "
                    + hashNow + ", and add a line to the ledger.";
            // Only the number moved.
            if (!hashMoved)
                return "the number of " + pin.Name + " was changed but its pin was not (" + now
                    + "): change the pin in ContractVersions.Pins to the new number, with the hash it was recorded under.";
            // Both moved, so neither can be trusted to match the other.
            return "the pin of " + pin.Name + " is out of step with both the number and the hash (" + now + "): record the number and the hash together in ContractVersions.Pins.";
        }
    }
}
