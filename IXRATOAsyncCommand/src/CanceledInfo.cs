/*
 * Carries the Id of a job whose cancellation was requested, as passed to onCanceled.
 */
namespace IXRATO.AsyncCommand
{
    public class CanceledInfo
    {
        public CanceledInfo(int id)
        {
            this.Id = id;
        }

        public int Id { get; private set; }
    }
}
