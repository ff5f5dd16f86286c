/*
 * Defines a command contract that raises JobCreated with each new job and exposes a settable
 * TaskScheduler used to start jobs.
 */
using System;
using System.Threading.Tasks;

namespace IXRATO.AsyncCommand
{
    public class JobCreatedEventArgs : EventArgs
    {
        public IAsyncJob CreatedJob { get; private set; }

        public JobCreatedEventArgs(IAsyncJob createdJob)
        {
            CreatedJob = createdJob;
        }
    }

    public interface IAsyncCommand : System.Windows.Input.ICommand
    {
        event EventHandler<JobCreatedEventArgs> JobCreated;

        TaskScheduler Scheduler { get; set; }
    }
}
