// Stand-in for the host SDK's running task: work in the background that the panel shows with its progress and end.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    public class RunningTask
    {
        private readonly TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int ended;

        public RunningTask(string name) => Name = name;

        public string Name { get; }
        public TaskState State { get; private set; } = TaskState.Running;
        public string Message { get; private set; } = string.Empty;
        public double Progress { get; set; }
        public Task Completion => completion.Task;

        public static RunningTask FailureReason(string reason)
        {
            var task = new RunningTask(reason);
            task.End(TaskState.Failed, reason);
            return task;
        }

        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            Task.Run(async () =>
            {
                try
                {
                    await work(this);
                    End(TaskState.Completed, string.Empty);
                }
                catch (Exception ex)
                {
                    End(TaskState.Failed, ex.Message);
                }
            });
            return this;
        }

        public void End(TaskState state, string message)
        {
            if (Interlocked.Exchange(ref ended, 1) == 1)
                return;
            State = state;
            Message = message;
            completion.SetResult();
        }
    }
}
