// Stand-in for AMP's SDK (ModuleShared): background tasks that the panel shows with their state and message.
namespace ModuleShared
{
    public enum TaskState
    {
        Running,
        Completed,
        Success,
        Failed,
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name);
    }

    public class RunningTasksManager : IRunningTasksManager
    {
        public RunningTask CreateTask(string name) => new(name);
    }

    public class RunningTask(string name)
    {
        private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public string Name { get; } = name;
        public TaskState State { get; private set; } = TaskState.Running;
        public string Message { get; private set; } = "";

        /// <summary>Completes when the task has ended.</summary>
        public Task Ended => ended.Task;

        /// <summary>Runs the work in the background and returns this task at once. Work that returns without ending the task completes it.</summary>
        public RunningTask RunAsync(Func<RunningTask, Task> work)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await work(this);
                    End(TaskState.Completed, "");
                }
                catch (Exception ex)
                {
                    End(TaskState.Failed, ex.Message);
                }
            });
            return this;
        }

        /// <summary>Ends the task; a task ends once, later calls change nothing.</summary>
        public void End(TaskState state, string message)
        {
            lock (ended)
            {
                if (State != TaskState.Running)
                {
                    return;
                }
                State = state;
                Message = message;
            }
            ended.TrySetResult();
        }

        /// <summary>A task that has already failed for the given reason.</summary>
        public static RunningTask FailureReason(string reason)
        {
            var task = new RunningTask(reason);
            task.End(TaskState.Failed, reason);
            return task;
        }
    }
}
