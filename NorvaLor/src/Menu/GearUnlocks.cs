using System.Collections.Generic;

namespace NorvaLor.Menu
{
    // Gear beyond the shop: pure logic over a MenuSave and the finished run's
    // facts. Starters are worn with no check, so an empty earned list wears
    // the default look.
    public static class GearUnlocks
    {
        /// <summary>
        /// The target is inclusive: a final score of exactly 10000 meets Bank10000, and 9999 does
        /// not.
        /// </summary>
        public const int BankTarget = 10000;

        // What the unlock check needs out of the finished run.
        public struct RunFacts
        {
            public bool underPar;
            public int finalScore;
            public bool slide, spin, grab, butter;
        }

        public static bool Meets(Unlock u, RunFacts f)
        {
            switch (u)
            {
                // An item with no condition is paid for by any finished run.
                case Unlock.None: return true;
                case Unlock.UnderPar: return f.underPar;
                case Unlock.Bank10000: return f.finalScore >= BankTarget;
                case Unlock.FourFamilies: return f.slide && f.spin && f.grab && f.butter;
                // An Unlock value with no case here is never met, so its items are never earned.
                default: return false;
            }
        }

        // Which not-yet-earned items this run has just paid for, in catalogue
        // order.
        public static List<ItemDef> Earned(GearCatalogue catalogue, MenuSave save, RunFacts f)
        {
            var earned = new List<ItemDef>();
            // Starters and items already earned are skipped. Nothing is recorded here, so until
            // the caller earns them, the same run facts return the same items.
            foreach (var slot in catalogue.Slots)
                foreach (var item in slot.Items)
                    if (!item.Starter && !save.HasEarned(item.Id) && Meets(item.EarnedBy, f))
                        earned.Add(item);
            return earned;
        }

        // The catalogue's one-liner per unlock.
        public static string Words(Unlock u)
        {
            switch (u)
            {
                case Unlock.UnderPar: return "UNDER PAR ON GOLDEN LINE";
                case Unlock.FourFamilies: return "LAND A SLIDE, A SPIN, A GRAB AND A BUTTER IN ONE RUN";
                case Unlock.Bank10000: return "BANK 10,000 IN ONE RUN";
                default: return "";
            }
        }
    }
}
