// Stand-in for the host SDK's states of a running task.
namespace ModuleShared
{
    public enum TaskState
    {
        Running,
        Completed,
        Failed,
    }
}
