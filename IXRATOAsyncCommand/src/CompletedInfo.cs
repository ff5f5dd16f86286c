/*
 * Carries the job Id passed to onCompleted; the generic subclass adds a function job's return
 * value, so function jobs report CompletedInfo<TResult>.
 */
namespace IXRATO.AsyncCommand
{
    public class CompletedInfo
    {
        public CompletedInfo(int id)
        {
            this.Id = id;
        }

        public int Id { get; private set; }
    }

    public class CompletedInfo<TResult> : CompletedInfo
    {
        public CompletedInfo(int id, TResult result)
            : base(id)
        {
            this.Result = result;
        }

        public TResult Result { get; private set; }
    }
}
