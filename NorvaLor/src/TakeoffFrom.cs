namespace NorvaLor
{
    /// <summary>Where an air took off from.</summary>
    public enum TakeoffFrom { Ground, Rail, Butter }
}
