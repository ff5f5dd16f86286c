using System;
using System.Runtime.CompilerServices;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.ViewModel;
using IXRATO.AsyncCommand;

namespace AsyncCommandTester
{
	/// <summary>
	/// View model for one job row: tracks elapsed time while it runs, keeps the completion message,
	/// and releases the job once it completes.
	/// </summary>
	public class AsyncJobViewModel : NotificationObject
	{
		#region Contructors

		/// <summary>
		/// Subscribes with a filter so only notices carrying this job's id reach it; the delivery
		/// runs on the UI thread.
		/// </summary>
		public AsyncJobViewModel(IEventAggregator eventAggregator, IAsyncJob job)
		{
			// 依存性
			this.EventAggregator = eventAggregator;
			this.Job = job;

			// 実行状態の変化を監視
			this.Job.PropertyChanged += AsyncJob_PropertyChanged;

			// 処理完了通知イベントを購読
			this.EventAggregator.GetEvent<JobCompletedEvent>()
				.Subscribe(
					JobCompletedEventRecieved,
					ThreadOption.UIThread,
					false,
					JobCompletedEventRecievedFilter
				);
		}
		#endregion


		#region Properties

		/// <summary>
		/// イベント集約器
		/// </summary>
		public IEventAggregator EventAggregator
		{
			get { return _EventAggregator; }
			private set { _EventAggregator = value; }
		}

		/// <summary>
		/// 処理要求
		/// </summary>
		public IAsyncJob Job
		{
			get { return _Job; }
			private set { _Job = value; }
		}

		/// <summary>
		/// 処理時間
		/// </summary>
		public long Elapsed
		{
			get { return _Elapsed; }
			private set
			{
				if (_Elapsed == value)
					return;
				_Elapsed = value;
				this.RaisePropertyChanged("Elapsed");
			}
		}

		/// <summary>
		/// 処理結果メッセージ
		/// </summary>
		public string ResultMessage
		{
			get { return _ResultMessage; }
			private set
			{
				if (_ResultMessage == value)
					return;
				_ResultMessage = value;
				this.RaisePropertyChanged("ResultMessage");
			}
		}

		/// <summary>
		/// X押下
		/// </summary>
		public DelegateCommand CancelCommand
		{
			get
			{
				if (_CancelCommand == null)
					_CancelCommand = new DelegateCommand(this.Cancel, this.CanCancel);
				return _CancelCommand;
			}
		}
		#endregion


		#region Methods

		/// <summary>
		/// コマンド可否
		/// </summary>
		private bool CanCancel()
		{
			// Job is null after completion, so the null check keeps the command disabled instead
			// of throwing.
			return
				this.Job != null
				&& this.Job.CanBeCanceled
				&& this.Job.IsRunning;
		}

		/// <summary>
		/// キャンセル
		/// </summary>
		private void Cancel()
		{
			this.Job.Cancel();
		}

		/// <summary>
		/// 実行状態に合わせて処理時間計測タイマーを開始、停止し、
		/// 完了時に後始末をする
		/// </summary>
		private void AsyncJob_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case nameof(IAsyncJob.IsRunning):
					// A new timer is created each time IsRunning turns true, with the start ticks
					// as its state, so Elapsed counts from this start and updates every 20 ms.
					if (this.Job.IsRunning)
					{
						// Timer開始
						this.timer = new System.Threading.Timer(this.UpdateElapsed, DateTime.Now.Ticks, 0, 20);
						// X turns enabled now that the job runs
						this.CancelCommand.RaiseCanExecuteChanged();
					}
					else
					{
						// Timer停止
						this.timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
						// Stopping first with Change keeps further callbacks from being scheduled
						// before the timer is disposed.
						this.timer.Dispose();
						this.timer = null;
					}
					break;
				case nameof(IAsyncJob.IsCompleted):
					// The job posted its callback to the UI thread before raising IsCompleted here on
					// a pool thread; posting the clean-up there too runs it after that callback has
					// published its JobCompletedEvent to this row.
					this.context.Post(_ =>
					{
						// 監視を終了
						this.Job.PropertyChanged -= this.AsyncJob_PropertyChanged;
						// 購読を解除して処理要求を破棄
						this.EventAggregator.GetEvent<JobCompletedEvent>()
							.Unsubscribe(this.JobCompletedEventRecieved);
						// Job still refers to the job here, so the cancel button is re-evaluated while
						// the job is no longer running, before Job is disposed and cleared.
						this.CancelCommand.RaiseCanExecuteChanged();
						// Dispose comes after unhooking and unsubscribing so no handler reaches a
						// disposed job.
						this.Job.Dispose();
						this.Job = null;
					}, null);
					break;
			}
		}

		/// <summary>
		/// 処理完了通知イベント受信
		/// </summary>
		private void JobCompletedEventRecieved(JobCompletedEventArgs args)
		{
			// 結果メッセージを保存
			this.ResultMessage = args.ResultMessage;
		}

		/// <summary>
		/// 処理完了通知イベント受信時フィルター
		/// </summary>
		private bool JobCompletedEventRecievedFilter(JobCompletedEventArgs args)
		{
			// Every view model subscribes to the same event, so this filter keeps each one to its
			// own job id; once Job is null the view model ignores all further notices.
			return Job != null && Job.Id == args.Id;
		}

		/// <summary>
		/// タイマースレッドから呼び出され、処理時間[ms]を更新する。
		/// </summary>
		private void UpdateElapsed(object state)
		{
			// Ticks are 100 ns units, so dividing by TicksPerMillisecond gives milliseconds. Runs on
			// a timer thread, so change notification is raised off the UI thread.
			this.Elapsed = (DateTime.Now.Ticks - (Int64)state) / TimeSpan.TicksPerMillisecond;
		}
		#endregion


		#region nonPublic_Properties

		/// <summary>
		/// 処理時間計測タイマー
		/// </summary>
		private System.Threading.Timer timer = null;

		/// <summary>
		/// 行を作ったスレッド（UIスレッド）のコンテキスト
		/// </summary>
		private System.Threading.SynchronizationContext context = System.Threading.SynchronizationContext.Current;

		/// <summary>
		/// 処理時間[ms]
		/// </summary>
		private
			long _Elapsed = 0;

		/// <summary>
		/// 処理結果メッセージ
		/// </summary>
		private
			string _ResultMessage = null;

		/// <summary>
		/// キャンセルコマンド用
		/// </summary>
		private DelegateCommand
			_CancelCommand = null;
		#endregion


		#region Field

		/// <summary>
		/// フィールド
		/// </summary>

		private IEventAggregator _EventAggregator;
		private IAsyncJob _Job;

		#endregion
	}
}
