/*
 * Drives the main window: three asynchronous commands are created lazily, and each is registered
 * with an AsyncJobCollector on first access. When the collector's CollectedJobs collection reports
 * added or removed jobs, CollectedJobsChanged creates or drops a matching AsyncJobViewModel row in
 * Jobs, and keeps a job-to-row map so removal can find the row. Completion callbacks publish a
 * JobCompletedEvent with the job's Id and a result message on the shared EventAggregator, to which
 * every row subscribes. The clear command passes straight to the collector.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.ViewModel;
using IXRATO.AsyncCommand;

namespace AsyncCommandTester
{
	public class MainWindowViewModel : NotificationObject
	{
		#region Constructor
		/// <summary>
		/// Field initializers run before this body, so collector and EventAggregator already exist
		/// when the handler is attached.
		/// </summary>
		public MainWindowViewModel()
		{
			this.asyncJobToViewModelMap = new Dictionary<IAsyncJob, AsyncJobViewModel>();
			this.Jobs = new ObservableCollection<AsyncJobViewModel>();
			// コレクションへの変更を購読して
			// ポップアップwindow用ViewModelコレクションへの同期を行う
			((INotifyCollectionChanged)this.collector.CollectedJobs).CollectionChanged +=
				new NotifyCollectionChangedEventHandler(CollectedJobsChanged);
		}
		#endregion


		#region nonPublic_Methods

		/// <summary>
		/// AsyncCommandで発行したIAsyncJobのコレクションと同期
		/// </summary>
		private void CollectedJobsChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			// Only Add and Remove are handled; Replace, Move and Reset leave Jobs and the map
			// unchanged.
			if (e.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (IAsyncJob job in e.NewItems)
				{
					// ViewModelを作ってマップに登録
					AsyncJobViewModel vm = new AsyncJobViewModel(this.EventAggregator, job);
					// Dictionary.Add throws ArgumentException if the same job arrives twice. Each
					// row captures SynchronizationContext.Current when it is built, so this
					// handler must run on the UI thread for its later cleanup post to work.
					this.asyncJobToViewModelMap.Add(job, vm);
					// ViewModelをポップアップ用に作ったコレクションに登録
					this.Jobs.Add(vm);
				}
			}
			else if (e.Action == NotifyCollectionChangedAction.Remove)
			{
				// The row is removed from Jobs before its map entry because the lookup needs the
				// entry; a job that was never added throws KeyNotFoundException.
				foreach (IAsyncJob job in e.OldItems)
				{
					// ポップアップ用に作ったコレクションから削除。画面から消す。
					this.Jobs.Remove(this.asyncJobToViewModelMap[job]);
					// マップから削除
					this.asyncJobToViewModelMap.Remove(job);
				}
			}
		}
		
		/// <summary>
		/// 非同期処理要求と元の処理の関係が入ったマップ
		/// </summary>
		private Dictionary<IAsyncJob, AsyncJobViewModel>
			asyncJobToViewModelMap = null;

		/// <summary>
		/// イベント集約器
		/// </summary>
		private IEventAggregator EventAggregator = new EventAggregator();

		/// <summary>
		/// 処理要求収集器
		/// </summary>
		private AsyncJobCollector collector = new AsyncJobCollector();
		#endregion


		#region Field

		/// <summary>
		/// 処理要求要求コレクション
		/// </summary>
		public ObservableCollection<AsyncJobViewModel> Jobs { get; private set; }

		/// <summary>
		/// ALL終了ボタン
		/// </summary>
		public DelegateCommand ClearCompletedJobsCommand
		{
			get
			{
				if (_ClearCompletedJobsCommand == null)
					_ClearCompletedJobsCommand = new DelegateCommand(this.ClearCompletedJobs);
				return _ClearCompletedJobsCommand;
			}
		}

		/// <summary>
		/// ALL終了
		/// </summary>
		private void ClearCompletedJobs()
		{
			// Rows leave Jobs only when the collector's collection reports Remove to
			// CollectedJobsChanged.
			this.collector.ClearCompletedJobs();
		}

		/// <summary>
		/// 正常終了するコマンド
		/// </summary>
		public AsyncActionCommand ExecuteAsyncCommand
		{
			get
			{
				if (_ExecuteAsyncCommand == null)
				{
					this._ExecuteAsyncCommand = new AsyncActionCommand(
						this.ExecuteAsync,
						i => this.ExecuteAsyncCompleted(i.Id)
					);
					// Registration sits inside the null check, so each command is registered once,
					// on the getter's first call.
					this.collector.Regist(_ExecuteAsyncCommand);
				}
				return _ExecuteAsyncCommand;
			}
		}

		/// <summary>
		/// 正常終了する処理
		/// </summary>
		private void ExecuteAsync()
		{
			// Blocks for 3000 ms and returns normally, so only the completion callback has work to
			// do.
			System.Threading.Thread.Sleep(3000);
		}

		/// <summary>
		/// 正常終了の後始末
		/// </summary>
		private void ExecuteAsyncCompleted(int id)
		{
			JobCompletedEventArgs e = new JobCompletedEventArgs();
			e.Id = id;
			e.ResultMessage = "Completed";
			this.EventAggregator.GetEvent<JobCompletedEvent>().Publish(e);
		}
		
		/// <summary>
		/// 例外をスローして終了するコマンド
		/// </summary>
		public AsyncActionCommand ExceptionAsyncCommand
		{
			get
			{
				if (_ExceptionAsyncCommand == null)
				{
					this._ExceptionAsyncCommand = new AsyncActionCommand(
						this.ExceptionAsync,
						i => this.ExceptionAsyncCompleted(i.Id),
						i => this.ExceptionAsyncError(i.Id, i.Exception)
					);
					this.collector.Regist(_ExceptionAsyncCommand);
				}
				return _ExceptionAsyncCommand;
			}
		}

		/// <summary>
		/// 例外をスローして終了する処理
		/// </summary>
		private void ExceptionAsync()
		{
			System.Threading.Thread.Sleep(1000);
			// After 1000 ms this throws, and its message later reaches ExceptionAsyncError as
			// InnerExceptions[0].
			throw new Exception("TestException");
		}

		/// <summary>
		/// 例外発生時の後始末
		/// </summary>
		private void ExceptionAsyncCompleted(int id)
		{
			JobCompletedEventArgs e = new JobCompletedEventArgs();
			e.Id = id;
			e.ResultMessage = "Completed";
			this.EventAggregator.GetEvent<JobCompletedEvent>().Publish(e);
		}

		/// <summary>
		/// 例外発生時の後始末２
		/// </summary>
		private void ExceptionAsyncError(int id, AggregateException ex)
		{
			JobCompletedEventArgs e = new JobCompletedEventArgs();
			e.Id = id;
			// Only the first inner exception's message is shown; an empty InnerExceptions would
			// make this index throw ArgumentOutOfRangeException.
			e.ResultMessage = ex.InnerExceptions[0].Message;
			this.EventAggregator.GetEvent<JobCompletedEvent>().Publish(e);
		}

		/// <summary>
		/// キャンセル可能なコマンド
		/// </summary>
		public AsyncActionCommand<CancelParameter> CancelAsyncCommand
		{
			get
			{
				if (_CancelAsyncCommand == null)
				{
					// The third argument is null, so no error delegate is given; the fourth
					// publishes "Canceled".
					this._CancelAsyncCommand = new AsyncActionCommand<CancelParameter>(
						this.CancelAsync,
						i => this.CancelAsyncCompleted(i.Id),
						null,
						i => this.CancelAsyncCanceled(i.Id)
					);
					this.collector.Regist(_CancelAsyncCommand);
				}
				return _CancelAsyncCommand;
			}
		}

		/// <summary>
		/// ループでキャンセルをチェックする長期処理
		/// </summary>
		private void CancelAsync(CancelParameter param)
		{
			// 100 passes of 100 ms make about 10 s of work. The token is checked before each
			// sleep, so a cancel is noticed within about 100 ms. A token left at its default value
			// never cancels.
			for (int i = 0;i < 100; i++)
			{
				param.CancellationToken.ThrowIfCancellationRequested();
				System.Threading.Thread.Sleep(100);
			}
		}

		/// <summary>
		/// 正常終了の後始末
		/// </summary>
		private void CancelAsyncCompleted(int id)
		{
			JobCompletedEventArgs e = new JobCompletedEventArgs();
			e.Id = id;
			e.ResultMessage = "Completed";
			this.EventAggregator.GetEvent<JobCompletedEvent>().Publish(e);
		}

		/// <summary>
		/// キャンセルされた時の後始末
		/// </summary>
		private void CancelAsyncCanceled(int id)
		{
			JobCompletedEventArgs e = new JobCompletedEventArgs();
			e.Id = id;
			e.ResultMessage = "Canceled";
			// Rows filter on Id while their Job is still set, so only this job's row takes the
			// message.
			this.EventAggregator.GetEvent<JobCompletedEvent>().Publish(e);
		}
		#endregion


		#region nonPublic_Properties

		/// <summary>
		/// ALL終了ボタンコマンド
		/// </summary>
		private
			DelegateCommand _ClearCompletedJobsCommand = null;

		/// <summary>
		/// 正常終了する非同期コマンド
		/// </summary>
		private
			AsyncActionCommand _ExecuteAsyncCommand = null;

		/// <summary>
		/// 例外終了する非同期コマンド
		/// </summary>
		private
			AsyncActionCommand _ExceptionAsyncCommand = null;

		/// <summary>
		/// キャンセル可能な非同期コマンド
		/// </summary>
		private
			AsyncActionCommand<CancelParameter> _CancelAsyncCommand = null;

		#endregion
	}
}
