// Stand-in for Unity.Jobs.JobHandle: a job handle (jobs run at once here).
namespace Unity.Jobs
{
    public struct JobHandle
    {

    }
}
