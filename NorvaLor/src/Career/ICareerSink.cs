namespace NorvaLor.Career
{
    /// <summary>Where CareerView writes a page's values, by name.</summary>
    public interface ICareerSink
    {
        void Text(string name, string value);
        void Number(string name, float value);
        void Flag(string name, bool value);
    }
}
