// Stand-in for the .NET helpers that bridge Windows Runtime types and .NET types
// (System.WindowsRuntimeSystemExtensions and System.Runtime.InteropServices.WindowsRuntime):
// awaiting and converting asynchronous operations, event registration token tables, and buffers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Unlike the .NET helper, which wraps any Windows Runtime action, this stub only returns
        /// the task behind an action made by AsAsyncAction and throws NotSupportedException for any
        /// other action.
        /// </summary>
        public static Task AsTask(this IAsyncAction source)
        {
            return source is TaskAsyncAction action ? action.Task : throw NotFromStandIn(source);
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return source is TaskAsyncOperation<TResult> operation ? operation.Task : throw NotFromStandIn(source);
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return source.AsTask(CancellationToken.None, null);
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source,
            CancellationToken cancellationToken, IProgress<TProgress> progress)
        {
            // Only operations made by this stub's AsyncInfo.Run can be turned into a task here;
            // the .NET helper accepts any operation with progress.
            return source is TaskAsyncOperationWithProgress<TResult, TProgress> operation
                ? operation.AsTask(cancellationToken, progress)
                : throw NotFromStandIn(source);
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static IAsyncAction AsAsyncAction(this Task source)
        {
            return new TaskAsyncAction(source ?? throw new ArgumentNullException(nameof(source)));
        }

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return new TaskAsyncOperation<TResult>(source ?? throw new ArgumentNullException(nameof(source)));
        }

        private static Exception NotFromStandIn(object source)
        {
            if (source == null)
                return new ArgumentNullException(nameof(source));
            return new NotSupportedException("Only operations made by AsAsyncAction, AsAsyncOperation or AsyncInfo.Run can be awaited: " + source.GetType());
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class AsyncInfo
    {
        /// <summary>Starts the task now; AsTask(token, progress) on the result cancels it and receives its progress.</summary>
        public static IAsyncOperationWithProgress<TResult, TProgress> Run<TResult, TProgress>(
            Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider)
        {
            if (taskProvider == null)
                throw new ArgumentNullException(nameof(taskProvider));
            return new TaskAsyncOperationWithProgress<TResult, TProgress>(taskProvider);
        }
    }

    public struct EventRegistrationToken : IEquatable<EventRegistrationToken>
    {
        private readonly ulong _value;

        internal EventRegistrationToken(ulong value) => _value = value;

        public bool Equals(EventRegistrationToken other) => _value == other._value;
        public override bool Equals(object obj) => obj is EventRegistrationToken other && Equals(other);
        public override int GetHashCode() => _value.GetHashCode();
        public static bool operator ==(EventRegistrationToken left, EventRegistrationToken right) => left.Equals(right);
        public static bool operator !=(EventRegistrationToken left, EventRegistrationToken right) => !left.Equals(right);
    }

    /// <summary>The handlers of one event, each registered under its own token.</summary>
    public sealed class EventRegistrationTokenTable<T> where T : class
    {
        private readonly List<KeyValuePair<EventRegistrationToken, T>> _handlers = new List<KeyValuePair<EventRegistrationToken, T>>();
        private ulong _lastToken;

        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> refEventTable)
        {
            if (refEventTable == null)
                Interlocked.CompareExchange(ref refEventTable, new EventRegistrationTokenTable<T>(), null);
            return refEventTable;
        }

        /// <summary>All registered handlers combined into one delegate, or null when there are none.</summary>
        public T InvocationList
        {
            get
            {
                lock (_handlers)
                {
                    Delegate combined = null;
                    foreach (var entry in _handlers)
                        combined = Delegate.Combine(combined, (Delegate)(object)entry.Value);
                    return (T)(object)combined;
                }
            }
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            if (handler == null)
                return default;
            lock (_handlers)
            {
                var token = new EventRegistrationToken(++_lastToken);
                _handlers.Add(new KeyValuePair<EventRegistrationToken, T>(token, handler));
                return token;
            }
        }

        public void RemoveEventHandler(T handler)
        {
            if (handler == null)
                return;
            lock (_handlers)
            {
                // The most recent registration of an equal delegate goes first.
                for (int i = _handlers.Count - 1; i >= 0; i--)
                {
                    if (Equals(_handlers[i].Value, handler))
                    {
                        _handlers.RemoveAt(i);
                        return;
                    }
                }
            }
        }
    }

    public static class WindowsRuntimeBufferExtensions
    {
        public static byte[] ToArray(this IBuffer source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));
            // Unlike the .NET helper, which reads any IBuffer, this stub reads only buffers of its
            // own ByteBuffer type and throws NotSupportedException for any other buffer.
            return source is ByteBuffer buffer
                ? buffer.ToArray()
                : throw new NotSupportedException("Only buffers made by this runtime can be read: " + source.GetType());
        }

        public static IBuffer AsBuffer(this byte[] source)
        {
            return new ByteBuffer(source ?? throw new ArgumentNullException(nameof(source)));
        }
    }
}
