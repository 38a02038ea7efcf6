namespace NorvaLor
{
    /// <summary>The results' headline. StreetHudModel names them MadeTrain, Wiped and Complete,
    /// StreetHudText by the words shown; both name the same three.</summary>
    public enum HudHeadline
    {
        None, MadeTheTrain, MissedTheTrain, BailedAtTheFinish,
        MadeTrain = MadeTheTrain, Complete = MissedTheTrain, Wiped = BailedAtTheFinish,
    }
}
