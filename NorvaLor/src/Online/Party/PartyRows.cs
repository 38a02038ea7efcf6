using System.Collections.Generic;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Party
{
    /// <summary>The party screen's rows: cap eight, ourself at the top, the
    /// rest by place.</summary>
    public static class PartyRows
    {
        /// <summary>The party screen's rows, ourself at the top: cap eight,
        /// nothing hidden, nothing invented.</summary>
        public static PartyRow[] Of(ISeats seats)
        {
            // Eight covers places 0 to 7, the only places ever asked; a null seats source gives an
            // empty array.
            var rows = new List<PartyRow>(8);
            if (seats == null) return rows.ToArray();
            var me = seats.MyPlace;
            // A MyPlace of eight or more never gets a row of its own.
            if (me < 8 && seats.Present(me)) rows.Add(Row(seats, me, true));
            // Skipping our place keeps us from appearing twice; with MyPlace out of range nothing
            // is skipped.
            for (byte p = 0; p < 8; p++)
                if (p != me && seats.Present(p)) rows.Add(Row(seats, p, false));
            return rows.ToArray();
        }

        /// <summary>
        /// Place 0 is always marked leader; a null name or keeper id becomes an empty string.
        /// </summary>
        static PartyRow Row(ISeats s, byte p, bool me) => new PartyRow
        {
            Name = s.Name(p) ?? "", Ready = s.Ready(p), Leader = p == 0, Me = me,
            Talking = PartyVoice.IsTalking(p), Place = p, PlayerId = s.KeeperId(p) ?? "",
        };

        /// <summary>The seats, as the party room keeps them.</summary>
        public interface ISeats
        {
            byte MyPlace { get; }
            bool Present(byte place);
            string Name(byte place);
            bool Ready(byte place);
            string KeeperId(byte place);
        }

        /// <summary>The party room, as the seats.</summary>
        public sealed class MatchSeats : ISeats
        {
            readonly OnlineMatch m;
            public MatchSeats(OnlineMatch m) { this.m = m; }
            public byte MyPlace => m.MyPlace;
            /// <summary>
            /// Our own seat counts as present whenever its place is below eight, without asking the
            /// match.
            /// </summary>
            public bool Present(byte place) =>
                place == m.MyPlace ? place < 8 : m.PlayerPresent(place);
            public string Name(byte place) => place == m.MyPlace ? (m.MyName ?? "") : m.PlayerName(place);
            public bool Ready(byte place) => m.PlayerReady(place);
            public string KeeperId(byte place) => m.PlayerKeeperId(place);
        }
    }
}
