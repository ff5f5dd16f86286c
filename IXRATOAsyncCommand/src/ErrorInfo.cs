/*
 * Pairs a failed job's Id with the AggregateException its task produced, as passed to onError.
 */
using System;

namespace IXRATO.AsyncCommand
{
    public class ErrorInfo
    {
        public ErrorInfo(int id, AggregateException ex)
        {
            this.Id = id;
            this.Exception = ex;
        }

        public int Id { get; private set; }
        public AggregateException Exception { get; private set; }
    }
}
