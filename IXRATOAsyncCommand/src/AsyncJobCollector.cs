/*
 * Gathers every job created by the registered commands into a read-only observable list, and lets
 * callers prune jobs, disposing each job it removes. Registering only subscribes to JobCreated.
 * Unregistering stops collecting new jobs but keeps the ones already gathered. Jobs are added on
 * the thread that called the command's Execute.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IXRATO.AsyncCommand.Properties;

namespace IXRATO.AsyncCommand
{
    public class AsyncJobCollector
    {
        private List<IAsyncCommand> registedCommands;
        private ObservableCollection<IAsyncJob> collectedJobs;
        public ReadOnlyObservableCollection<IAsyncJob> CollectedJobs { get; private set; }

        public AsyncJobCollector()
        {
            this.registedCommands = new List<IAsyncCommand>();
            this.collectedJobs = new ObservableCollection<IAsyncJob>();
            this.CollectedJobs = new ReadOnlyObservableCollection<IAsyncJob>(this.collectedJobs);
        }

        private void AsyncCommand_JobCreated(object sender, JobCreatedEventArgs e)
        {
            this.collectedJobs.Add(e.CreatedJob);
        }

        public void Regist(IAsyncCommand asyncCommand)
        {
            if (asyncCommand == null)
            {
                throw new ArgumentNullException("asyncCommand");
            }

            // A second registration throws instead of subscribing twice, which would add every job
            // twice.
            if (this.registedCommands.Contains(asyncCommand))
            {
                throw new InvalidOperationException(Resources.AsyncJobCollector_Regist_InvalidOperationExceptionMessage);
            }

            this.registedCommands.Add(asyncCommand);
            asyncCommand.JobCreated += this.AsyncCommand_JobCreated;
        }

        public void Unregist(IAsyncCommand asyncCommand)
        {
            if (asyncCommand == null)
            {
                throw new ArgumentNullException("asyncCommand");
            }

            if (!this.registedCommands.Contains(asyncCommand))
            {
                throw new InvalidOperationException(Resources.AsyncJobCollector_Unregist_InvalidOperationExceptionMessage);
            }

            this.registedCommands.Remove(asyncCommand);
            asyncCommand.JobCreated -= this.AsyncCommand_JobCreated;
        }

        public void ClearCompletedJobs()
        {
            IEnumerable<IAsyncJob> completedJobs =
                from job in this.collectedJobs
                where job.IsCompleted
                select job;

            if (completedJobs.Any())
            {
                // ToArray snapshots the lazy query, because removing from collectedJobs while
                // enumerating the query over it would throw.
                foreach (var completedJob in completedJobs.ToArray())
                {
                    this.collectedJobs.Remove(completedJob);
                    completedJob.Dispose();
                }
            }
        }

        public bool RemoveJob(IAsyncJob job)
        {
            if (job == null)
                throw new ArgumentNullException("job");

            // A job that was created but has not begun running also counts as idle, so it is
            // removed and disposed, and its task then never runs. The method returns true whether
            // or not the job was in the collection.
            if ((!job.IsRunning) && (!job.IsNotifying))
            {
                collectedJobs.Remove(job);
                job.Dispose();
                return true;
            }
            return false;
        }
    }
}
