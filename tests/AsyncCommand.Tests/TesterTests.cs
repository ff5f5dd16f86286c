/*
 * Runs the tester window's commands the way buttons would. Each test builds MainWindowViewModel on
 * a UiThread and executes a command through ICommand. It takes the row that appears in Jobs and
 * polls the row on the UI thread until its ResultMessage is set, expecting "Completed",
 * "TestException" or "Canceled". The tests also check that Elapsed grows, that only the cancelable
 * job's CancelCommand becomes enabled, and that clearing keeps running rows.
 */
using System.Linq;
using System.Windows.Input;
using AsyncCommandTester;
using Xunit;

namespace AsyncCommand.Tests
{
    /// <summary>
    /// The window's jobs, driven through MainWindowViewModel as MainWindow.xaml binds it.
    /// </summary>
    public class TesterTests
    {
        [Fact]
        public void NormalJob_ShowsARowWhoseElapsedGrows_AndEndsCompleted()
        {
            using var ui = new UiThread();
            var window = ui.Run(() => new MainWindowViewModel());

            // The cast calls Execute(null) through ICommand, as a bound button does.
            ui.Run(() => ((ICommand)window.ExecuteAsyncCommand).Execute(null));
            // The row is already in Jobs when Execute returns.
            var row = ui.Run(() => window.Jobs.Single());
            ui.WaitUntil(() => row.Elapsed > 0);
            var early = ui.Run(() => row.Elapsed);
            Assert.False(row.CancelCommand.CanExecute(null));

            ui.WaitUntil(() => row.ResultMessage != null);
            Assert.Equal("Completed", row.ResultMessage);
            // Elapsed keeps rising while the job runs, so the final value exceeds the early
            // reading.
            Assert.True(row.Elapsed > early);
        }

        [Fact]
        public void ExceptionJob_EndsWithTheExceptionMessage()
        {
            using var ui = new UiThread();
            var window = ui.Run(() => new MainWindowViewModel());

            ui.Run(() => ((ICommand)window.ExceptionAsyncCommand).Execute(null));
            var row = ui.Run(() => window.Jobs.Single());
            ui.WaitUntil(() => row.Elapsed > 0);
            // A job without a cancelable parameter leaves its X disabled.
            Assert.False(row.CancelCommand.CanExecute(null));

            ui.WaitUntil(() => row.ResultMessage != null);
            Assert.Equal("TestException", row.ResultMessage);
        }

        [Fact]
        public void CancelableJob_EnablesX_WhichEndsItCanceled()
        {
            using var ui = new UiThread();
            var window = ui.Run(() => new MainWindowViewModel());
            var enabled = false;

            var row = ui.Run(() =>
            {
                ((ICommand)window.CancelAsyncCommand).Execute(new CancelParameter());
                var added = window.Jobs.Single();
                // As a bound X button does: re-query only when CanExecuteChanged is raised.
                added.CancelCommand.CanExecuteChanged += (s, e) => enabled = added.CancelCommand.CanExecute(null);
                return added;
            });
            ui.WaitUntil(() => enabled);

            ui.Run(() => row.CancelCommand.Execute(null));
            ui.WaitUntil(() => row.ResultMessage != null);
            Assert.Equal("Canceled", row.ResultMessage);
            // After the cancel, the X is disabled again through another raise.
            ui.WaitUntil(() => !enabled);
        }

        [Fact]
        public void ClearCompletedJobs_RemovesFinishedRows_AndKeepsRunningOnes()
        {
            using var ui = new UiThread();
            var window = ui.Run(() => new MainWindowViewModel());

            ui.Run(() =>
            {
                ((ICommand)window.ExceptionAsyncCommand).Execute(null);
                ((ICommand)window.CancelAsyncCommand).Execute(new CancelParameter());
            });
            var rows = ui.Run(() => window.Jobs.ToArray());
            // Waits only on the exception row, since the cancelable row runs until canceled.
            ui.WaitUntil(() => rows[0].ResultMessage != null);

            ui.Run(() => window.ClearCompletedJobsCommand.Execute(null));
            Assert.Equal(new[] { rows[1] }, ui.Run(() => window.Jobs.ToArray()));
            // Cancels the still-running job before the UI thread is disposed.
            ui.Run(() => rows[1].CancelCommand.Execute(null));
        }
    }
}
