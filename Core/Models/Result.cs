using System;

namespace Core.Models
{
    /// <summary>
    /// Outcome of an operation: it carries the exception when the operation failed.
    /// </summary>
    public class Result
    {
        public Result()
        {
        }

        public Result(Exception exception)
        {
            Exception = exception;
        }

        internal Exception Exception { get; private set; }

        public bool HasError
        {
            get { return Exception != null; }
        }
    }

    public class Result<T> : Result
    {
        public Result()
        {
        }

        public Result(Exception exception) : base(exception)
        {
        }

        public T Data { get; set; }
    }
}
