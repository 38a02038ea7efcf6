// Stand-in for Unity.Jobs.JobHandle: a scheduled job (the work is done when it is scheduled here).
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
    }
}
