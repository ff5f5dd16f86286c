/*
 * Describes a disposable background job that reports its state through property-change
 * notifications, can be started on an optional scheduler and cancelled; a separate interface lets
 * parameter objects carry a settable CancellationToken.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace IXRATO.AsyncCommand
{
    public interface IAsyncJob : INotifyPropertyChanged, IDisposable
    {
        bool CanBeCanceled { get; }
        bool IsRunning { get; }
        bool IsNotifying { get; }
        bool IsCompleted { get; }
        bool IsCanceled { get; }
        bool IsFaulted { get; }
        AggregateException Exception { get; }

        string Description { get; }
        int Id { get; }

        void Cancel();
        void Start(TaskScheduler scheduler = null);
    }

    public interface ICancelableAsyncJobParameter
    {
        CancellationToken CancellationToken { get; set; }
    }
}
