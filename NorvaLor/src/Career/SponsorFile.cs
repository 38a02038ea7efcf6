using System;

namespace NorvaLor.Career
{
    /// <summary>A sponsor file as stored: its version and its sponsors.</summary>
    [Serializable]
    public sealed class SponsorFile
    {
        public int version;
        /// <summary>
        /// Defaults to an empty array, so a newly built object has empty lists instead of null.
        /// </summary>
        public SponsorData[] sponsors = new SponsorData[0];
    }

    /// <summary>One sponsor: brand, colours, steps and contracts.</summary>
    [Serializable]
    public sealed class SponsorData
    {
        public string id;
        public string brand;
        public string name;
        public string colorA;
        public string colorB;
        /// <summary>
        /// The field names are the stored keys. Renaming one stops existing files from filling it.
        /// </summary>
        public int offerFrom = 5;
        public StepData[] steps = new StepData[0];
        public string[] nameOn = new string[0];
        public ContractData[] contracts = new ContractData[0];
    }

    /// <summary>One step of a sponsor's ladder: the rep it takes and the gear it drops.</summary>
    [Serializable]
    public sealed class StepData
    {
        public string name;
        public int rep;
        public string[] drop = new string[0];
    }

    /// <summary>One sponsor contract, as written in the file.</summary>
    [Serializable]
    public sealed class ContractData
    {
        public string id;
        public string words;
        public string spot;
        public string trick;
        public string family;
        public string alsoSpot;
        public string alsoTag;
        public string task;
        public string arg;
        public int minTricks;
        public int minSlideKinds;
        public int minTouches;
        public int target;
    }
}
