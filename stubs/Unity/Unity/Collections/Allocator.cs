// Stand-in for Unity.Collections.Allocator: native memory lifetimes (the managed heap here).
namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }
}
