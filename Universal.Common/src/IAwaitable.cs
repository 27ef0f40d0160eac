using System.Runtime.CompilerServices;

namespace Universal.Common
{
    /// <summary>
    /// Provides an awaitable context for cancelable asynchronous operations with no return value.
    /// </summary>
    public interface IAwaitable
    {
        /// <summary>
        /// Gets an awaiter used to await this asynchronous operation with no return value.
        /// </summary>
        IAwaiter GetAwaiter();
    }

    /// <summary>
    /// Provides an awaitable context for cancelable asynchronous operations with a return value.
    /// </summary>
    /// <typeparam name="TResult">The type of the result.</typeparam>
    public interface IAwaitable<out TResult>
    {
        /// <summary>
        /// Gets an awaiter used to await this asynchronous operation with a return value of <typeparamref name="TResult"/>.
        /// </summary>
        IAwaiter<TResult> GetAwaiter();
    }

    /// <summary>
    /// Provides an awaiter for cancelable asynchronous operations with no return value.
    /// </summary>
    /// <remarks>
    /// Objects of this type are returned from <see cref="IAwaitable.GetAwaiter"/>.
    /// </remarks>
    public interface IAwaiter : ICriticalNotifyCompletion
    {
        /// <summary>
        /// Gets a value that indicates whether the asynchronous operation has completed.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Retrieves the result of the asynchronous operation.
        /// </summary>
        void GetResult();
    }

    /// <summary>
    /// Provides an awaiter for cancelable asynchronous operations with a return value.
    /// </summary>
    /// <typeparam name="TResult">The type of the result.</typeparam>
    /// <remarks>
    /// Objects of this type are returned from <see cref="IAwaitable{TResult}.GetAwaiter"/>.
    /// </remarks>
    public interface IAwaiter<out TResult> : ICriticalNotifyCompletion
    {
        /// <summary>
        /// Gets a value that indicates whether the asynchronous operation has completed.
        /// </summary>
        bool IsCompleted { get; }

        /// <summary>
        /// Retrieves the result of the asynchronous operation.
        /// </summary>
        TResult GetResult();
    }
}
