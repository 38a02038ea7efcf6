namespace NorvaLor.Career
{
    /// <summary>One spot: where a line counts. Runtime geometry, the same shape
    /// as SlideRect — every position Gough places is generated, not scattered
    /// through the scene.</summary>
    public sealed class SpotDef
    {
        public readonly string Id;
        public readonly string Name;
        public readonly TouchKind Kind;
        public readonly string Tag;
        public readonly float ZMin, ZMax;
        public readonly float XMin, XMax;

        public SpotDef(
            string id, string name, TouchKind kind, string tag,
            float zMin, float zMax, float xMin = -20f, float xMax = 20f)
        {
            Id = id; Name = name; Kind = kind;
            Tag = tag ?? "";
            ZMin = zMin; ZMax = zMax;
            XMin = xMin; XMax = xMax;
        }

        public bool Holds(Touch t)
        {
            if (t.kind != Kind) { return false; }
            // Takeoffs carry no surface, so only slides and bonks must match the tag. The touch's
            // tag is normalised first, so a null or empty one compares as "rail".
            if (Kind != TouchKind.Takeoff && !string.Equals(CareerText.Tag(t.tag), Tag,
                    System.StringComparison.Ordinal))
            {
                return false;
            }
            // Bounds are inclusive. Spots may overlap along Z: THE STOOPS (54–70) and SILVER SEDAN
            // (53–62) share ground and are told apart only by tag.
            if (t.z < ZMin || t.z > ZMax) { return false; }
            // A NaN x skips the lateral check, so only Z decides.
            if (!float.IsNaN(t.x) && (t.x < XMin || t.x > XMax)) { return false; }
            return true;
        }
    }

    /// <summary>One challenge: words first, statement second, and the proof that
    /// DECIDES it — one named run (Trick) OR enough good lines (MinTricks) — at
    /// the right spot. A spot's challenges nest by design (boardslide IS on the
    /// top-three board), so they are tested in catalogue order and the first
    /// that the ride satisfies is THE challenge — never both at once. An
    /// approach-spot condition (AlsoSpot/AlsoTag) counts a recent touch of
    /// another spot.</summary>
    public sealed class ChallengeDef
    {
        public readonly string Id;
        public readonly string SpotId;
        public readonly int Number;
        public readonly string Words;
        /// <summary>A named proof: land this exact catalogue trick.</summary>
        public string Trick;
        public TrickFamily? Family;
        public int MinTricks;
        public string AlsoSpot;
        public string AlsoTag;
        public int MinSlideKinds;
        public int MinTouches;

        public ChallengeDef(string spotId, int number, string words)
        {
            SpotId = spotId; Number = number; Words = words;
            // Derived id: spot "spot.bench" with number 2 gives "spot.bench.2". Daily and weekly
            // tasks look challenges up by exactly this shape.
            Id = spotId + "." + number;
        }

        public ChallengeDef(string spotId, int number, string words, string id)
        {
            // An explicit id need not follow the spot-dot-number shape.
            SpotId = spotId; Number = number; Words = words; Id = id;
        }
    }

    /// <summary>One rung: a rider stands on it once the landed-trick count
    /// reaches Ticks; Drop lists the items that belong to it.</summary>
    public sealed class StepDef
    {
        public readonly string Name;
        public readonly int Ticks;        // the step BEGINS at this many landed tricks
        public readonly System.Collections.Generic.IReadOnlyList<string> Drop;

        public StepDef(string name, int ticks, params string[] drop)
        {
            Name = name; Ticks = ticks; Drop = drop;
        }
    }

    /// <summary>
    /// The book, and the switch. CareerBook.Gough is the SHIPPING book — ten
    /// spots, thirty challenges, six rungs. Other books are tested through the
    /// instance <see cref="Spot"/>/<see cref="Challenge"/> methods.
    /// </summary>
    public sealed class CareerBook
    {
        public readonly System.Collections.Generic.IReadOnlyList<SpotDef> Spots;
        public readonly System.Collections.Generic.IReadOnlyList<ChallengeDef> Challenges;
        public readonly System.Collections.Generic.IReadOnlyList<StepDef> Steps;

        public CareerBook(
            System.Collections.Generic.IReadOnlyList<SpotDef> spots,
            System.Collections.Generic.IReadOnlyList<ChallengeDef> challenges,
            System.Collections.Generic.IReadOnlyList<StepDef> steps)
        {
            Spots = spots; Challenges = challenges; Steps = steps;
        }

        public SpotDef Spot(string id)
        {
            // Exact, case-sensitive match, and null when absent. Hidden spots are not found here,
            // only through AnySpot.
            foreach (SpotDef d in Spots) { if (d.Id == id) { return d; } }
            return null;
        }

        public ChallengeDef Challenge(string id)
        {
            foreach (ChallengeDef d in Challenges) { if (d.Id == id) { return d; } }
            return null;
        }

        /// <summary>Which rung a landed-trick count means you stand on.</summary>
        public int StepAt(int ticks)
        {
            // Steps must be listed with ascending Ticks, because the last threshold reached wins.
            // With the shipping rungs, 10 ticks gives index 2 (REGULAR, since 8 ≤ 10 < 15). A
            // count below every threshold still gives 0.
            int at = 0;
            for (int i = 0; i < Steps.Count; i++)
            {
                if (ticks >= Steps[i].Ticks) { at = i; }
            }
            return at;
        }

        /// <summary>The rung an item belongs to — the one whose Drop holds it.</summary>
        public int StepOf(string itemId)
        {
            // Rungs are searched in order and the first Drop holding the id wins. Returns -1 when
            // no rung holds it.
            for (int i = 0; i < Steps.Count; i++)
            {
                foreach (string id in Steps[i].Drop)
                {
                    if (id == itemId) { return i; }
                }
            }
            return -1;
        }

        static CareerBook gough;

        /// <summary>Hidden terrain spots that challenges still point AT even though
        /// they are off the shipping board — AnySpot finds them, the board's own
        /// list excludes them.</summary>
        SpotDef[] hidden = new SpotDef[0];

        /// <summary>The level-up items' categories — the trick decks.</summary>
        public static readonly string[] Decks =
        {
            "varsity", "earthguy", "eye", "water", "legacy", "speed", "another"
        };

        /// <summary>
        /// Built on first read, then the same instance is returned to every later caller.
        /// </summary>
        public static CareerBook Gough { get { return gough ?? (gough = MakeGough()); } }

        static CareerBook MakeGough()
        {
            // World coords; a Z boundary is the spot's area along the run.
            var spots = new SpotDef[]
            {
                new SpotDef("spot.barrier",  "THE BARRIER",      TouchKind.Slide, "barrier", 24, 34),
                new SpotDef("spot.bench",    "PARK BENCH",       TouchKind.Slide, "bench", 42, 50),
                new SpotDef("spot.stoops",   "THE STOOPS",       TouchKind.Slide, "ledge", 54, 70),
                new SpotDef("spot.sedan",    "SILVER SEDAN",     TouchKind.Slide, "car", 53, 62),
                new SpotDef("spot.bar",      "THE BAR",          TouchKind.Slide, "rail", 74, 95),
                new SpotDef("spot.hydrant",  "THE HYDRANT",      TouchKind.Bonk,  "hydrant", 95, 105),
                new SpotDef("spot.longkerb", "LONG KERB",        TouchKind.Slide, "kerb", 118, 140),
                new SpotDef("spot.spruce",   "THE SPRUCE",       TouchKind.Bonk,  "tree", 134, 142),
                new SpotDef("spot.kicker",   "THE KICKER",       TouchKind.Takeoff, "", 167, 174),
                new SpotDef("spot.citycar",  "CITY CAR",         TouchKind.Slide, "car", 174, 192),
            };
            var ch = new System.Collections.Generic.List<ChallengeDef>();
            // Every spot gets challenge 1 with the land words, then the named and line challenges,
            // so each spot is numbered 1, 2, 3 in catalogue order. The daily and weekly draws rely
            // on ".1" and ".3" existing for every board spot.
            void Add(string spot, string land, ChallengeDef named, ChallengeDef line)
            {
                ch.Add(new ChallengeDef(spot, 1, land));
                ch.Add(named); ch.Add(line);
            }
            Add("spot.barrier", "LAND ANY SLIDE",
                new ChallengeDef("spot.barrier", 2, "BOARDSLIDE") { Trick = "Boardslide" },
                new ChallengeDef("spot.barrier", 3, "BARRIER, THEN BUTTER")
                    { Family = TrickFamily.Butter, MinTricks = 2 });
            Add("spot.bench", "LAND ANY SLIDE",
                new ChallengeDef("spot.bench", 2, "TAILSLIDE") { Trick = "Tailslide" },
                new ChallengeDef("spot.bench", 3, "THREE IN ONE") { MinTricks = 3 });
            Add("spot.stoops", "LAND ANY SLIDE",
                new ChallengeDef("spot.stoops", 2, "NOSESLIDE") { Trick = "Noseslide" },
                new ChallengeDef("spot.stoops", 3, "BOTH LEDGES") { MinTouches = 2 });
            Add("spot.sedan", "LAND ANY SLIDE",
                // The third needs a recent takeoff from the first kicker.
                new ChallengeDef("spot.sedan", 2, "BOARDSLIDE 270 OUT") { Trick = "Boardslide 270 Out" },
                new ChallengeDef("spot.sedan", 3, "KICKER TO ROOF") { AlsoSpot = "spot.firstkicker" });
            Add("spot.bar", "LAND ANY SLIDE",
                new ChallengeDef("spot.bar", 2, "180 ON 50-50") { Trick = "180 On 50-50" },
                new ChallengeDef("spot.bar", 3, "THREE SLIDES, ONE GO") { MinSlideKinds = 3 });
            Add("spot.hydrant", "HYDRANT BONK",
                new ChallengeDef("spot.hydrant", 2, "BONK TO KERB") { AlsoTag = "kerb" },
                new ChallengeDef("spot.hydrant", 3, "THREE IN ONE") { MinTricks = 3 });
            Add("spot.longkerb", "LAND ANY SLIDE",
                new ChallengeDef("spot.longkerb", 2, "BOARDSLIDE") { Trick = "Boardslide" },
                new ChallengeDef("spot.longkerb", 3, "THREE IN ONE") { MinTricks = 3 });
            Add("spot.spruce", "TREE BONK",
                new ChallengeDef("spot.spruce", 2, "BONK, THEN SPIN") { Family = TrickFamily.Spin },
                new ChallengeDef("spot.spruce", 3, "THREE IN ONE") { MinTricks = 3 });
            Add("spot.kicker", "ANY AIR",
                new ChallengeDef("spot.kicker", 2, "360 METHOD") { Trick = "360 Method" },
                new ChallengeDef("spot.kicker", 3, "THREE IN ONE") { MinTricks = 3 });
            Add("spot.citycar", "LAND ANY SLIDE",
                new ChallengeDef("spot.citycar", 2, "BOARDSLIDE") { Trick = "Boardslide" },
                new ChallengeDef("spot.citycar", 3, "KICKER TO ROOF") { AlsoSpot = "spot.kicker" });
            // The first kicker is off the shipping board but still addressable.
            var hidden = new[] { new SpotDef("spot.firstkicker",
                "FIRST KICKER", TouchKind.Takeoff, "", 49f, 51.6f, 0.5f, 6.5f) };
            // Ticks must rise from rung to rung for StepAt. Each drop is "board." plus a name from
            // Decks, in the order Decks lists them.
            var steps = new[]
            {
                new StepDef("WALK-IN", 0),
                new StepDef("LOCAL", 3, "board.varsity", "board.earthguy"),
                new StepDef("REGULAR", 8, "board.eye", "board.water"),
                new StepDef("FLOW", 15, "board.legacy", "board.speed"),
                new StepDef("TEAM", 22, "board.another"),
                new StepDef("PRO", 30),
            };
            // The initialiser sets hidden, so AnySpot reaches the first kicker only in this book.
            // Other books keep an empty hidden list.
            return new CareerBook(spots, ch, steps) { hidden = hidden };
        }

        /// <summary>The card catalogue's view: the shipping board first, then the
        /// still-addressable hidden terrain spots.</summary>
        public SpotDef AnySpot(string id)
        {
            // A board spot wins over a hidden spot with the same id.
            SpotDef onBoard = Spot(id);
            if (onBoard != null) { return onBoard; }
            foreach (SpotDef d in hidden) { if (d.Id == id) { return d; } }
            return null;
        }
    }
}
