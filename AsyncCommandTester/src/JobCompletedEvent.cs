using Microsoft.Practices.Prism.PubSubEvents;
using IXRATO.AsyncCommand;

namespace AsyncCommandTester
{
    /// <summary>
    /// 処理完了イベント引数
    /// </summary>
    public class JobCompletedEventArgs
    {
        /// <summary>
        /// 起動した処理のID
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// 終了時に受け取ったメッセージ
        /// </summary>
        public string ResultMessage { get; set; }
    }

    /// <summary>
    /// 処理完了イベント
    /// </summary>
    public class JobCompletedEvent : PubSubEvent<JobCompletedEventArgs> { }
}
