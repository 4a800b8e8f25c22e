// Stand-in for the host SDK's running tasks manager, which makes the tasks that the panel shows.
namespace ModuleShared
{
    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name);
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public RunningTask CreateTask(string name) => new(name);
    }
}
