// Stand-in for Unity.Profiling.ProfilerCategory: profiler counter categories.
namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        public string Name { get; }
        ProfilerCategory(string name) { Name = name; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }
}
